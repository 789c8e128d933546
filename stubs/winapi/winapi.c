// Stand-in for kernel32/ole32/iphlpapi/dbghelp: the Windows DLL functions the daemon P/Invokes, see README.
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define ES_CONTINUOUS 0x80000000u
#define ERROR_BAD_NET_NAME 67
#define ERROR_NO_DATA 232
#define ERROR_NOT_FOUND 1168

static const char windows_directory[] = "/usr/share/Ixledor/windows";
static __thread uint32_t execution_state = ES_CONTINUOUS;

// kernel32

int32_t IsDebuggerPresent(void)
{
    return 0;
}

// Without ES_CONTINUOUS the call only resets the idle timers; the thread's state stays.
uint32_t SetThreadExecutionState(uint32_t state)
{
    uint32_t previous = execution_state;
    if (state & ES_CONTINUOUS)
        execution_state = state;
    return previous;
}

// CharSet.Auto is ANSI (UTF-8) under Mono on Linux, so the buffer is a char array of size chars.
uint32_t GetWindowsDirectory(char *buffer, uint32_t size)
{
    uint32_t length = sizeof(windows_directory) - 1;
    if (buffer == NULL || size <= length)
        return length + 1;
    memcpy(buffer, windows_directory, length + 1);
    return length;
}

// ole32

int32_t CoInitializeSecurity(void *security_descriptor, int32_t auth_services, void *auth_service_list,
                             void *reserved1, uint32_t authn_level, uint32_t imp_level, void *auth_list,
                             uint32_t capabilities, void *reserved3)
{
    return 0;
}

// iphlpapi: no neighbour (ARP) data exists here, so every call reports none.

uint32_t SendARP(uint32_t dest_ip, uint32_t src_ip, void *mac_address, uint32_t *mac_length)
{
    return ERROR_BAD_NET_NAME;
}

uint32_t GetIpNetTable(void *table, uint32_t *size, int32_t order)
{
    return ERROR_NO_DATA;
}

uint32_t GetIpNetTable2(uint32_t family, void **table)
{
    *table = NULL;
    return ERROR_NOT_FOUND;
}

void FreeMibTable(void *memory)
{
    free(memory);
}

// dbghelp: no dumps are written here.

int32_t MiniDumpWriteDump(void *process, int32_t process_id, void *file, int32_t dump_type,
                          void *exception_param, void *user_stream_param, void *callback_param)
{
    return 0;
}

/// <summary>
/// Holds the registry path of the network adapter class and the log and error texts of the
/// hosted-network driver steps. Some entries are fragments joined with runtime values: StartContext
/// builds ERR_FORCE_STOP, the nonzero result, ERR_REASON and the reason text into one message.
/// DRIVER_UNAVAILABLE and PLUGIN_TO_CONTINUE read as the two halves around a device name.
/// CheckDeviceFound treats a device id equal to NULL_GUID the same as a missing one.
/// </summary>
internal static class DriverFileStrings
{
    public const string REG_NETWORK_ADAPTERS = @"SYSTEM\CurrentControlSet\Control\Class\{4D36E972-E325-11CE-BFC1-08002BE10318}";
    public const string REG_CONNECTION = "Connection";
    public const string NULL_GUID = "{00000000-0000-0000-0000-000000000000}";
    public const string HOSTED_NETWORK_ENABLED = "Hosted network enabled: ";
    public const string HOSTED_NETWORK_TRUE = "true";
    public const string HOSTED_NETWORK_FALSE = "false";
    public const string HOSTED_NETWORK_ERR_1a = "The hosted network is not enabled, enabling it";
    public const string PHYSICAL_MICROSOFT_NDIS_6_2 = "Hosted network device: ";
    public const string DRIVER_TIMED_OUT = "The wireless driver did not answer in time";
    public const string DRIVER_UNAVAILABLE = "The hosted network device ";
    public const string PLUGIN_TO_CONTINUE = " is unavailable; plug in the wireless adapter to continue";
    public const string DRIVER_ACTIVE_STATE = "The wireless driver is not in a working state";
    public const string GET_DEVICE_ID = "Could not get the hosted network device id";
    public const string GET_HOSTED_NETWORK_STATE = "Could not get the hosted network state";
    public const string INIT_HOSTED_NETWORK_SETTINGS = "Could not set up the hosted network";
    public const string ERR_FORCE_STOP = "Force stop of the hosted network returned ";
    public const string ERR_FORCE_START = "Force start of the hosted network returned ";
    public const string ERR_REASON = " with reason ";
    public const string OS_FORCE_STOP = "Force stop of the hosted network failed";
    public const string OS_FORCE_START = "Force start of the hosted network failed";
    public const string ERR_OS_REQUEST = "The wireless driver request failed";
    public const string ERR_REG_READ = "Could not read the network adapters from the registry";
}

// Namespaces the daemon's files import that hold nothing the daemon uses.
namespace Ixledor.MainApp.Settings
{
}

namespace Ixledor.NativeWifi
{
}

namespace Ixledor.DriverDbClient
{
}

namespace NdisApi
{
}

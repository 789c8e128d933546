using Ixledor.Library;
using log4net;

/// <summary>
/// Puts the picked hotspot address on the hotspot's adapter and takes it off again.
/// </summary>
internal static class InterfaceConfigurator
{
    private static readonly ILog Log = LogManager.GetLogger(typeof(InterfaceConfigurator));

    public static void ConfigureInterface()
    {
        Run("set address " + AdapterIndex() + " static " + IpAddressPicker.PickIp() + " 255.255.255.0");
    }

    public static void RemoveInterfaceIp(string ip)
    {
        Run("delete address " + AdapterIndex() + " " + ip);
    }

    /// <summary>
    /// The start step: the adapter gets the hotspot address.
    /// </summary>
    public static bool EnableSharing()
    {
        ConfigureInterface();
        return true;
    }

    /// <summary>
    /// The undo step: the adapter goes back to DHCP.
    /// </summary>
    public static bool TryResetInterface()
    {
        Run("set address " + AdapterIndex() + " dhcp");
        return true;
    }

    private static int AdapterIndex()
    {
        return Ixledor.Library.Network.Adapter.Information.getIndexForGuid(HotspotManager.GetCurrentApGuid());
    }

    private static void Run(string arguments)
    {
        string output;
        int result = Commands.ExecuteCommand("netsh interface ip " + arguments, out output);
        Log.Debug("netsh interface ip " + arguments + " returned " + result + ": " + output);
    }
}

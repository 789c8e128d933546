/// <summary>
/// Holds the error texts for failed hosted-network operations: reading the device id, status,
/// enabled state, peers and reason text, and setting the enabled state, initial settings, name and
/// key. StartContext uses ERR_HOSTED_NETWORK_SET_ENABLED on its own after a timeout and with a
/// reason text appended after a failed call.
/// </summary>
internal static class HostedNetworkWifiStandardStrings
{
    public const string ERR_DEVICE_ID_ERROR = "Could not get the hosted network device id";
    public const string ERR_HOSTED_NETWORK_STATUS = "Could not query the hosted network status";
    public const string ERR_HOSTED_NETWORK_GET_ENABLED = "Could not read whether the hosted network is enabled";
    public const string ERR_PEER_LIST = "Could not read the hosted network peers";
    public const string ERR_HOSTED_NETWORK_SET_ENABLED = "Could not enable the hosted network";
    public const string ERR_HOSTED_NETWORK_INIT_SETTINGS = "Could not initialise the hosted network settings";
    public const string ERR_HOSTED_NETWORK_SET_CONNECTION_PROPERTIES = "Could not set the hosted network name";
    public const string ERR_HOSTED_NETWORK_SET_SECONDARY_KEY = "Could not set the hosted network key";
    public const string ERR_HOSTED_NETWORK_GET_REASON_STRING = "Could not describe the hosted network reason";
}

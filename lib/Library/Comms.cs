namespace Ixledor.Library
{
    public static class Comms
    {
        /// <summary>
        /// The service's own section on the local comms server.
        /// </summary>
        public const string ProxyAppName = "IxledorService";
    }
}

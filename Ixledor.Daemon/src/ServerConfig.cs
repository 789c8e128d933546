using System;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.ServiceModel;
using Ixledor.Daemon;

/// <summary>
/// Starts the service state and publishes one IxledorNOWService object over WCF
/// (http://127.0.0.1:8733/IxledorNOWService) and over the remoting channel (127.0.0.1:8734,
/// object URI IxledorNOWService). The fields keep what it starts alive.
/// </summary>
internal static class ServerConfig
{
    private static AppBootstrap bootstrap;
    private static IxledorNOWService service;
    private static System.ServiceModel.ServiceHost wcfHost;
    private static TcpRemotingChannel channel;

    public static void StartConfig()
    {
        bootstrap = new AppBootstrap();
        service = new IxledorNOWService();

        // Exact host name matching makes Mono's HTTP listener bind 127.0.0.1 only, not every address.
        BasicHttpBinding binding = new BasicHttpBinding();
        binding.HostNameComparisonMode = HostNameComparisonMode.Exact;
        wcfHost = new System.ServiceModel.ServiceHost(service, new Uri("http://127.0.0.1:8733/IxledorNOWService"));
        wcfHost.AddServiceEndpoint(typeof(IIxledorNOWService), binding, string.Empty);
        wcfHost.Open();

        channel = new TcpRemotingChannel(8734);
        ChannelServices.RegisterChannel(channel, false);
        channel.StartListening(null);
        RemotingServices.Marshal(service, "IxledorNOWService");
    }
}

/*
 * A remoting channel that owns its TCP listening and hands connections to a ServerSink.
 * Construction takes settings from arguments or a property dictionary, resolves the machine name,
 * builds the advertised URI, and creates the server sink chain (SOAP by default). That chain is
 * wrapped in a ServerSink whose Properties dictionary also backs the channel's indexer and Keys.
 * StartListening binds a TcpListener and starts a background AcceptLoop thread. That loop queues
 * each accepted socket on the shared WorkerPool as a ClientConnection. StopListening tears all of
 * this down so that listening can start again.
 */
using log4net;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Resources;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.MetadataServices;
using System.Threading;

/// <summary>
/// A simplified version of System.Runtime.Remoting.Channels.Tcp.TcpChannel
/// that instantiates our own server sink.
/// </summary>
internal sealed class TcpRemotingChannel : BaseChannelWithProperties, IChannelReceiver, IChannelReceiverHook
{
    private string machineName;
    private int channelPriority = 1;
    private string channelName = StringLookup.tg(-1355932795);
    /// <summary>
    /// -1 makes StartListening do nothing. 0 asks the operating system to pick a free port when
    /// listening starts.
    /// </summary>
    private int port = -1;
    private bool useIpAddress = true;
    /// <summary>
    /// Defaults to the loopback address, so only local clients can connect unless a bind address
    /// property is given.
    /// </summary>
    private IPAddress bindTo = IPAddress.Loopback;
    private ChannelDataStore channelData;
    private bool reuseAddress = false;
    /// <summary>
    /// Only reported through WantsToListen; StartListening does not read it.
    /// </summary>
    private bool wantsToListen = true;
    private bool suppressChannelData = false;
    private ServerSink serverSink = null;
    private IServerChannelSinkProvider sinkProvider = null;
    protected static readonly ILog Log = LogManager.GetLogger(typeof(TcpRemotingChannel));
    private TcpListener listener = null;
    private Thread listenerThread = null;
    private bool listening = false;
    private WorkerPool workerPool;

    public TcpRemotingChannel() {
        this.InitSelfAndSinkProviders(null, null);
    }

    public TcpRemotingChannel(int port) {
        this.port = port;

        this.InitSelfAndSinkProviders(null, null);
    }

    /// <summary>
    /// The named constructors set the port and turn off wantsToListen, unlike the port-only
    /// constructor.
    /// </summary>
    public TcpRemotingChannel(string name, int port) {
        this.channelName = name;
        this.port = port;
        this.wantsToListen = false;

        this.InitSelfAndSinkProviders(null, null);
    }

    public TcpRemotingChannel(string name, int port, IServerChannelSinkProvider sinkProvider) {
        this.channelName = name;
        this.port = port;
        this.wantsToListen = false;

        this.InitSelfAndSinkProviders(sinkProvider, null);
    }

    /// <summary>
    /// Each string key is matched through a name-to-index map. Unknown keys are ignored, and a
    /// non-string key fails the cast. Values are converted as they are read, so a malformed number,
    /// boolean or address throws here. Both index 3 and index 5 set wantsToListen, and index 5
    /// forces it to false, so the result depends on which entry is enumerated last.
    /// </summary>
    public TcpRemotingChannel(IDictionary properties, IServerChannelSinkProvider sinkProvider) {
        if (properties != null) {
            foreach (DictionaryEntry entry in properties) {
                string strKey;
                if ((strKey = (string)entry.Key) != null) {
                    // The map is built on first use and kept in the static LookupCache, so later
                    // channels reuse it.
                    if (LookupCache.NameToIndex == null) {
                        LookupCache.NameToIndex = new Dictionary<string, int>(9) {
                            {StringLookup.tg(-1355913799), 0},
                            {StringLookup.tg(-1355932790), 1},
                            {StringLookup.tg(-1355932741), 2},
                            {StringLookup.tg(-1355932754), 3},
                            {StringLookup.tg(-1355932719), 4},
                            {StringLookup.tg(-1355932721), 5},
                            {StringLookup.tg(-1355932684), 6},
                            {StringLookup.tg(-1355932694), 7},
                            {StringLookup.tg(-1355932921), 8}
                        };
                    }

                    Int32 intIndex;
                    if (LookupCache.NameToIndex.TryGetValue(strKey, out intIndex)) {
                        switch (intIndex) {
                            case 0:
                                this.channelName = (string)entry.Value;
                                break;

                            case 1:
                                this.channelPriority = Convert.ToInt32(entry.Value);
                                break;
                            case 2:
                                this.bindTo = System.Net.IPAddress.Parse((string)entry.Value);
                                break;
                            case 3:
                                this.wantsToListen = Convert.ToBoolean(entry.Value);
                                break;
                            case 4:
                                this.machineName = (string)entry.Value;
                                break;
                            case 5:
                                this.wantsToListen = false;
                                port = Convert.ToInt32(entry.Value);
                                Log.Debug(StringLookup.tg(-1355932876) + port);
                                break;

                            case 6:
                                this.suppressChannelData = Convert.ToBoolean(entry.Value);
                                break;
                            case 7:
                                this.useIpAddress = Convert.ToBoolean(entry.Value);
                                break;
                            case 8:
                                this.reuseAddress = Convert.ToBoolean(entry.Value);
                                break;

                            default:
                                break;
                        }
                    }
                }
            }
        }
        // The same dictionary, or a new empty Hashtable if it is null, becomes the ServerSink's
        // Properties.
        this.InitSelfAndSinkProviders(sinkProvider, properties);
    }

    private void InitSelfAndSinkProviders(IServerChannelSinkProvider sinkProvider, IDictionary properties) {
        if (properties == null) {
            properties = new Hashtable();
        }

        // Must run before BuildChannelUri, because the URI embeds the machine name.
        ResolveMachineName();

        this.sinkProvider = sinkProvider;

        // With port 0 this URI contains 0. StartListening rebuilds it once the real port is known.
        string[] channelUris = new string[] { BuildChannelUri() };
        this.channelData = new ChannelDataStore(channelUris);

        // With no provider given, the chain is SdlChannelSinkProvider followed by
        // SoapServerFormatterSinkProvider.
        if (this.sinkProvider == null) {
            this.sinkProvider = new SdlChannelSinkProvider();
            this.sinkProvider.Next = new SoapServerFormatterSinkProvider();
        }

        // Every provider adds its channel data before the chain is created.
        for (IServerChannelSinkProvider p = this.sinkProvider; p != null; p = p.Next) {
            p.GetChannelData(channelData);
        }

        IServerChannelSink sinkChain = ChannelServices.CreateServerChannelSinkChain(this.sinkProvider, this);

        this.serverSink = new ServerSink(sinkChain, properties);

        // Registering the ServerSink here makes the base class look up sink properties through it.
        SinksWithProperties = this.serverSink;
    }

    /// <summary>
    /// Blocks on AcceptSocket and queues each connection's Dispatch on the worker pool. The loop
    /// ends only through an exception, such as the one raised when StopListening aborts the thread
    /// or stops the listener, and that exception is swallowed.
    /// </summary>
    internal void AcceptLoop() {
        try {
            while (true) {
                Socket client = this.listener.AcceptSocket();
                ClientConnection clientReq = new ClientConnection(client, this.serverSink);
                this.workerPool.Enqueue(new ThreadStart(clientReq.Dispatch));
            }
        } catch (Exception) {
        }
    }

    public void StartListening(Object data) {
        // A second call while listening, or a negative port, returns without binding.
        if (this.listening || this.port < 0) {
            return;
        }

        workerPool = WorkerPool.GetInstance();

        Log.Debug(StringLookup.tg(-1355932892) + port);
        this.listener = new TcpListener(this.bindTo, port);

        // The socket option is set before Start, because Start performs the bind that the option
        // affects.
        if (this.reuseAddress) {
            this.listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        }

        this.listener.Start();
        Log.Debug(StringLookup.tg(-1355932863));

        // With port 0, the operating system's choice (for example 49731) is read back and the URIs
        // are rebuilt, so ChannelData advertises the real port.
        if (this.port == 0) {
            this.port = ((IPEndPoint)this.listener.LocalEndpoint).Port;

            string[] channelUris = new string[] { BuildChannelUri() };
            channelData.ChannelUris = channelUris;
        }

        if (this.listenerThread == null) {
            ThreadStart start = new ThreadStart(AcceptLoop);
            this.listenerThread = new Thread(start);
            // A background thread does not keep the process alive at exit.
            this.listenerThread.IsBackground = true;
        }

        if (!this.listenerThread.IsAlive) {
            this.listenerThread.Start();
        }

        this.listening = true;
    }

    /// <summary>
    /// The thread is aborted and the listener stopped so that a blocked AcceptSocket returns. The
    /// pool is then released and the thread joined. The thread is cleared because a finished thread
    /// cannot be started again, so the next StartListening creates a new one.
    /// </summary>
    public void StopListening(Object data) {
        if (this.listening == true) {
            this.listenerThread.Abort();
            this.listener.Stop();
            workerPool.Release();
            this.listenerThread.Join();
            this.listenerThread = null;
        }

        this.listening = false;
    }

    /// <summary>
    /// A machine name from the properties is kept. Otherwise a loopback bind uses the address text,
    /// for example 127.0.0.1. Without loopback, useIpAddress picks the first DNS address of the
    /// host, or throws RemotingException when there are none; when it is false, the DNS host name
    /// is used.
    /// </summary>
    private void ResolveMachineName() {
        if (this.machineName == null) {
            if (IPAddress.IsLoopback(this.bindTo)) {
                this.machineName = this.bindTo.ToString();
            } else if (this.useIpAddress == true) {
                IPHostEntry ipEntry = System.Net.Dns.Resolve(Dns.GetHostName());
                if (ipEntry.AddressList.Length == 0) {
                    throw new System.Runtime.Remoting.RemotingException(StringLookup.tg(-1355932813));
                }
                this.machineName = ipEntry.AddressList[0].ToString();
            } else {
                this.machineName = System.Net.Dns.GetHostByName(Dns.GetHostName()).HostName;
            }
        }
    }

    public Int32 ChannelPriority { get { return this.channelPriority; } }

    public String ChannelName { get { return this.channelName; } }

    public String BuildChannelUri() {
        // The machine name and port are joined between looked-up texts.
        return StringLookup.tg(-1355912078) + this.machineName + StringLookup.tg(-1355912092) + this.port;
    }

    public String[] GetUrlsForUri(String objectUri) {
        String[] retVal = new String[1];

        // A missing leading looked-up text is added, so an object URI given with or without it
        // yields the same URL.
        if (!objectUri.StartsWith(StringLookup.tg(-1355930747))) {
            objectUri = StringLookup.tg(-1355930747) + objectUri;
        }

        retVal[0] = BuildChannelUri() + objectUri;
        return retVal;
    }

    public String Parse(String url, out String objectUri) {
        return HostNameHelper.ParseHostAndPath(url, out objectUri);
    }

    /// <summary>
    /// When suppressChannelData is set, the channel advertises no data.
    /// </summary>
    public Object ChannelData { get { return this.suppressChannelData ? null : this.channelData; } }

    /// <summary>
    /// Same looked-up text as the default channel name.
    /// </summary>
    public String ChannelScheme { get { return StringLookup.tg(-1355932795); } }

    public Boolean WantsToListen { get { return this.wantsToListen; } }
    public void SetWantsToListen(Boolean value) {
        this.wantsToListen = value;
    }

    /// <summary>
    /// Returns the chain after the ServerSink, not the ServerSink itself.
    /// </summary>
    public IServerChannelSink ChannelSinkChain { get { return this.serverSink.NextChannelSink; } }
    /// <summary>
    /// Replaces all advertised URIs with the given one and clears wantsToListen.
    /// </summary>
    public void AddHookChannelUri(String channelUri) {
        string[] channelUris = new string[] { channelUri };
        this.channelData.ChannelUris = channelUris;

        this.wantsToListen = false;
    }

    #region BaseChannelWithProperties Members
    /// <summary>
    /// Reads and writes go straight to the ServerSink's Properties, which is the dictionary the
    /// constructor received. Changes are therefore visible wherever that dictionary is used.
    /// </summary>
    public override object this[Object key] {
        get { return this.serverSink.Properties[key]; }
        set { this.serverSink.Properties[key] = value; }
    }

    public override ICollection Keys { get { return this.serverSink.Properties.Keys; } }

    #endregion
}

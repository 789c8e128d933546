/*
 * The first server sink of the custom TCP remoting channel. ProcessRequest passes a client's raw
 * request stream and headers to the next sink in the chain with a fresh sink stack. It answers
 * status 200 with the returned headers and stream, a bare 200 for one-way calls, or 500 if
 * processing threw. The standard message methods throw NotSupportedException, so requests can
 * enter this sink only through ProcessRequest.
 */
using System;
using System.Collections;
using System.IO;
using System.Net.Sockets;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Messaging;

internal sealed class ServerSink : IChannelSinkBase, IServerChannelSink
{
    private IServerChannelSink nextSink;
    private IDictionary properties;
    /// <summary>
    /// Built once per process: a looked-up prefix followed by the running CLR version string.
    /// </summary>
    private static string serverHeader = StringLookup.tg(-1355933044) + Environment.Version.ToString();

    public ServerSink(IServerChannelSink next, IDictionary props) {
        this.nextSink = next;
        this.properties = props;
    }

    internal void ProcessRequest(ClientConnection connection, Stream requestStream, ITransportHeaders requestHeaders) {
        ITransportHeaders rspHeaders;
        Stream rspStream;
        // The flag makes sure a 500 is sent only when the failure came from the sink chain. If
        // writing the 200 response throws, nothing more is written to that connection.
        Boolean processed = false;

        try {
            ServerProcessing processing = ProcessInbound(requestStream, requestHeaders, out rspStream, out rspHeaders);

            processed = true;

            // Any other result, such as Async, writes no response here.
            switch (processing) {
                case ServerProcessing.Complete:
                    ResponseWriter.WriteResponse(connection, 200, rspHeaders, rspStream);
                    break;
                case ServerProcessing.OneWay:
                    ResponseWriter.WriteResponse(connection, 200, null, null);
                    break;
            }
        } catch (Exception) {
            if (!processed) {
                try {
                    // A failure while sending the 500 is swallowed, so ProcessRequest never
                    // throws.
                    ResponseWriter.WriteResponse(connection, 500, null, null);
                } catch (Exception) {
                }
            }
        }
    }

    internal ServerProcessing ProcessInbound(Stream requestStream, ITransportHeaders requestHeaders, out Stream responseStream, out ITransportHeaders responseHeaders) {
        ServerChannelSinkStack sinkStack = new ServerChannelSinkStack();
        IMessage rspMsg;
        // The request message is null, so the next sink, the formatter, must build the message
        // from the stream. The response message it returns is discarded, and only its stream and
        // headers are used.
        return nextSink.ProcessMessage(sinkStack, null, requestHeaders, requestStream, out rspMsg, out responseHeaders, out responseStream);
    }

    public ServerProcessing ProcessMessage(IServerChannelSinkStack sinkStack, IMessage requestMsg, ITransportHeaders requestHeaders, Stream requestStream, out IMessage responseMsg, out ITransportHeaders responseHeaders, out Stream responseStream) {
        throw new NotSupportedException();
    }

    public void AsyncProcessResponse(IServerResponseChannelSinkStack sinkStack, Object state, IMessage msg, ITransportHeaders headers, Stream stream) {
        throw new NotSupportedException();
    }

    public Stream GetResponseStream(IServerResponseChannelSinkStack sinkStack, Object state, IMessage msg, ITransportHeaders headers) {
        // Returns null, so this sink never provides a stream for sinks to write responses into.
        return null;
    }

    public IServerChannelSink NextChannelSink { get { return nextSink; } }

    public IDictionary Properties { get { return properties; } }

    internal static string GetServerHeader() {
        return serverHeader;
    }
}

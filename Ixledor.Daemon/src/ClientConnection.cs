/*
 * Wraps an accepted socket in a network stream, gives each connection a sequential id, and hands
 * request reading to ResponseWriter.ReadRequest. Close shuts the stream before the socket.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Ixledor.Daemon;
using log4net;

internal sealed class ClientConnection
{
    private static int nextId;
    private Socket clientSocket;
    public Int32 Id;
    public Stream ClientStream;
    public ServerSink Handler;

    public ClientConnection(Socket socket, ServerSink handler)
    {
        // The counter is read before it is incremented, so the first connection gets id 0 and the
        // next gets 1.
        Id = nextId;
        nextId++;
        ClientStream = new NetworkStream(socket);
        clientSocket = socket;
        Handler = handler;
    }

    public void Dispatch()
    {
        ResponseWriter.ReadRequest(this);
    }

    public IPAddress GetRemoteAddress()
    {
        IPEndPoint endPoint = clientSocket.RemoteEndPoint as IPEndPoint;
        if (endPoint != null)
        {
            return endPoint.Address;
        }
        return null;
    }

    public void Close()
    {
        ClientStream.Close();
        clientSocket.Close();
    }
}

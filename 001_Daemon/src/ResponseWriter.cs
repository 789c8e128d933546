using System;
using System.IO;
using System.Runtime.Remoting.Channels;

/// <summary>
/// Reads one request from a remoting connection and writes its response (placeholder; being written).
/// </summary>
internal static class ResponseWriter
{
    internal static void me(ClientConnection connection)
    {
        throw new NotImplementedException();
    }

    internal static void me(ClientConnection connection, int statusCode, ITransportHeaders headers, Stream body)
    {
        throw new NotImplementedException();
    }
}

/*
 * Reads one HTTP request from a client connection into remoting transport headers and a body,
 * hands them to the connection's handler, and closes the connection whatever happens.
 * WriteResponse buffers the sink's body to learn its length, then writes the status line, Server,
 * an optional Content-Type, Content-Length and Connection: close ahead of the body.
 */
using System;
using System.IO;
using System.Runtime.Remoting.Channels;
using System.Text;

/// <summary>
/// The remoting channel's wire format, plain HTTP: reads one request from a connection and hands it
/// to the connection's sink, and writes the sink's response. One request per connection.
/// </summary>
internal static class ResponseWriter
{
    internal static void ReadRequest(ClientConnection connection)
    {
        try
        {
            Stream stream = connection.ClientStream;
            // Example: "POST /IxledorNOWService HTTP/1.1" splits into verb POST at index 0 and the
            // path at index 1.
            string[] requestLine = ReadLine(stream).Split(' ');
            TransportHeaders headers = new TransportHeaders();
            headers["__RequestVerb"] = requestLine[0];
            // The channel's Parse (HostNameHelper.ParseHostAndPath) reads the object URI from index 7
            // on, past an "http://" prefix, so the request path is passed in that form.
            headers[CommonTransportKeys.RequestUri] = "http://" + requestLine[1];
            headers[CommonTransportKeys.IPAddress] = connection.GetRemoteAddress();
            headers[CommonTransportKeys.ConnectionId] = connection.Id;
            // Header lines are read until the blank line that ends the head. ReadLine drops every
            // '\r', so both CRLF and a bare LF end a line.
            for (string line = ReadLine(stream); line.Length > 0; line = ReadLine(stream))
            {
                int colon = line.IndexOf(':');
                // Names and values are trimmed, and a repeated header overwrites the earlier one.
                headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
            }

            // A client that sent Expect: 100-continue waits for this interim reply before sending
            // its body, so it has to go out before the body is read.
            if ("100-continue".Equals(headers["Expect"] as string, StringComparison.OrdinalIgnoreCase))
            {
                WriteAscii(stream, "HTTP/1.1 100 Continue\r\n\r\n");
            }
            // A missing Content-Length means an empty body. The loop keeps reading because Read
            // may return fewer bytes than asked; a 0 read before the length is reached means the
            // peer closed.
            byte[] body = new byte[Convert.ToInt32(headers["Content-Length"] ?? "0")];
            for (int read = 0, n; read < body.Length; read += n)
            {
                if ((n = stream.Read(body, read, body.Length - read)) == 0)
                {
                    throw new IOException("connection closed in the request body");
                }
            }
            connection.Handler.ProcessRequest(connection, new MemoryStream(body), headers);
        }
        finally
        {
            // Closing in finally ends the connection after every request, failed or not, which
            // keeps it to one request per connection.
            connection.Close();
        }
    }

    internal static void WriteResponse(ClientConnection connection, int statusCode, ITransportHeaders headers, Stream body)
    {
        MemoryStream content = new MemoryStream();
        if (body != null)
        {
            HostNameHelper.CopyStream(body, content);
        }
        StringBuilder head = new StringBuilder();
        // Any status other than 200 is labelled Internal Server Error.
        head.Append("HTTP/1.1 ").Append(statusCode).Append(statusCode == 200 ? " OK" : " Internal Server Error").Append("\r\n");
        head.Append("Server: ").Append(ServerSink.GetServerHeader()).Append("\r\n");
        if (headers != null && headers["Content-Type"] != null)
        {
            head.Append("Content-Type: ").Append(headers["Content-Type"]).Append("\r\n");
        }
        // Content-Length is taken from the buffered copy, which is why the body is copied before
        // the head is written.
        head.Append("Content-Length: ").Append(content.Length).Append("\r\nConnection: close\r\n\r\n");
        WriteAscii(connection.ClientStream, head.ToString());
        content.WriteTo(connection.ClientStream);
        connection.ClientStream.Flush();
    }

    private static string ReadLine(Stream stream)
    {
        StringBuilder line = new StringBuilder();
        for (int c = stream.ReadByte(); c != '\n'; c = stream.ReadByte())
        {
            if (c < 0)
            {
                throw new IOException("connection closed in the request head");
            }
            if (c != '\r')
            {
                line.Append((char)c);
            }
        }
        return line.ToString();
    }

    private static void WriteAscii(Stream stream, string text)
    {
        byte[] bytes = Encoding.ASCII.GetBytes(text);
        stream.Write(bytes, 0, bytes.Length);
    }
}

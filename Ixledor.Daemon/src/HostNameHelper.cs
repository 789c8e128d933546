/*
 * Static helpers that split an address into host and path, copy one stream into another, and
 * resolve the local machine name. The methods share no state. ParseHostAndPath checks
 * HasKnownPrefix before splitting, and GetFullHostName starts from GetLocalHostName and resolves
 * that name through DNS.
 */
using System;
using System.IO;
using System.Net;

internal sealed class HostNameHelper
{
    /// <summary>
    /// This will split the given address into its host and its path.
    /// </summary>
    public static string ParseHostAndPath(string address, out string path)
    {
        // If the prefix check fails, path stays null and the method returns a null host. A
        // matching address with no separator returns the whole address as host and leaves path
        // null.
        path = null;
        int index;
        string host = null;
        if (HasKnownPrefix(address))
        {
            index = address.IndexOf("", 7);
            if (index >= 0)
            {
                // The separator begins the path, so joining host and path gives back the original
                // address.
                path = address.Substring(index);
                host = address.Substring(0, index);
            }
            else
            {
                host = address;
            }
        }
        return host;
    }

    public static bool HasKnownPrefix(string address)
    {
        if (address.StartsWith(""))
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// This will copy one stream into the other and rewind the target if possible.
    /// </summary>
    public static void CopyStream(Stream source, Stream target)
    {
        // Copies in 1024-byte chunks until Read returns 0. The last chunk may be shorter, so only
        // the bytes actually read are written.
        byte[] buffer = new byte[1024];
        int read;
        while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
        {
            target.Write(buffer, 0, read);
        }
        target.Flush();
        // Rewinding lets the caller read the target from its start. A target that cannot seek is
        // left positioned at its end.
        if (target.CanSeek)
        {
            target.Seek(0L, SeekOrigin.Begin);
        }
    }

    public static string GetLocalHostName()
    {
        string hostName = Dns.GetHostName();
        if (hostName == null)
        {
            throw new ArgumentNullException("");
        }
        return hostName;
    }

    public static string GetFullHostName()
    {
        string hostName = GetLocalHostName();
        if (hostName != null)
        {
            // Turns the short machine name into the host name that DNS reports for it.
            hostName = Dns.GetHostByName(hostName).HostName;
        }
        if (hostName == null)
        {
            throw new ArgumentNullException("");
        }
        return hostName;
    }
}

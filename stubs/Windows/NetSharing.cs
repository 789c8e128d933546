// Stand-in for the Internet Connection Sharing manager (NETCONLib COM interop), see README.
using System;
using System.Collections.Generic;

namespace NETCONLib
{
    public enum tagSHARINGCONNECTIONTYPE
    {
        ICSSHARINGTYPE_PRIVATE = 1
    }

    public interface INetConnection
    {
    }

    public interface INetConnectionProps
    {
        string Guid { get; }
    }

    public interface INetSharingConfiguration
    {
        bool SharingEnabled { get; }
        tagSHARINGCONNECTIONTYPE SharingConnectionType { get; }
        void DisableSharing();
    }

    public interface INetSharingManager
    {
        IEnumerable<INetConnection> EnumEveryConnection { get; }
        INetSharingConfiguration get_INetSharingConfigurationForINetConnection(INetConnection connection);
        INetConnectionProps get_NetConnectionProps(INetConnection connection);
    }

    public interface NetSharingManager : INetSharingManager
    {
    }

    /// <summary>
    /// The host has no OS connection sharing, so there are no connections to list or look up.
    /// </summary>
    public class NetSharingManagerClass : NetSharingManager
    {
        public IEnumerable<INetConnection> EnumEveryConnection
        {
            get { return new INetConnection[0]; }
        }

        public INetSharingConfiguration get_INetSharingConfigurationForINetConnection(INetConnection connection)
        {
            throw new ArgumentException("No such connection");
        }

        public INetConnectionProps get_NetConnectionProps(INetConnection connection)
        {
            throw new ArgumentException("No such connection");
        }
    }
}

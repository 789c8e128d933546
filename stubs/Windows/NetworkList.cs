// Stand-in for the network list manager (NETWORKLIST COM interop), see README.
using System;
using System.Collections.Generic;

namespace NETWORKLIST
{
    public enum NLM_NETWORK_CATEGORY
    {
        NLM_NETWORK_CATEGORY_PUBLIC = 0,
        NLM_NETWORK_CATEGORY_PRIVATE = 1
    }

    public interface INetwork
    {
        bool IsConnected { get; }
        NLM_NETWORK_CATEGORY GetCategory();
        void SetCategory(NLM_NETWORK_CATEGORY category);
    }

    public interface INetworkConnection
    {
        Guid GetAdapterId();
        INetwork GetNetwork();
    }

    public interface INetworkListManager
    {
        IEnumerable<INetworkConnection> GetNetworkConnections();
    }

    public interface NetworkListManager : INetworkListManager
    {
    }

    /// <summary>
    /// The host keeps no list of network profiles, so there are no connections.
    /// </summary>
    public class NetworkListManagerClass : NetworkListManager
    {
        public IEnumerable<INetworkConnection> GetNetworkConnections()
        {
            return new INetworkConnection[0];
        }
    }
}

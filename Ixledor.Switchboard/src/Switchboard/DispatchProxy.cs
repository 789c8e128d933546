/*
 * Reports whether dispatching is running by asking the local "dispatch" XML-RPC endpoint about
 * client dispatching first, then local dispatching. Any exception, including one from a null
 * proxy, yields false.
 */
using System;
using CookComputing.XmlRpc;
using Ixledor.Plugin;
using Ixledor.Plugin.Comms;
using Ixledor.Dispatch;

namespace Ixledor.Switchboard
{
    class DispatchProxy
    {
        public static bool IsActive ()
        {
            try
            {
                IDispatchCallsProxy proxy = Ixledor.Switchboard.Proxy.GetProxyFor<IDispatchCallsProxy>("dispatch");
                if (proxy.IsDispatchingClient() || proxy.IsDispatchingLocal())
                {
                    return true;
                }
            }
            catch (Exception) {}
            return false;
        }
    }
}

/*
 * Plain data holder pairing an array of dispatchApplicationExtended records with an array of
 * interface statistics records; it has no behavior of its own.
 */
using System;
using System.Reflection;
using System.Xml.Serialization;
using Ixledor.NAT;
using Ixledor.NAT.Dispatch.Stats;
using static Ixledor.NAT.DispatchControl;
using Ixledor.Plugin;

namespace Ixledor.Dispatch
{
    [Obfuscation(Feature = "xml serializable", Exclude = false)]
    public class DispatchAppInfo : Object
    {
        public dispatchApplicationExtended[] appData;
        public Ixledor.NAT.Dispatch.Stats.InterfaceData[] interfaceData;
    }
}

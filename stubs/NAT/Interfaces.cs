// Stand-in for the NAT driver library's adapter list (Ixledor.NAT.Interfaces), see README.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.Serialization;
using System.Threading;
using NativeWifi;

namespace Ixledor.NAT
{
    public static class Interfaces
    {
        /// <summary>
        /// Values below 129 follow System.Net.NetworkInformation.NetworkInterfaceType; a plug-in's
        /// adapter medium 129 reads as Plugin.
        /// </summary>
        [DataContract]
        public enum InterfaceType
        {
            [EnumMember] Unknown = 1,
            [EnumMember] Ethernet = 6,
            [EnumMember] Wifi = 71,
            [EnumMember] Plugin = 129,
            [EnumMember] Internal = 130,
            [EnumMember] SharedVirtual = 131,
            [EnumMember] SharedVirtualIP = 132,
            [EnumMember] Firewire = 144
        }

        [DataContract]
        public enum InterfaceState
        {
            [EnumMember] Connected = 0,
            [EnumMember] Disconnected = 1,
            [EnumMember] SoftwareRadioOff = 2,
            [EnumMember] HardwareRadioOff = 3,
            [EnumMember] NotPresent = 4
        }

        [DataContract]
        public class RestrictionInterfaceInformation
        {
            [DataMember]
            public bool Restricted;
        }

        [DataContract]
        public class WirelessInterfaceInformation
        {
            [DataMember]
            public string NetworkName;
            [DataMember]
            public int Channel;
        }

        [DataContract]
        public class InterfaceExtraData
        {
            [DataMember]
            public RestrictionInterfaceInformation rii;
            [DataMember]
            public WirelessInterfaceInformation wii;
        }

        /// <summary>
        /// One adapter as the driver library reports it.
        /// </summary>
        [DataContract]
        public class InterfaceData
        {
            [DataMember] public string Name;
            [DataMember] public string Guid;
            [DataMember] public int Index;
            [DataMember] public string Mac;
            [DataMember] public string GwMac;
            [DataMember] public string Ip;
            [DataMember] public string IpMask;
            [DataMember] public InterfaceType Type;
            [DataMember] public long Speed;
            [DataMember] public bool hasInternet;
            [DataMember] public InterfaceState State;
            [DataMember] public InterfaceExtraData ExtraData = new InterfaceExtraData();
        }

        public delegate void AdapterListCallback();

        private static AdapterListCallback adapterListCallback;
        private static bool watching;

        /// <summary>
        /// Routes the driver library's adapter-list changes to the callback: the hosted network
        /// going active or idle, and address changes of the machine's adapters. The callback runs
        /// on a pool thread.
        /// </summary>
        public static void SetAdapterListChangeCallback(AdapterListCallback callback)
        {
            adapterListCallback = callback;
            if (!watching)
            {
                watching = true;
                SimulatedRadio.HostedNetworkChanged += AdapterListChanged;
                NetworkChange.NetworkAddressChanged += (sender, e) => AdapterListChanged();
            }
        }

        private static void AdapterListChanged()
        {
            AdapterListCallback callback = adapterListCallback;
            if (callback != null)
            {
                ThreadPool.QueueUserWorkItem(state => callback());
            }
        }

        /// <summary>
        /// The machine's adapters (no loopback or tunnels), then the simulated radio and, while it
        /// is active, the hosted network's virtual adapter. A machine adapter is known by its id (a
        /// GUID on Windows, the name elsewhere), as Ixledor.Library.Network.Adapter.Information knows it.
        /// </summary>
        public static List<InterfaceData> GetInterfaceList()
        {
            List<InterfaceData> list = new List<InterfaceData>();
            foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (adapter.NetworkInterfaceType == NetworkInterfaceType.Loopback || adapter.NetworkInterfaceType == NetworkInterfaceType.Tunnel)
                {
                    continue;
                }
                IPInterfaceProperties properties = adapter.GetIPProperties();
                IPv4InterfaceProperties ipv4Properties = properties.GetIPv4Properties();
                UnicastIPAddressInformation ipv4 = properties.UnicastAddresses.FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetwork);
                InterfaceData data = new InterfaceData();
                data.Name = adapter.Name;
                data.Guid = adapter.Id;
                data.Index = ipv4Properties != null ? ipv4Properties.Index : 0;
                data.Mac = WlanClient.GetStringForMAC(adapter.GetPhysicalAddress().GetAddressBytes());
                data.Ip = ipv4 != null ? ipv4.Address.ToString() : "0.0.0.0";
                data.IpMask = ipv4 != null ? ipv4.IPv4Mask.ToString() : "0.0.0.0";
                data.Type = (InterfaceType)(int)adapter.NetworkInterfaceType;
                data.Speed = adapter.Speed;
                data.hasInternet = properties.GatewayAddresses.Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork && !g.Address.Equals(IPAddress.Any));
                data.State = adapter.OperationalStatus == OperationalStatus.Up ? InterfaceState.Connected : InterfaceState.Disconnected;
                list.Add(data);
            }
            int index = list.Count == 0 ? 0 : list.Max(d => d.Index);
            list.Add(Simulated(SimulatedRadio.Name, SimulatedRadio.InterfaceGuid, ++index, SimulatedRadio.Mac,
                SimulatedRadio.RadioOn ? InterfaceState.Disconnected : InterfaceState.SoftwareRadioOff));
            if (SimulatedRadio.HostedNetworkActive)
            {
                list.Add(Simulated(SimulatedRadio.Name + " 2", SimulatedRadio.HostedNetworkAdapterGuid, ++index, SimulatedRadio.HostedNetworkMac, InterfaceState.Connected));
            }
            return list;
        }

        private static InterfaceData Simulated(string name, Guid guid, int index, string mac, InterfaceState state)
        {
            InterfaceData data = new InterfaceData();
            data.Name = name;
            data.Guid = guid.ToString("B").ToUpperInvariant();
            data.Index = index;
            data.Mac = mac;
            data.Ip = "0.0.0.0";
            data.IpMask = "0.0.0.0";
            data.Type = InterfaceType.Wifi;
            data.Speed = 54000000;
            data.State = state;
            return data;
        }
    }
}

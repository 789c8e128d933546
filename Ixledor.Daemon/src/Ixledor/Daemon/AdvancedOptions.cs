/*
 * Declares the enums carried by the daemon's data contracts: on/off switches, power states,
 * sharing type and status, encryption, pause policy and client state. Each member has EnumMember
 * with no Value, so serializers write the member name, and renaming a member changes the
 * serialized form.
 */
using System.Runtime.Serialization;

namespace Ixledor.Daemon
{
    [DataContract]
    public enum NxDomainState
    {
        [EnumMember]
        OFF = 0,
        [EnumMember]
        ON = 1
    }

    [DataContract]
    public enum AdapterPowerManagementState
    {
        [EnumMember]
        NONE = 0,
        [EnumMember]
        ALWAYS_ON = 1,
        [EnumMember]
        ALWAYS_OFF = 2,
        [EnumMember]
        HYBRID = 3
    }
    
    [DataContract]
    public enum PowerManagementState
    {
        [EnumMember]
        NONE = 0,
        [EnumMember]
        RUNNING = 1
    }
    [DataContract]
    public enum SharingType
    {
        [EnumMember]
        AP = 0,
        [EnumMember]
        ADHOC = 1,
        [EnumMember]
        ETHER = 2
    }

    [DataContract]
    public enum SharingStatus
    {
        [EnumMember]
        Disabled = 0,
        [EnumMember]
        Enabled = 1,
        [EnumMember]
        Starting = 2,
        [EnumMember]
        Stopping = 3,
        [EnumMember]
        Restarting = 4,
        [EnumMember]
        Paused = 5,
    }

    [DataContract]
    public enum EncryptionMethod
    {
        [EnumMember]
        WPA2 = 0,
        [EnumMember]
        WEP = 1,
        [EnumMember]
        NONE = 2
    }

    [DataContract]
    public enum PausePolicy
    {
        [EnumMember]
        NEVER = 0,
        [EnumMember]
        ONNOINTERNET = 1
    }

    [DataContract]
    public enum ClientState
    {
        [EnumMember]
        Connected = 0, 
        /// <summary>
        /// Members after Connected take implicit values 1, 2 and 3 in declaration order, so
        /// inserting a member shifts the numbers of every member after it.
        /// </summary>
        [EnumMember]
        Disconnected,
        [EnumMember]
        Networked,
        [EnumMember]
        Removed
    }
}

/*
 * Pairs a sharing type with an encryption method as a data contract.
 */
using System.Runtime.Serialization;

namespace Ixledor.Daemon
{
    [DataContract]
    public class SharingMode
    {
        [DataMember]
        public SharingType mode;

        [DataMember]
        public EncryptionMethod enc;

        public SharingMode(SharingType mode, EncryptionMethod enc)
        {
            this.mode = mode;
            this.enc = enc;
        }

        /// <summary>
        /// Leaves both fields at their zero values, which are AP and WPA2.
        /// </summary>
        public SharingMode()
        { }
    }
}

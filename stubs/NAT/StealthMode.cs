// Stand-in for the NAT driver library (Ixledor.NAT): its stealth mode settings, see README.
using System.Runtime.Serialization;
using log4net;

namespace Ixledor.NAT
{
    public static class StealthMode
    {
        [DataContract]
        public class StealthSettings
        {
            [DataMember]
            public bool Enabled;
        }

        private static readonly ILog Log = LogManager.GetLogger(typeof(StealthMode));
        private static StealthSettings settings = new StealthSettings();

        public static StealthSettings GetStealthSettings()
        {
            return settings;
        }

        public static void SetStealthSettings(StealthSettings value)
        {
            settings = value;
            Log.Info("Stealth mode " + (value.Enabled ? "on" : "off"));
        }
    }
}

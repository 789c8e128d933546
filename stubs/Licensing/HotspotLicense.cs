// Stand-in for the hotspot licence checker (Ixledor.Hotspot.Licensing), see README.
namespace Ixledor.Hotspot.Licensing
{
    public enum LicenseState
    {
        Unlicensed = 0
    }

    /// <summary>
    /// Holds no licence and refuses every permission; nothing passed to it changes that.
    /// </summary>
    public sealed class HotspotLicense
    {
        private static readonly HotspotLicense instance = new HotspotLicense();

        private HotspotLicense()
        {
        }

        public static HotspotLicense getInstance()
        {
            return instance;
        }

        public void useLicense(string key, string license)
        {
        }

        public LicenseState GetLicenseState()
        {
            return LicenseState.Unlicensed;
        }

        public int getRelease()
        {
            return 0;
        }

        public bool allow(int permission)
        {
            return false;
        }
    }
}

// Stand-in for the licence store (Ixledor.Licensing), see README.
namespace Ixledor.Licensing
{
    /// <summary>
    /// No licence is installed here, and none can be.
    /// </summary>
    public static class LicenseManager
    {
        public delegate void LicenseChangeEvent(string license, string key);

        public static event LicenseChangeEvent LicenseChanged;

        public static bool GetLicense(out string license, out string key)
        {
            license = null;
            key = null;
            return false;
        }
    }

    public static class Subscription
    {
        public delegate void SubscriptionChangeEvent();

        public static event SubscriptionChangeEvent SubscriptionChanged;
    }

    public static class Feature
    {
        public const int simplePrefPreferredRange = 13;
    }
}

using System.Collections.Generic;

namespace Ixledor.Plugin.License
{
    /// <summary>
    /// A plug-in that names the third-party licences shown in the licence file.
    /// </summary>
    public interface ILicensePlugin : Ixledor.Plugin.IPlugin
    {
        List<LicenseInformation> GetLicenses();
    }

    public class LicenseInformation
    {
        public string author;
        public string company;
        public string product;
        public string licenseName;
        public string licenseText;
    }
}

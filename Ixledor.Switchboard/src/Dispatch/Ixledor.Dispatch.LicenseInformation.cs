/*
 * Plain holder for an email, a key and an error message; the constructor sets all three to null,
 * so an unset field reads null rather than empty.
 */
using System.Reflection;
using System.Xml.Serialization;
using Ixledor.NAT;
using Ixledor.Plugin;
using Ixledor.Plugin.Comms;

namespace Ixledor.Dispatch
{
	/// <summary>
	/// Information about a license
	/// </summary>
	[Obfuscation(Feature = "xml serializable", Exclude = false)]
	public class LicenseInformation
	{
		public string email;
        public string key;
        public string error;

        public LicenseInformation ()
        {
            email = null;
            key = null;
            error = null;
        }
	}
}

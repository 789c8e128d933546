using System.Resources;

namespace Ixledor.Language
{
    /// <summary>
    /// Texts by key from Strings.resx (embedded by the SDK under the project's root namespace
    /// and folder); an unknown key returns the key itself.
    /// </summary>
    public static class Strings
    {
        private static readonly ResourceManager Resources = new ResourceManager("Ixledor.Library.Language.Strings", typeof(Strings).Assembly);

        public static string GetString(string key)
        {
            return Resources.GetString(key) ?? key;
        }
    }
}

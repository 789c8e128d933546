using System.Drawing;

namespace Ixledor.Branding
{
    /// <summary>
    /// The product's names and defaults that the code shows or starts with.
    /// </summary>
    public class Theme
    {
        public virtual string NameShort { get { return "Ixledor"; } }
        public virtual string NameLong { get { return "Ixledor Hotspot"; } }
        public virtual string DefaultSsid { get { return "Ixledor-Hotspot"; } }
        public virtual string DefaultInternetSelection { get { return "local"; } }

        /// <summary>
        /// A blank placeholder icon.
        /// </summary>
        public virtual Icon AppIcon
        {
            get { return new Icon(typeof(Theme).Assembly.GetManifestResourceStream("Ixledor.Branding.AppIcon.ico")); }
        }
    }

    /// <summary>
    /// Holds the theme the program set as its default; this product has one theme, so the current
    /// theme is the default.
    /// </summary>
    public static class ThemeFactory
    {
        private static Theme defaultTheme = new Theme();

        public static void SetDefaultTheme(Theme theme)
        {
            defaultTheme = theme;
        }

        public static Theme GetDefaultTheme()
        {
            return defaultTheme;
        }

        public static Theme GetCurrentTheme(string prefix, string suffix)
        {
            return defaultTheme;
        }
    }
}

namespace IxledorTheme
{
    public class Theme : Ixledor.Branding.Theme
    {
        /// <summary>
        /// The SSID prefix an unlicensed hotspot must use, when at least 5 characters; empty uses
        /// the built-in prefix.
        /// </summary>
        public string SsidExtension { get { return string.Empty; } }
    }
}

namespace IxledorTheme.HotspotTheme
{
    public class Theme : IxledorTheme.Theme
    {
    }
}

namespace IxledorTheme.DispatchTheme
{
    public class Theme : IxledorTheme.Theme
    {
        public override string NameLong { get { return "Ixledor Dispatch"; } }
    }
}

/*
 * Returns the current branding theme from ThemeFactory; beta builds pass a string looked up by
 * key, others an empty one.
 */
using System;
using System.Text;
using Ixledor.Branding;
using Language = Ixledor.Language;

internal sealed class ThemeProvider
{
    public static Ixledor.Branding.Theme GetCurrentTheme()
    {
        return ThemeFactory.GetCurrentTheme(Ixledor.BuildProps.Props.beta ? Language.Strings.GetString("GetTheme_") : String.Empty, Language.Strings.GetString("GetTheme_1"));
    }
}

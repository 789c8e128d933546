/*
 * Builds the product's license text and caches it. GenerateLicenseFile asks every loaded license
 * plugin for its license entries and formats each one as a heading plus its license text. It then
 * reads the installed license template, substitutes placeholders with that text, a web support
 * string and the current theme's short name (as is and upper-cased), and writes the result under
 * the same file name in the cache directory. Errors never leave the method. A plugin failure stops
 * the gathering, and a template failure means nothing is written. The two path helpers differ only
 * in their base directory.
 */
using log4net;
using System;
using System.IO;

using System.Security.Principal;
using Microsoft.Win32;
using Ixledor.Daemon;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels.Tcp;
using System.Windows.Forms;
using Ixledor.NativeWifi;
using System.Security.Cryptography;
using System.Net.NetworkInformation;
using Ixledor.Plugin;
using Ixledor.Library;
using Ixledor.Plugin.License;

internal sealed class LicenseFileWriter
{
    protected static readonly ILog Log = LogManager.GetLogger(typeof(LicenseFileWriter));

    public LicenseFileWriter() { }

    public static void GenerateLicenseFile() {
        // The build-time webSub and baseUrl values are placed between looked-up texts. The leading
        // text is the same one that TcpRemotingChannel.BuildChannelUri starts with.
        string webSupport = StringLookup.tg(-1355912078) + Ixledor.BuildProps.Props.webSub + StringLookup.tg(-1355908536) + Ixledor.BuildProps.Props.baseUrl + StringLookup.tg(-1355916473);
        string licenses = string.Empty;

        try
        {
            AvailablePlugins plugins = PluginLoader.LoadPluginsOfType(null, StringLookup.tg(-1355916423), typeof(ILicensePlugin));

            foreach (AvailablePlugin plugin in plugins)
            {
                try
                {
                    ILicensePlugin licensePlugin;

                    // Plugins whose instance does not implement ILicensePlugin are skipped without
                    // error.
                    if ((licensePlugin = plugin.Instance as ILicensePlugin) != null)
                    {
                        foreach (LicenseInformation license in licensePlugin.GetLicenses())
                        {
                            // Author, company, product and license name are joined in that order,
                            // and a separator is added only once info is non-empty. For example,
                            // author "A", no company and product "P" give "A", separator, "P",
                            // with no leading or doubled separator.
                            string info = string.Empty;

                            if (!string.IsNullOrEmpty(license.author))
                            {
                                if (!string.IsNullOrEmpty(info))
                                {
                                    info += StringLookup.tg(-1355916437);
                                }

                                info += license.author;
                            }

                            if (!string.IsNullOrEmpty(license.company))
                            {
                                if (!string.IsNullOrEmpty(info))
                                {
                                    info += StringLookup.tg(-1355916437);
                                }

                                info += license.company;
                            }

                            if (!string.IsNullOrEmpty(license.product))
                            {
                                if (!string.IsNullOrEmpty(info))
                                {
                                    info += StringLookup.tg(-1355916437);
                                }

                                info += license.product;
                            }

                            if (!string.IsNullOrEmpty(license.licenseName))
                            {
                                if (!string.IsNullOrEmpty(info))
                                {
                                    info += StringLookup.tg(-1355916437);
                                }

                                info += license.licenseName;
                            }

                            // The closing text follows the fields only if at least one field was
                            // present.
                            if (!string.IsNullOrEmpty(info))
                            {
                                info += StringLookup.tg(-1355916654);
                            }

                            // The plugin name is added even when all four fields are empty, so
                            // every entry has a heading.
                            info = info + StringLookup.tg(-1355910938) + licensePlugin.Name + StringLookup.tg(-1355910930);

                            licenses = licenses + StringLookup.tg(-1355916646) + info + StringLookup.tg(-1355916562) + license.licenseText + StringLookup.tg(-1355916908);
                        }
                    }
                }
                catch (Exception)
                {

                    // The rethrow leaves the plugin loop, and the outer catch discards it. Entries
                    // from the plugins already visited are kept, and the later plugins are not
                    // asked.
                    throw;
                }
            }
        }
        catch (Exception)
        {

        }

        // This step runs even if gathering failed, in which case the licenses placeholder becomes
        // whatever was collected, possibly an empty string.
        try
        {
            String text = File.ReadAllText(GetInstalledLicensePath());
            // The replacements run in this order, so a placeholder token that appears inside a
            // plugin's license text is also replaced by the later calls.
            text = text.Replace(StringLookup.tg(-1355916887), licenses);
            text = text.Replace(StringLookup.tg(-1355916862), webSupport);
            text = text.Replace(StringLookup.tg(-1355916832), ThemeProvider.GetCurrentTheme().NameShort);
            // Same theme name as above, upper-cased, for a second placeholder.
            text = text.Replace(StringLookup.tg(-1355917052), ThemeProvider.GetCurrentTheme().NameShort.ToUpper());

            File.WriteAllText(GetCachedLicensePath(), text);
        }
        catch (Exception)
        {

        }
    }

    /// <summary>
    /// Template source: the install directory for the product tag plus a looked-up file name.
    /// </summary>
    private static String GetInstalledLicensePath() {
        return Ixledor.Library.Directories.Install(Ixledor.BuildVersion.ProductTag) + StringLookup.tg(-1355917000);
    }

    /// <summary>
    /// Output target: the cache directory with the same file name as the installed template.
    /// </summary>
    private static String GetCachedLicensePath() {
        return Ixledor.Library.Directories.Cache(Ixledor.BuildVersion.ProductTag) + StringLookup.tg(-1355917000);
    }
}

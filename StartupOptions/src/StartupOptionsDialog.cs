/*
 * Options dialog that makes the base theme the default and supplies the two startup adapters it
 * manages.
 */
using System.Collections.Generic;

using log4net;

using Ixledor.Branding;
using IxledorTheme;
using Ixledor.Restoration;

sealed class StartupOptionsDialog : Ixledor.Restoration.OptionsDlg
{

    private static readonly ILog logger = LogManager.GetLogger(typeof(StartupOptionsDialog));

    public StartupOptionsDialog()
    {
        ThemeFactory.SetDefaultTheme(new IxledorTheme.Theme());
    }
    protected override List<ApplicationStartupOptions> LoadApplications()
    {
        List<ApplicationStartupOptions> apps = new List<ApplicationStartupOptions>();

        // Hotspot is added before Dispatch, so it comes first in the returned list.
        apps.Add(new HotspotStartupOptions());
        apps.Add(new DispatchStartupOptions());

        return apps;

    }
}

using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.IO;

/// <summary>
/// The daemon's installer (installutil): adds the installer's firewall rules on install and
/// removes them on uninstall. The after-hooks are used because Mono's installutil never calls
/// Uninstall: with /u it runs OnBeforeUninstall, Install, OnAfterUninstall.
/// </summary>
[RunInstaller(true)]
public class DaemonInstaller : Installer
{
    public DaemonInstaller()
    {
        // installutil runs with its own config, which configures no logging: use the daemon's.
        if (!log4net.LogManager.GetRepository().Configured)
        {
            log4net.Config.XmlConfigurator.Configure(new FileInfo(typeof(DaemonInstaller).Assembly.Location + ".config"));
        }
    }

    protected override void OnAfterInstall(IDictionary savedState)
    {
        base.OnAfterInstall(savedState);
        FirewallRuleInstaller.AddInstallerRules();
    }

    protected override void OnAfterUninstall(IDictionary savedState)
    {
        base.OnAfterUninstall(savedState);
        FirewallRuleInstaller.RemoveInstallerRules();
    }
}

/*
 * Opens the firewall for the service and undoes it again, in two public steps that share one
 * static flag. ApplyFirewallRules first turns off a policy-wide block of inbound traffic if one is
 * on, noting that in inboundBlockWasActive, then adds port rules, program exceptions and staged
 * rules. RevertFirewallRules removes the same items and turns the block back on only when the flag
 * was set. Each private step reports failure by returning false and writing an error code and text
 * to LastError rather than throwing.
 */
using System;
using gma.Windows.Firewall;
using Ixledor.Library;
using log4net;

/// <summary>
/// Opens the Windows Firewall for the service's ports and helper programs and reverts these changes
/// </summary>
sealed class FirewallSetup
{
    protected static readonly ILog Log = LogManager.GetLogger(typeof(FirewallSetup));

    /// <summary>
    /// Set by DisableInboundBlock when it finds the block on, and cleared once the block is
    /// restored. Because it is static, it carries state from one Apply call to the next Revert
    /// call.
    /// </summary>
    private static bool inboundBlockWasActive = false;

    private static bool AddPortRules()
    {
        try
        {
            if (!Ixledor.Library.Firewall.AddFirewallRules(new PortFirewallRules()))
            {
                LastError.SetErrorCode(3472900097u);
                LastError.SetErrorText(StringLookup.tg(-1355923031));
                return false;
            }
            return true;
        }
        catch (Exception ex)
        {
            Log.Error(StringLookup.tg(-1355922971), ex);
            LastError.SetErrorCode(3472900097u);
            LastError.SetErrorText(StringLookup.tg(-1355923031));
            return false;
        }
    }

    /// <summary>
    /// Runs three steps in order and stops at the first one that fails, leaving the earlier
    /// exceptions in place. Every failure, including an exception, sets the same error code.
    /// </summary>
    private static bool AllowPrograms()
    {
        try
        {
            if (!Ixledor.Library.Firewall.AllowProgramThroughFirewall(StringLookup.tg(-1355923139), Directories.Install(Ixledor.BuildVersion.ProductTag) + StringLookup.tg(-1355917287) + DnsHijackMonitor.HelperPath))
            {
                LastError.SetErrorCode(3472900099u);
                LastError.SetErrorText(StringLookup.tg(-1355923031));
                return false;
            }
            if (!Ixledor.Library.Firewall.AllowProgramThroughFirewall(StringLookup.tg(-1355923109), Directories.Install(Ixledor.BuildVersion.ProductTag) + StringLookup.tg(-1355923127)))
            {
                LastError.SetErrorCode(3472900099u);
                LastError.SetErrorText(StringLookup.tg(-1355923031));
                return false;
            }
            if (!Ixledor.Library.Firewall.AddFirewallRules(new StagedFirewallRules()))
            {
                LastError.SetErrorCode(3472900099u);
                LastError.SetErrorText(StringLookup.tg(-1355923031));
                return false;
            }
            return true;
        }
        catch (Exception ex)
        {
            Log.Error(StringLookup.tg(-1355923102), ex);
            LastError.SetErrorCode(3472900099u);
            LastError.SetErrorText(StringLookup.tg(-1355923031));
            return false;
        }
    }

    /// <summary>
    /// Undoes AllowPrograms in the same order; a failure stops the remaining removals.
    /// </summary>
    private static bool RemovePrograms()
    {
        try
        {
            if (!Ixledor.Library.Firewall.RemoveProgramThroughFirewall(StringLookup.tg(-1355923139), Directories.Install(Ixledor.BuildVersion.ProductTag) + StringLookup.tg(-1355917287) + DnsHijackMonitor.HelperPath))
            {
                LastError.SetErrorCode(3472900100u);
                LastError.SetErrorText(StringLookup.tg(-1355923031));
                return false;
            }
            if (!Ixledor.Library.Firewall.RemoveProgramThroughFirewall(StringLookup.tg(-1355923109), Directories.Install(Ixledor.BuildVersion.ProductTag) + StringLookup.tg(-1355923127)))
            {
                LastError.SetErrorCode(3472900100u);
                LastError.SetErrorText(StringLookup.tg(-1355923031));
                return false;
            }
            if (!Ixledor.Library.Firewall.RemoveFirewallRules(new StagedFirewallRules()))
            {
                LastError.SetErrorCode(3472900100u);
                LastError.SetErrorText(StringLookup.tg(-1355923031));
                return false;
            }
            return true;
        }
        catch (Exception ex)
        {
            Log.Error(StringLookup.tg(-1355923289), ex);
            LastError.SetErrorCode(3472900100u);
            LastError.SetErrorText(StringLookup.tg(-1355923031));
            return false;
        }
    }

    public static bool ApplyFirewallRules()
    {
        DisableInboundBlock();
        // The single & evaluates both sides, so program exceptions are added even if the port
        // rules fail. The result is true only if both succeed, and when both fail LastError holds
        // the AllowPrograms code because it is written last.
        return AddPortRules() & AllowPrograms();
    }

    public static bool RevertFirewallRules()
    {
        // Both removals run whatever the other's outcome, and the inbound block is restored even
        // when a removal fails.
        bool removed = RemovePrograms() & Ixledor.Library.Firewall.RemoveFirewallRules(new PortFirewallRules());
        if (inboundBlockWasActive)
        {
            RestoreInboundBlock();
            inboundBlockWasActive = false;
        }
        return removed;
    }

    private static void DisableInboundBlock()
    {
        try
        {
            Policy policy = new Policy();
            if (policy.BlockAllInboundTraffic)
            {
                // The flag is set before the command runs and before the policy write, so if
                // either throws, RevertFirewallRules will still try to turn the block back on.
                inboundBlockWasActive = true;
                string output;
                Commands.ExecuteCommand(StringLookup.tg(-1355923205), out output);
                policy.BlockAllInboundTraffic = false;
            }
        }
        catch (Exception ex)
        {
            Log.Debug(StringLookup.tg(-1355923443), ex);
        }
    }

    private static void RestoreInboundBlock()
    {
        try
        {
            if (inboundBlockWasActive)
            {
                Policy policy = new Policy();
                policy.BlockAllInboundTraffic = true;
                inboundBlockWasActive = false;
            }
        }
        catch (Exception ex)
        {
            Log.Debug(StringLookup.tg(-1355923416), ex);
        }
    }
}

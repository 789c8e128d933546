/*
 * Decides when sharing is paused automatically. A lazily created single instance subscribes to
 * IxledorNOWService events for client count, provider interface and sharing status, keeps its own
 * copy of each, and runs EvaluatePause on every change or policy update. Under ONNOINTERNET, an
 * enabled share with no internet and no clients starts a one-shot 120-second timer. Any state with
 * internet or clients, with the NEVER policy, or with a plugin or settings veto stops that timer,
 * and calls RestartIfIdle if the share is already paused. When the timer fires it checks the veto
 * again and pauses only a share that is still enabled.
 */
using Ixledor.Daemon;
using Ixledor.Library.Threading;
using log4net;
using System;
using System.Timers;

internal sealed class PausePolicyManager
{
    private static PausePolicyManager instance;

    /// <summary>
    /// This is the last count reported by the service. Zero clients is one of the two conditions
    /// for scheduling a pause.
    /// </summary>
    private int connectedClientCount;

    /// <summary>
    /// Starts as ONNOINTERNET and changes only through SetPausePolicy, which re-evaluates at once.
    /// </summary>
    private PausePolicy pausePolicy = PausePolicy.ONNOINTERNET;

    private InterfaceData providerInterface;

    private SharingStatus sharingStatus;

    /// <summary>
    /// AutoReset is off, so each Start produces one Elapsed after the full delay.
    /// </summary>
    private Timer pauseTimer;

    /// <summary>
    /// Read only when the timer is built: 1000 * 120 = 120000 ms, fixed for the life of the
    /// instance.
    /// </summary>
    private int pauseDelaySeconds = 120;

    /// <summary>
    /// Subscribes to the three service events, then seeds the cached state. The status is read
    /// while holding IxledorNOWService.StatusLock, and the interface and count are read without it.
    /// </summary>
    private PausePolicyManager() {
    IxledorNOWService.ConnectedClientCountChange += new IxledorNOWService.ConnectedClientCountHandler(OnConnectedClientCountChanged);
                    IxledorNOWService.ProviderInterfaceChanged += new IxledorNOWService.ProviderInterfaceChangedHandler(OnProviderInterfaceChanged);
                    IxledorNOWService.StatusChanged += new IxledorNOWService.StatusChangedHandler(OnSharingStatusChanged);
        using (SmartLock lock_obj = new SmartLock(StringLookup.tg(-1355913788), IxledorNOWService.StatusLock))
        {
            this.sharingStatus = IxledorNOWService.GetSharingStatus();
        }
        this.providerInterface = IxledorNOWService.ProviderInterface;
        this.connectedClientCount = IxledorNOWService.ConnectedClientCount;
        this.pauseTimer = new Timer(1000 * this.pauseDelaySeconds);
        this.pauseTimer.AutoReset = false;
        this.pauseTimer.Elapsed += new ElapsedEventHandler(OnPauseTimerElapsed);
    }

    protected static readonly ILog Log = LogManager.GetLogger(typeof(PausePolicyManager));

    private static object instanceLock = new object();

    /// <summary>
    /// The instance is created on the first call, under instanceLock. Event handling, and so
    /// automatic pausing, begins only after something calls this.
    /// </summary>
    public static PausePolicyManager GetInstance() {
        using (SmartLock lock_obj = new SmartLock(StringLookup.tg(-1355913758), instanceLock))
        {
            if (instance == null)
            {
                instance = new PausePolicyManager();
            }
        }
        return instance;
    }

    private void OnSharingStatusChanged(SharingStatus status) {
        Log.Debug(StringLookup.tg(-1355913958) + status);
        this.sharingStatus = status;
        EvaluatePause();
    }

    private void OnProviderInterfaceChanged(InterfaceData iface) {
        Log.Debug(StringLookup.tg(-1355913923) + (iface == null ? StringLookup.tg(-1355908503) : iface.Name));
        this.providerInterface = iface;
        EvaluatePause();
    }

    /// <summary>
    /// Returns true without looking at the provider when the configured internetGuid equals a fixed
    /// looked-up value. Otherwise a null provider counts as offline, and a known provider reports
    /// its own hasInternet flag.
    /// </summary>
    private Boolean HasInternet(InterfaceData provider) {
        if (StringLookup.tg(-1355907631).Equals(IxledorNOWService.GetSettings().internetGuid))
        {
            return true;
        }
        else if (provider == null)
        {
            return false;
        }
        return provider.hasInternet;
    }

    private void OnConnectedClientCountChanged(int count) {
        Log.Debug(StringLookup.tg(-1355913916) + count);
        this.connectedClientCount = count;
        EvaluatePause();
    }

    internal void SetPausePolicy(Ixledor.Daemon.PausePolicy policy) {
        Log.Debug(StringLookup.tg(-1355914089) + policy);
        this.pausePolicy = policy;
        EvaluatePause();
    }

    /// <summary>
    /// Cases with no veto and ONNOINTERNET: Enabled, offline and 0 clients calls SchedulePause.
    /// Enabled with internet or 1 client calls CancelPause. Paused with internet or clients calls
    /// CancelPause. Paused, offline and 0 clients changes nothing. Any other status calls
    /// CancelPause. With no veto, any policy other than ONNOINTERNET or NEVER changes nothing.
    /// </summary>
    private void EvaluatePause() {
        Boolean hasInternet;
        Boolean okToPause;

        hasInternet = HasInternet(this.providerInterface);
        okToPause = (PluginDispatcher.CheckOkToPause() && SettingsApplier.CheckOkToPause());

        // A veto from either CheckOkToPause, or the NEVER policy, always ends in CancelPause. A
        // paused share cancels here, and any other status cancels at the final check below.
        if (!okToPause || pausePolicy == PausePolicy.NEVER)
        {
            if (this.sharingStatus == SharingStatus.Paused)
            {
                Log.Debug(StringLookup.tg(-1355914104));
                CancelPause();
                return;
            }
        }
        else if (okToPause)
        {
            if (this.pausePolicy == PausePolicy.ONNOINTERNET)
            {
                if (this.sharingStatus == SharingStatus.Paused)
                {
                    if (hasInternet || this.connectedClientCount != 0)
                    {
                        Log.Debug(StringLookup.tg(-1355914019));
                        CancelPause();
                        return;
                    }
                }
                else if (this.sharingStatus == SharingStatus.Enabled)
                {
                    if (!hasInternet && this.connectedClientCount == 0)
                    {
                        Log.Debug(StringLookup.tg(-1355914215));
                        SchedulePause();
                        return;
                    }
                    Log.Debug(StringLookup.tg(-1355914152));
                    CancelPause();
                    return;
                }
                else
                {
                    Log.Debug(StringLookup.tg(-1355916413));
                    CancelPause();
                    return;
                }
            }
        }

        if (!okToPause || pausePolicy == PausePolicy.NEVER)
        {
            Log.Debug(StringLookup.tg(-1355916379));
            CancelPause();
        }
    }

    private void SchedulePause() {
        Log.Debug(StringLookup.tg(-1355916345));
        RestartPauseTimer();
    }

    /// <summary>
    /// Stop followed by Start resets the countdown. Each repeated evaluation while the share is
    /// offline and idle therefore pushes the pause back another full 120 s.
    /// </summary>
    private void RestartPauseTimer() {
        Log.Debug(StringLookup.tg(-1355916341));
        this.pauseTimer.Stop();
        this.pauseTimer.Start();
    }

    /// <summary>
    /// Always stops the timer. RestartIfIdle is called only when the cached status is Paused.
    /// </summary>
    private void CancelPause() {
        Log.Debug(StringLookup.tg(-1355916317));
        StopPauseTimer();
        if (this.sharingStatus == SharingStatus.Paused)
        {
            IxledorNOWService.RestartIfIdle();
        }
    }

    private void StopPauseTimer() {
        this.pauseTimer.Stop();
    }

    /// <summary>
    /// Runs on a timer thread once the delay ends. Plugins or settings may have changed since
    /// scheduling, so the veto is checked again. The pause happens only if the cached status is
    /// still Enabled.
    /// </summary>
    private void OnPauseTimerElapsed(Object Sender, ElapsedEventArgs E) {
        Log.Debug(StringLookup.tg(-1355916523));
        StopPauseTimer();
        if ((PluginDispatcher.CheckOkToPause() && SettingsApplier.CheckOkToPause()) == false)
        {
            Log.Debug(StringLookup.tg(-1355916533));
            return;
        }
        if (this.sharingStatus == SharingStatus.Enabled)
        {                IxledorNOWService.PauseSharing();            }
    }

    /// <summary>
    /// Returns the cached policy without evaluating anything.
    /// </summary>
    internal Ixledor.Daemon.PausePolicy GetPausePolicy() {
        return this.pausePolicy;
    }
}

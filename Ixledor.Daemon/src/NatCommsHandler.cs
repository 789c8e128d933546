using Ixledor.Daemon;
using Ixledor.Plugin.Comms;

/// <summary>
/// The daemon's own comms section ("IxledorService").
/// </summary>
public class NatCommsHandler : ICommsHandler
{
    public bool StartupResume()
    {
        return IxledorNOWService.StartupResume;
    }

    public void SetStartupResume(bool resume)
    {
        IxledorNOWService.StartupResume = resume;
        SettingsPersistence.SaveSettings();
    }
}

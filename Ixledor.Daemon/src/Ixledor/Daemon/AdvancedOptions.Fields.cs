using Ixledor.NAT;

namespace Ixledor.Daemon
{
    /// <summary>
    /// The advanced section of the save file; the defaults are those of a new installation.
    /// </summary>
    public class AdvancedOptions
    {
        public PowerManagementState powerManagement = PowerManagementState.RUNNING;
        public AdapterPowerManagementState adapterPowerManagement = AdapterPowerManagementState.ALWAYS_ON;
        public NxDomainState nxDomain = NxDomainState.ON;
        public string nxDomainIP = string.Empty;
        public bool useUPnPServer = true;
        public bool useUPnPForwarding = true;
        public PausePolicy usePausePolicy = PausePolicy.ONNOINTERNET;
        public ClientAccessRights defaultAccessRights = new ClientAccessRights();
        public bool startupResume;
        public StealthMode.StealthSettings stealthSettings = new StealthMode.StealthSettings();
        public NatControl.RoutingMode routingMode;
    }
}

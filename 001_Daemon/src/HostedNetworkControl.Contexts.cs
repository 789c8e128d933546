internal sealed partial class HostedNetworkControl
{
    private sealed partial class StartWaitState
    {
        public void PrepareInterfaces()
        {
        }

        public void CheckDeviceFound()
        {
        }
    }

    private sealed partial class StopWaitState
    {
        public void VerifyDriverState()
        {
        }
    }

    private sealed partial class StartContext
    {
        public void EnableHostedNetwork()
        {
        }

        public void ConfirmHostedNetworkEnabled()
        {
        }

        public void StopDriver()
        {
        }

        public void StartDriver()
        {
        }
    }

    private sealed partial class ConfigureContext
    {
        public void ConfigureAdapters()
        {
        }
    }
}

using System;
using System.ServiceModel;

namespace Ixledor.Daemon
{
    /// <summary>
    /// The one published service object: a remoting object that lives as long as the process, and
    /// the WCF service of the contract, each operation calling the static of the same name.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public partial class IxledorNOWService : MarshalByRefObject, IIxledorNOWService
    {
        public override object InitializeLifetimeService()
        {
            return null;
        }

        bool IIxledorNOWService.GetStartupResume()
        {
            return StartupResume;
        }

        void IIxledorNOWService.SetStartupResume(bool resume)
        {
            StartupResume = resume;
            SettingsPersistence.SaveSettings();
        }

        ActionResult IIxledorNOWService.StartWith(HotspotSettings options)
        {
            return StartWith(options);
        }

        ActionResult IIxledorNOWService.Stop()
        {
            // A user's stop clears ConfiguredToRun, as the loop's own stops do, so the restart
            // checks do not start sharing again; Stop saves it.
            GetSettings().ConfiguredToRun = false;
            return Stop();
        }

        IxledorState IIxledorNOWService.GetState()
        {
            return GetState();
        }

        void IIxledorNOWService.UpdateAutoOffTimeLimit(uint limit)
        {
            UpdateAutoOffTimeLimit(limit);
        }

        ActionResult IIxledorNOWService.SetStaticRange(string range)
        {
            return IpAddressPicker.SetStaticRange(range);
        }

        InterfaceData IIxledorNOWService.GetNamedProviderInterface()
        {
            return GetNamedProviderInterface();
        }

        void IIxledorNOWService.Getminidump(string directory)
        {
            Getminidump(directory);
        }

        void IIxledorNOWService.GenerateLicenseFile()
        {
            LicenseFileWriter.GenerateLicenseFile();
        }
    }
}

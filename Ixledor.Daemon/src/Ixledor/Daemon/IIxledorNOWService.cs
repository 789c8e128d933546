/*
 * Declares the WCF contract the UI uses to start, stop and query the hotspot and change its
 * settings. IxledorNOWService implements each operation by calling its static of the same name or
 * a helper.
 */
using System.ServiceModel;

namespace Ixledor.Daemon
{
    /// <summary>
    /// The daemon's service API as the UI calls it (WCF at http://127.0.0.1:8733/IxledorNOWService).
    /// </summary>
    [ServiceContract(Name = "IxledorNOWService")]
    public interface IIxledorNOWService
    {
        [OperationContract]
        bool GetStartupResume();

        [OperationContract]
        void SetStartupResume(bool resume);

        [OperationContract]
        ActionResult StartWith(HotspotSettings options);

        /// <summary>
        /// Through this contract a stop also clears ConfiguredToRun before stopping.
        /// </summary>
        [OperationContract]
        ActionResult Stop();

        [OperationContract]
        IxledorState GetState();

        [OperationContract]
        void UpdateAutoOffTimeLimit(uint limit);

        [OperationContract]
        ActionResult SetStaticRange(string range);

        [OperationContract]
        InterfaceData GetNamedProviderInterface();

        [OperationContract]
        void Getminidump(string directory);

        [OperationContract]
        void GenerateLicenseFile();
    }
}

using System.ServiceModel;

namespace Ixledor.ServiceComms.IxledorNOWServiceClient
{
    /// <summary>
    /// The client's copy of the daemon's WCF contract, with only the calls the startup dialog makes.
    /// </summary>
    [ServiceContract(Name = "IxledorNOWService")]
    public interface IIxledorNOWService
    {
        [OperationContract]
        bool GetStartupResume();

        [OperationContract]
        void SetStartupResume(bool resume);
    }

    public class IxledorWCFClient : ClientBase<IIxledorNOWService>, IIxledorNOWService
    {
        public IxledorWCFClient()
            : base(new BasicHttpBinding(), new EndpointAddress("http://127.0.0.1:8733/IxledorNOWService"))
        {
        }

        public bool GetStartupResume()
        {
            return Channel.GetStartupResume();
        }

        public void SetStartupResume(bool resume)
        {
            Channel.SetStartupResume(resume);
        }
    }
}

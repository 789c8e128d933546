using System;
using System.Runtime.Serialization;

namespace Ixledor.Daemon
{
    /// <summary>
    /// The outcome of a start, stop or validation: res, and the error when res is false.
    /// </summary>
    [Serializable]
    [DataContract]
    public class ActionResult
    {
        [DataMember]
        public bool res;
        [DataMember]
        public Errors err = new Errors();
    }
}

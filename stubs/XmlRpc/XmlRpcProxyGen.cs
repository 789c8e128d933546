// Stand-in for the CookComputing.XmlRpc library (XML-RPC client proxies), see README.
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Xml.Linq;

namespace CookComputing.XmlRpc
{
    public interface IXmlRpcProxy
    {
        string Url { get; set; }
        int Timeout { get; set; }
    }

    [Serializable]
    public class XmlRpcFaultException : Exception
    {
        /// <summary>
        /// The library's XmlRpcFaultException also exposes FaultCode and FaultString; this stub
        /// keeps them only inside Message.
        /// </summary>
        public XmlRpcFaultException(int faultCode, string faultString)
            : base("XML-RPC fault " + faultCode + ": " + faultString)
        {
        }
    }

    public static class XmlRpcProxyGen
    {
        /// <summary>
        /// Builds an object that implements the interface T and IXmlRpcProxy: each call of a T method
        /// POSTs a methodCall named after the method to Url.
        /// </summary>
        public static T Create<T>()
        {
            return (T)new ClientProxy(typeof(T)).GetTransparentProxy();
        }

        private class ClientProxy : RealProxy, IRemotingTypeInfo, IXmlRpcProxy
        {
            public ClientProxy(Type type) : base(type)
            {
                TypeName = type.FullName;
                Timeout = 100000;
            }

            public string Url { get; set; }

            public int Timeout { get; set; }

            public string TypeName { get; set; }

            public bool CanCastTo(Type fromType, object o)
            {
                return fromType.IsAssignableFrom(GetProxiedType()) || fromType == typeof(IXmlRpcProxy);
            }

            public override IMessage Invoke(IMessage msg)
            {
                IMethodCallMessage call = (IMethodCallMessage)msg;
                MethodInfo method = (MethodInfo)call.MethodBase;
                try
                {
                    object result = method.DeclaringType == typeof(IXmlRpcProxy)
                        ? method.Invoke(this, call.Args)
                        : Call(method, call.Args);
                    return new ReturnMessage(result, null, 0, call.LogicalCallContext, call);
                }
                catch (Exception e)
                {
                    return new ReturnMessage(e, call);
                }
            }

            private object Call(MethodInfo method, object[] args)
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Url);
                request.Method = "POST";
                request.ContentType = "text/xml";
                request.Timeout = Timeout;
                XElement parameters = new XElement("params");
                foreach (object arg in args)
                {
                    parameters.Add(new XElement("param", XmlRpcWire.ToValue(arg)));
                }
                using (Stream body = request.GetRequestStream())
                {
                    // Sends method.Name as methodName; the library uses the name given in an
                    // XmlRpcMethod attribute when one is set, and this stub ignores attributes.
                    new XDocument(new XElement("methodCall", new XElement("methodName", method.Name), parameters)).Save(body);
                }
                using (WebResponse response = request.GetResponse())
                using (Stream body = response.GetResponseStream())
                {
                    return XmlRpcWire.ReadResponse(XDocument.Load(body).Root, method.ReturnType);
                }
            }
        }
    }
}

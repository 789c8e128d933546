using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using CookComputing.XmlRpc;
using log4net;

namespace Ixledor.Plugin.Comms
{
    /// <summary>
    /// Serves one comms section: each XML-RPC call runs the handler's public method of that name.
    /// </summary>
    public interface ICommsHandler
    {
    }

    /// <summary>
    /// A plug-in that adds comms sections to the daemon's server.
    /// </summary>
    public interface ICommsPlugin : IPlugin
    {
        List<KeyValuePair<string, ICommsHandler>> GetCommsSections();
    }

    public static class Server
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(Server));
        private static readonly object sync = new object();
        private static HttpListener listener;
        private static volatile Dictionary<string, ICommsHandler> handlers = new Dictionary<string, ICommsHandler>();

        /// <summary>
        /// Serves each section's handler at http://127.0.0.1:9330/section. Called again, it replaces
        /// the sections of the running listener.
        /// </summary>
        public static void StartServer(List<KeyValuePair<string, ICommsHandler>> sections)
        {
            Dictionary<string, ICommsHandler> table = new Dictionary<string, ICommsHandler>();
            foreach (KeyValuePair<string, ICommsHandler> section in sections)
            {
                table[section.Key] = section.Value;
            }
            lock (sync)
            {
                handlers = table;
                if (listener != null)
                {
                    return;
                }
                HttpListener started = new HttpListener();
                started.Prefixes.Add("http://127.0.0.1:9330/");
                started.Start();
                listener = started;
            }
            Thread accept = new Thread(Accept);
            accept.Name = "CommsServer";
            accept.IsBackground = true;
            accept.Start();
        }

        private static void Accept()
        {
            while (true)
            {
                ThreadPool.QueueUserWorkItem(Handle, listener.GetContext());
            }
        }

        /// <summary>
        /// A POST to a served section gets the XML-RPC response; anything else gets 404.
        /// </summary>
        private static void Handle(object state)
        {
            HttpListenerContext context = (HttpListenerContext)state;
            try
            {
                ICommsHandler handler;
                if (context.Request.HttpMethod != "POST"
                    || !handlers.TryGetValue(context.Request.Url.AbsolutePath.Trim('/'), out handler))
                {
                    context.Response.StatusCode = 404;
                }
                else
                {
                    MemoryStream body = new MemoryStream();
                    XmlRpcServer.Invoke(handler, context.Request.InputStream, body);
                    context.Response.ContentType = "text/xml";
                    context.Response.ContentLength64 = body.Length;
                    body.WriteTo(context.Response.OutputStream);
                }
                context.Response.Close();
            }
            catch (Exception e)
            {
                log.Error("comms request " + context.Request.Url + " failed", e);
            }
        }
    }
}

// Stand-in for System.ServiceModel.Activation.ServiceRoute, which the framework's own host (IIS)
// brings with WCF and Mono does not have. Mono's own bridge from ASP.NET to WCF cannot be a route
// target, so each route opens a WebServiceHost for its service on a free loopback port and forwards
// every request under its prefix to it. The host also makes up for three gaps of Mono's web dispatch:
// an XmlDocument result is written as the reply body (Mono's formatters fail on it), operations with
// more literal path segments are matched first (Mono takes the first match in declaration order), and
// an exception escaping an operation gives an empty reply (Mono's fault for it ends the process).
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Web;
using System.Web;
using System.Web.Routing;
using System.Xml;

namespace System.ServiceModel.Activation
{
    /// <summary>
    /// Each request under the prefix has its path after the application root replayed with
    /// HttpWebRequest to a WebServiceHost, which is opened on first use and then kept for the
    /// route. The reply's status, status text, content type and body are copied back to the ASP.NET
    /// response, and an HTTP error reply is relayed the same way.
    /// </summary>
    public class ServiceRoute : Route, IRouteHandler, IHttpHandler
    {
        private readonly string routePrefix;
        private readonly Type serviceType;
        private string hostAddress;

        /// <summary>
        /// The serviceHostFactory argument is ignored in this stub and the host is built from
        /// serviceType alone, whereas the public ServiceRoute creates its service host through that
        /// factory.
        /// </summary>
        public ServiceRoute(string routePrefix, ServiceHostFactoryBase serviceHostFactory, Type serviceType)
            : base(routePrefix + "/{*pathInfo}", null)
        {
            RouteHandler = this;
            this.routePrefix = routePrefix;
            this.serviceType = serviceType;
        }

        public bool IsReusable
        {
            get { return true; }
        }

        public IHttpHandler GetHttpHandler(System.Web.Routing.RequestContext requestContext)
        {
            return this;
        }

        public void ProcessRequest(HttpContext context)
        {
            string path = context.Request.RawUrl.Substring(context.Request.ApplicationPath.TrimEnd('/').Length);
            var request = (HttpWebRequest)WebRequest.Create(OpenHost() + path);
            request.Method = context.Request.HttpMethod;
            request.Timeout = Threading.Timeout.Infinite;
            if (context.Request.ContentLength > 0)
            {
                request.ContentType = context.Request.ContentType;
                using (Stream body = request.GetRequestStream())
                    context.Request.InputStream.CopyTo(body);
            }
            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException e) when (e.Response != null)
            {
                response = (HttpWebResponse)e.Response;
            }
            using (response)
            {
                context.Response.StatusCode = (int)response.StatusCode;
                context.Response.StatusDescription = response.StatusDescription;
                if (!string.IsNullOrEmpty(response.ContentType))
                    context.Response.ContentType = response.ContentType;
                response.GetResponseStream().CopyTo(context.Response.OutputStream);
            }
        }

        private string OpenHost()
        {
            lock (this)
            {
                if (hostAddress == null)
                {
                    var listener = new TcpListener(IPAddress.Loopback, 0);
                    listener.Start();
                    string address = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
                    listener.Stop();
                    new Host(serviceType, new Uri(address + "/" + routePrefix)).Open();
                    hostAddress = address;
                }
                return hostAddress;
            }
        }

        private class Host : WebServiceHost
        {
            public Host(Type serviceType, Uri address) : base(serviceType, address)
            {
            }

            protected override void OnOpening()
            {
                base.OnOpening();
                foreach (ServiceEndpoint endpoint in Description.Endpoints)
                {
                    endpoint.Behaviors.Remove<WebHttpBehavior>();
                    endpoint.Behaviors.Add(new XmlDocumentWebHttpBehavior());
                    var operations = endpoint.Contract.Operations.OrderByDescending(LiteralSegments).ToList();
                    endpoint.Contract.Operations.Clear();
                    foreach (OperationDescription operation in operations)
                    {
                        operation.Behaviors.Remove<XmlSerializerOperationBehavior>();
                        endpoint.Contract.Operations.Add(operation);
                    }
                }
            }

            private static int LiteralSegments(OperationDescription operation)
            {
                string template = operation.Behaviors.Find<WebInvokeAttribute>().UriTemplate;
                return template.Split('?')[0].Split('/').Count(s => s.Length > 0 && !s.StartsWith("{"));
            }
        }

        private class XmlDocumentWebHttpBehavior : WebHttpBehavior
        {
            protected override IDispatchMessageFormatter GetReplyDispatchFormatter(OperationDescription operation, ServiceEndpoint endpoint)
            {
                if (operation.SyncMethod.ReturnType == typeof(XmlDocument))
                    return new XmlDocumentFormatter();
                return base.GetReplyDispatchFormatter(operation, endpoint);
            }

            protected override void AddServerErrorHandlers(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
            {
                endpointDispatcher.ChannelDispatcher.ErrorHandlers.Add(new EmptyReplyErrorHandler());
            }
        }

        private class XmlDocumentFormatter : IDispatchMessageFormatter
        {
            public void DeserializeRequest(Message message, object[] parameters)
            {
                throw new NotSupportedException();
            }

            public Message SerializeReply(MessageVersion messageVersion, object[] parameters, object result)
            {
                Message reply = Message.CreateMessage(messageVersion, null, new XmlDocumentBodyWriter((XmlDocument)result));
                reply.Properties.Add(WebBodyFormatMessageProperty.Name, new WebBodyFormatMessageProperty(WebContentFormat.Xml));
                return reply;
            }
        }

        private class XmlDocumentBodyWriter : BodyWriter
        {
            private readonly XmlDocument document;

            public XmlDocumentBodyWriter(XmlDocument document) : base(true)
            {
                this.document = document;
            }

            protected override void OnWriteBodyContents(XmlDictionaryWriter writer)
            {
                if (document != null)
                    document.DocumentElement.WriteTo(writer);
            }
        }

        private class EmptyReplyErrorHandler : IErrorHandler
        {
            public bool HandleError(Exception error)
            {
                return true;
            }

            public void ProvideFault(Exception error, MessageVersion version, ref Message fault)
            {
                fault = Message.CreateMessage(version, (string)null);
            }
        }
    }
}

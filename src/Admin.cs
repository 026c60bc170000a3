/*
 * Exposes a GET /ping web operation that answers with an XML document holding the serialized
 * string "ok", so callers can check that the service responds. Any exception is logged and
 * returned as a serialized SerializeException instead of being thrown.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.ServiceModel.Web;
using System.Xml;
using NLog;

namespace MelodyManager
{
    [ServiceContract]
    [AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed)]
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerCall)]
    public class Admin
    {
        private static Logger log = LogManager.GetCurrentClassLogger();

        [XmlSerializerFormat]
        [OperationContract]
        [WebInvoke(Method = "GET", UriTemplate = "/ping", ResponseFormat = WebMessageFormat.Xml)]
        public XmlDocument getResponse()
        {
            try
            {
                WebOperationContext.Current.OutgoingResponse.ContentType = "application/xml";
                return Controller.SerializeObject(typeof(String), "ok");
            }
            catch (Exception ex)
            {
                Admin.log.Error("getResponse: {0}", ex.ToString());
                // The error is returned in the response body rather than thrown, so a failing ping
                // still yields an exception element.
                return Controller.SerializeObject(typeof(SerializeException), new SerializeException(ex));
            }
        }
    }
}

/*
 * Handles an HTTP GET that reads the device status from the shared RemoteDeviceMonitor and returns
 * it as JSON.
 */
using RemoteHandler;
using System.Net.Http;
using System.Web.Http;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

namespace VALVATROServer
{
    public class StatusController : ApiController
    {
        public HttpResponseMessage GetStatus()
        {
            var responseMessage = string.Empty;
            var status = RemoteDeviceMonitor.Instance().Status();
            var serializer = new JavaScriptSerializer();
            // The status object is serialized whole, so its public properties define the JSON
            // shape.
            var msg = serializer.Serialize(status);
            var response = new HttpResponseMessage();
            response.Content = new StringContent(msg);
            return response;
        }
    }
}

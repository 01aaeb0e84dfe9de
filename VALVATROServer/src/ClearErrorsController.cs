/*
 * Handles an HTTP GET on the ClearErrors route by asking the shared RemoteDeviceMonitor to clear
 * its errors. The boolean outcome is returned as JSON {"IsOk": value} with the default 200 status.
 */
using System.Net.Http;
using System.Web.Http;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using RemoteHandler;

namespace VALVATROServer
{
    public class ClearErrorsController : ApiController
    {

        public HttpResponseMessage GetClearErrors()
        {
            var responseMessage = string.Empty;
            var isOk = RemoteDeviceMonitor.Instance().ClearErrors();
            var serializer = new JavaScriptSerializer();
            var msg = serializer.Serialize(new { IsOk = isOk});
            var response = new HttpResponseMessage();
            response.Content = new StringContent(msg);
            return response;
        }

    }
}

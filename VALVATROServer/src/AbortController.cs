/*
 * Handles an HTTP GET on the Abort route by calling Abort on the shared RemoteDeviceMonitor
 * instance. The boolean result is returned as a JSON object of the form {"IsOk": value}.
 */
using RemoteHandler;
using System.Net.Http;
using System.Web.Http;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

namespace VALVATROServer
{
    public class AbortController : ApiController
    {

        public HttpResponseMessage GetAbort()
        {
            var responseMessage = string.Empty;
            var isOk = RemoteDeviceMonitor.Instance().Abort();
            var serializer = new JavaScriptSerializer();
            var msg = serializer.Serialize(new { IsOk = isOk});
            var response = new HttpResponseMessage();
            // No status code is set, so the response stays the default 200 even when IsOk is
            // false.
            response.Content = new StringContent(msg);
            return response;
        }
    }
}

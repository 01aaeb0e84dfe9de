/*
 * Handles an HTTP GET that triggers a seal through the shared RemoteDeviceMonitor. It returns the
 * boolean outcome as JSON {"IsOk": value}.
 */
using RemoteHandler;
using System.Net.Http;
using System.Web.Http;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

namespace VALVATROServer
{
    public class SealController : ApiController
    {
        public HttpResponseMessage GetSeal()
        {
            var responseMessage = string.Empty;
            var isOk = RemoteDeviceMonitor.Instance().Seal();
            var serializer = new JavaScriptSerializer();
            var msg = serializer.Serialize(new { IsOk = isOk});
            var response = new HttpResponseMessage();
            response.Content = new StringContent(msg);
            return response;
        }

    }
}

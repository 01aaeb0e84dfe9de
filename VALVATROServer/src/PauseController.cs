/*
 * Handles an HTTP GET that pauses the device through the shared RemoteDeviceMonitor. It returns
 * the boolean outcome as JSON {"IsOk": value}.
 */
using System.Net.Http;
using System.Web.Http;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using RemoteHandler;

namespace VALVATROServer
{
    public class PauseController : ApiController
    {

     public HttpResponseMessage GetPause(bool keepflow)
        {
            var responseMessage = string.Empty;
            // The keepflow flag is bound from the query string and passed straight to Pause.
            var isOk = RemoteDeviceMonitor.Instance().Pause(keepflow);
            var serializer = new JavaScriptSerializer();
            var msg = serializer.Serialize(new { IsOk = isOk});
            var response = new HttpResponseMessage();
            response.Content = new StringContent(msg);
            return response;
        }

    }
}

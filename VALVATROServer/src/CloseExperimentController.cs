/*
 * Handles an HTTP GET that closes the current experiment through the shared RemoteDeviceMonitor.
 * It returns the boolean outcome as JSON {"IsOk": value}.
 */
using System.Net.Http;
using System.Web.Http;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using RemoteHandler;

namespace VALVATROServer
{
    public class CloseExperimentController : ApiController
    {

        public HttpResponseMessage GetCloseExperiment(bool save)
        {
            // The save flag is bound from the request's query string and passed through unchanged.
            var isOk = RemoteDeviceMonitor.Instance().CloseExperiment(save);
            var serializer = new JavaScriptSerializer();
            var msg = serializer.Serialize(new { IsOk = isOk});
            var response = new HttpResponseMessage();
            response.Content = new StringContent(msg);
            return response;
        }
    }
}

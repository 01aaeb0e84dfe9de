/*
 * Handles an HTTP GET that manually sets gas flow through the shared RemoteDeviceMonitor. It
 * returns the boolean outcome as JSON {"IsOk": value}.
 */
using System.Net.Http;
using System.Web.Http;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using RemoteHandler;

namespace VALVATROServer
{
    public class SetGasController : ApiController
    {
        public HttpResponseMessage GetSetGas(bool on, bool b, bool fast)
        {
            _ = string.Empty;
            // The flags on, b and fast are bound from the query string and passed in that order.
            var isOk = RemoteDeviceMonitor.Instance().ManualSetGas(on, b, fast);
            var serializer = new JavaScriptSerializer();
            var msg = serializer.Serialize(new { IsOk = isOk});
            var response = new HttpResponseMessage();
            response.Content = new StringContent(msg);
            return response;
        }

    }
}

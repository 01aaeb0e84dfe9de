/*
 * Handles an HTTP GET that manually sets the temperature through the shared RemoteDeviceMonitor.
 * It returns the boolean outcome as JSON {"IsOk": value}.
 */
using System.Net.Http;
using System.Web.Http;
using System.Web.Script.Serialization;
using RemoteHandler;

namespace VALVATROServer
{
    public class SetTemperatureController : ApiController
    {

        public HttpResponseMessage GetSetTemperature(string temperature)
        {
            var responseMessage = string.Empty;
            // The temperature arrives as text and is passed unparsed to ManualSetTemperature.
            var isOk = RemoteDeviceMonitor.Instance().ManualSetTemperature(temperature);
            var serializer = new JavaScriptSerializer();
            var msg = serializer.Serialize(new { IsOk = isOk});
            var response = new HttpResponseMessage();
            response.Content = new StringContent(msg);
           return response;
        }
    }
}

/*
 * Handles an HTTP GET that fetches run data from the shared RemoteDeviceMonitor and returns it as
 * JSON.
 */
using RemoteHandler;
using System.Net.Http;
using System.Web.Http;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

namespace VALVATROServer
{
    public class RunDataController : ApiController
    {
        public HttpResponseMessage GetRunData()
        {
            var responseMessage = string.Empty;
            var runData = RemoteDeviceMonitor.Instance().RunData();
            var serializer = new JavaScriptSerializer();
            // The collection is converted with ToArray and serialized as a JSON array, not as the
            // IsOk object the other endpoints send.
            var msg = serializer.Serialize(runData.ToArray());
            var response = new HttpResponseMessage();
            response.Content = new StringContent(msg);
            return response;
        }

    }
}

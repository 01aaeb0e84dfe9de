/*
 * Handles an HTTP GET that manually opens well groups through the shared RemoteDeviceMonitor. It
 * returns the boolean outcome as JSON {"IsOk": value}.
 */
using System.Net.Http;
using System.Web.Http;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using RemoteHandler;

namespace VALVATROServer
{
    public class OpenWellGroupsController : ApiController
    {

        public HttpResponseMessage GetOpenWellGroups(string wells)
       {
            _ = string.Empty;
            // The wells string is passed unparsed, so its accepted format is set by
            // ManualOpenWellGroups.
            var isOk = RemoteDeviceMonitor.Instance().ManualOpenWellGroups(wells);
            var serializer = new JavaScriptSerializer();
            var msg = serializer.Serialize(new { IsOk = isOk});
            var response = new HttpResponseMessage();
            response.Content = new StringContent(msg);
            return response;
        }
    }
}

/*
 * Four Web API controllers that show, hide, query and close the device application through the
 * shared RemoteDeviceMonitor instance. Each handles an HTTP GET with no parameters and forwards it
 * to one monitor call. The boolean that call returns is wrapped in JSON as {"IsOk": value} and
 * sent back with the default 200 status. Routing drops the Controller suffix from each class name,
 * so each class is reached at its own path under the service base address.
 */
using System.Net.Http;
using System.Web.Http;
using System.Web.Script.Serialization;
using RemoteHandler;

namespace VALVATROServer
{
    public class ShowApplicationController : ApiController
    {
        public HttpResponseMessage GetShowApplication()
        {
            var isOk = RemoteDeviceMonitor.Instance().ShowApplication();
            var serializer = new JavaScriptSerializer();
            var msg = serializer.Serialize(new { IsOk = isOk});
            var response = new HttpResponseMessage();
            response.Content = new StringContent(msg);
            return response;
        }
    }

    public class HideApplicationController : ApiController
    {
        public HttpResponseMessage GetHideApplication()
        {
            var isOk = RemoteDeviceMonitor.Instance().HideApplication();
            var serializer = new JavaScriptSerializer();
            var msg = serializer.Serialize(new { IsOk = isOk});
            var response = new HttpResponseMessage();
            response.Content = new StringContent(msg);
            return response;
        }
    }

    public class IsApplicationVisibleController : ApiController
    {
        public HttpResponseMessage GetIsApplicationVisible()
        {
            // The visibility flag is sent under the IsOk key, not a separate name, so clients must
            // read true as visible rather than as a success flag.
            var isVisible = RemoteDeviceMonitor.Instance().IsApplicationVisible();
            var serializer = new JavaScriptSerializer();
            var msg = serializer.Serialize(new { IsOk = isVisible});
            var response = new HttpResponseMessage();
            response.Content = new StringContent(msg);
            return response;
        }
    }
    public class ExitApplicationController : ApiController
    {
        public HttpResponseMessage GetExitApplication()
        {
            // The reply is built only after ExitApplication returns, so the client learns the
            // outcome of the exit request.
            var isOk = RemoteDeviceMonitor.Instance().ExitApplication();
            var serializer = new JavaScriptSerializer();
            var msg = serializer.Serialize(new { IsOk = isOk });
            var response = new HttpResponseMessage();
            response.Content = new StringContent(msg);
            return response;
        }
    }
}

/*
 * Two GET actions that save the current experiment through the shared RemoteDeviceMonitor. One
 * saves under its current name and the other saves under a file name given in the query string.
 * Both reply with JSON {"IsOk": value}.
 */
using System.Net.Http;
using System.Web.Http;
using System.Web.Script.Serialization;
using RemoteHandler;

namespace VALVATROServer
{
    public class SaveExperimentController : ApiController
    {

        public HttpResponseMessage GetSaveExperiment()
        {
             var msg = string.Empty;
             // The out message filled by SaveExperiment does not reach the response; only IsOk is
             // sent.
             var isOk = RemoteDeviceMonitor.Instance().SaveExperiment(out msg);
            var serializer = new JavaScriptSerializer();
            var result = serializer.Serialize(new { IsOk = isOk});
            var response = new HttpResponseMessage();
            response.Content = new StringContent(result);
            return response;
        }

        /// <summary>
        /// Web API picks this overload when the request carries a fileName query value; otherwise
        /// it picks the parameterless one above.
        /// </summary>
        public HttpResponseMessage GetSaveExperiment(string fileName)
        {
            var responseMessage = string.Empty;
            var filename = string.Empty;
            var isOk = RemoteDeviceMonitor.Instance().SaveExperiment(fileName);
            var serializer = new JavaScriptSerializer();
            var msg = serializer.Serialize(new { IsOk = isOk});
            var response = new HttpResponseMessage();
            response.Content = new StringContent(msg);
            return response;
        }

    }
}

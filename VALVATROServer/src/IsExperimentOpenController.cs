/*
 * Handles an HTTP GET that asks the shared RemoteDeviceMonitor whether an experiment is open. When
 * one is open, the reply also reports its file name and whether it is a template.
 */
using System.Net.Http;
using System.Web.Http;
using System.Web.Script.Serialization;
using RemoteHandler;

namespace VALVATROServer
{
    public class IsExperimentOpenController : ApiController
    {

        public HttpResponseMessage GetIsExperimentOpen()
        {
            var responseMessage = string.Empty;
            var fileName = string.Empty;
            var IsTemplate = false;
            var isOpen = RemoteDeviceMonitor.Instance().IsExperimentOpen(out fileName, out IsTemplate);
            var serializer = new JavaScriptSerializer();
            string jsonStr = string.Empty;
            // When nothing is open only IsOpen is sent, for example {"IsOpen":false}, so clients
            // must not expect FileName or IsTemplateType in that case.
            if (isOpen)
                jsonStr = serializer.Serialize(new { IsOpen = isOpen, FileName = fileName, IsTemplateType = IsTemplate });
            else
                jsonStr = serializer.Serialize(new { IsOpen = isOpen } );
            var response = new HttpResponseMessage();
            response.Content = new StringContent(jsonStr);
            return response;
        }

      
    }
}

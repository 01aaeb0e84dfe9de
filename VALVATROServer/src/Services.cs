using System;
using System.Web.Http;
using System.Collections.Generic;
using System.Web.Http.SelfHost;

namespace VALVATROServer
{
    public class Services
    {
        /// <summary>
        /// This server's reservations are recognised by this prefix and suffix, with the port
        /// between them.
        /// </summary>
        const string RESERVED_URL_PRE = "http://+:";
        const string RESERVED_URL_POST = "/onixserver/";
        const string WEBSERVICE_FMT = "http://localhost:{0}/onixserver";
        HttpSelfHostServer m_server;
        string m_webservicePort = "8888";

        public Services()
        {
        }

        public void PurgeWebRegistrations()
        {
            var reservedUrls = ConfigureAddress.ListReservedURLs();
            foreach(var item in reservedUrls)
            {
                // Any port matches, so every onixserver reservation on the machine is deleted,
                // each in its own elevated netsh run.
                if(item.StartsWith(RESERVED_URL_PRE) && item.EndsWith(RESERVED_URL_POST))
                {
                    ConfigureAddress.RemoveAddressForEveryone(item);
                }
            }
        }

        public List<string> RegisteredPortList()
        {
            List<string> portList = new List<string>();
            var reservedUrls = ConfigureAddress.ListReservedURLs();
            foreach (var item in reservedUrls)
            {
                if (item.StartsWith(RESERVED_URL_PRE) && item.EndsWith(RESERVED_URL_POST))
                {
                    var portStr = item.Substring(RESERVED_URL_PRE.Length, item.Length - RESERVED_URL_PRE.Length - RESERVED_URL_POST.Length);
                    portList.Add(portStr);
                }
            }
            return portList;
        }

      public bool StartServices(string webServicePort)
        {
            try
            {
                m_webservicePort = webServicePort;
                WriteInfo("Starting...");

                var registrationAddress = GetRegistrationAddress(webServicePort);
                var webServiceAddress = GetWebServiceAddress(webServicePort);

               
                if (!ConfigureAddress.IsAddressRegistered(registrationAddress))
                {
                    CheckAndRegisterWebAddress(registrationAddress);
                }
                // The second check catches a reservation still missing after the attempt, since
                // AddAddressForEveryone's exit code is not inspected; the exception is logged by
                // the catch below and the method returns false.
                if (!ConfigureAddress.IsAddressRegistered(registrationAddress))
                {
                    throw new Exception("Port registration failed.");
                }

                Uri serviceBaseAddress = null;
                // A port string that yields no valid absolute URI gets logged, and no server is
                // opened.
                if (Uri.TryCreate(webServiceAddress, UriKind.Absolute, out serviceBaseAddress))
                {
                    HttpSelfHostConfiguration config = new HttpSelfHostConfiguration(serviceBaseAddress);
                    // Controllers are chosen by the first path segment with the Controller suffix
                    // dropped, so /onixserver/Status reaches StatusController, and GET requests go
                    // to actions whose names start with Get.
                    config.Routes.MapHttpRoute(
                        name: "default",
                        routeTemplate: "{controller}/{id}",
                        defaults: new { id = RouteParameter.Optional }
                    );

                    m_server = new HttpSelfHostServer(config);
                    // Blocks until the listener is open, so a failure to bind surfaces as an
                    // exception in the catch below.
                    m_server.OpenAsync().Wait();
                    Console.WriteLine("Server is opened");
                    WriteInfo("Valvatro service started succesfully.");
                    return true;
                }
                else
                {
                    WriteInfo($"Invalid address: {webServiceAddress}");
                }
             }
            catch (Exception ex)
            {
                WriteInfo(ex.Message);
            }
            return false;
        }

        private string GetWebServiceAddress(string portStr)
        {
            var webServicesUrl = string.Format(WEBSERVICE_FMT, portStr);
                        
            return webServicesUrl;
        }

        private string GetRegistrationAddress(string portStr)
        {
            var webServicesUrl = $"{RESERVED_URL_PRE}{portStr}{RESERVED_URL_POST}";
            return webServicesUrl;
        }

        private void CheckAndRegisterWebAddress(string address)
        {
            if (!ConfigureAddress.IsAddressRegistered(address))
            {
                try
                {
                    ConfigureAddress.AddAddressForEveryone(address);
                }
                catch (Exception ex)
                {
                    WriteInfo("Failed to register Web address.\n" + ex.Message);
                    // Rethrown after logging so that StartServices' catch turns it into a false
                    // result.
                    throw ex;
                }
            }
        }

        private void WriteInfo(string info)
        {
            Console.WriteLine(" " + info);
        }

        public void Close()
        {
            try
            {
                // m_server is only set by a successful StartServices, so calling Close before that
                // does nothing.
                if (m_server != null)
                {
                    m_server.CloseAsync();
                    m_server.Dispose();
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
    }
}

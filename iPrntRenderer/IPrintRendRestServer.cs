/*
 * Builds, once per process, a WCF WebServiceHost for IPrintRendServer whose endpoints depend on
 * the Renderer singleton's SSL flag and REST port. Addresses use the local host's DNS name with a
 * /msr/ path. In secure mode, the main contract is served over HTTPS with client-certificate
 * checks by MyX509CertificateValidator, and a metadata contract stays on plain HTTP at the default
 * non-secure port. Start opens the host, Stop closes it and clears the field, and hostConsole runs
 * it interactively.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Web;
using System.ServiceModel.Channels;
using System.Security.Cryptography.X509Certificates;
using System.Net;
using System.Runtime.Serialization.Json;
using System.IdentityModel.Selectors;
using System.Net.Security;
using System.ServiceModel.Security;
using System.IdentityModel.Policy;

namespace iPrntRenderer
{
    public sealed class IPrintRendRestServer
    {
        public ServiceHost iPrintRendHost = null;
        /// <summary>
        /// The constructor runs once, when the type is initialised. An exception there surfaces as
        /// a TypeInitializationException on first access to Instance.
        /// </summary>
        private static readonly IPrintRendRestServer serverInstance = new IPrintRendRestServer();
        private static IRendererLog log = RendererLogManager.GetLogger(typeof(IPrintRendRestServer));
        private string urlString = null;

        private IPrintRendRestServer()
        {
            Stop();
            // ServicePointManager.SecurityProtocol is a process-wide setting for outgoing
            // connections, limiting them to TLS 1.2 and 1.3.
            ServicePointManager.SecurityProtocol =
                SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;
            iPrintRendHost = new WebServiceHost(typeof(IPrintRendServer));
            Renderer obj = Renderer.Instance;
            // Loads the registered servers so that secureServer, restServerPort and
            // serverCertificateSubject are filled before they are read below.
            obj.getRegisteredServersList();
            string defaultPort = Global.defaultRestServerPortNonSecure; // unsecure port
            string port = obj.restServerPort; // default secure port
            WebHttpBinding binding = new WebHttpBinding();
            // secureServer is nullable; null is treated the same as false, which means non-secure.
            if (obj.secureServer != null && (bool)obj.secureServer) // Secure Mode
            {
                Uri baseAddress1 = new Uri(string.Format("http://{0}:{1}/msr/", Dns.GetHostEntry(Dns.GetHostName()).HostName, defaultPort));
                iPrintRendHost.AddServiceEndpoint(typeof(IIPrintRendServerMetaData), binding, baseAddress1);

                string serverCertificateSubject = obj.serverCertificateSubject;
                // If no certificate subject was loaded, the server list is read again once; the
                // value is then used whatever it holds.
                if (string.IsNullOrEmpty(serverCertificateSubject))
                {
                    obj.getRegisteredServersList();
                    serverCertificateSubject = obj.serverCertificateSubject;
                }

                urlString = string.Format("https://{0}:{1}/msr/", Dns.GetHostEntry(Dns.GetHostName()).HostName, port);
                Uri baseAddress = new Uri(urlString);
                WebHttpBinding bindingSSL = new WebHttpBinding();
                bindingSSL.Security.Mode = WebHttpSecurityMode.Transport;
                // Clients must present a certificate. The Custom validation mode hands each one to
                // MyX509CertificateValidator instead of the default checks.
                bindingSSL.Security.Transport.ClientCredentialType = HttpClientCredentialType.Certificate;
                iPrintRendHost.Credentials.ServiceCertificate.SetCertificate(StoreLocation.LocalMachine, StoreName.My, X509FindType.FindBySubjectName, serverCertificateSubject);
                iPrintRendHost.Credentials.ClientCertificate.Authentication.CertificateValidationMode = X509CertificateValidationMode.Custom;
                iPrintRendHost.Credentials.ClientCertificate.Authentication.CustomCertificateValidator = new MyX509CertificateValidator();

                iPrintRendHost.AddServiceEndpoint(typeof(IIPrintRendServerSSL), bindingSSL, baseAddress);
            }
            else
            {
                // Non secure 
                // determine if internally running through non-secure or falling back to unsecure
                if (port == defaultPort)
                {
                    urlString = string.Format("http://{0}:{1}/msr/", Dns.GetHostEntry(Dns.GetHostName()).HostName, port);
                    Uri baseAddress = new Uri(urlString);
                    iPrintRendHost.AddServiceEndpoint(typeof(IIPrintRendServer), binding, baseAddress);
                }
                else
                {
                    urlString = string.Format("http://{0}:{1}/msr/", Dns.GetHostEntry(Dns.GetHostName()).HostName, port);
                    Uri baseAddress0 = new Uri(urlString);
                    iPrintRendHost.AddServiceEndpoint(typeof(IIPrintRendServer), binding, baseAddress0);
                    WebHttpBinding bindingMetaData = new WebHttpBinding();
                    Uri baseAddressMeta = new Uri(string.Format("http://{0}:{1}/msr/", Dns.GetHostEntry(Dns.GetHostName()).HostName, defaultPort));
                    iPrintRendHost.AddServiceEndpoint(typeof(IIPrintRendServerMetaData), bindingMetaData, baseAddressMeta);
                }
            }
        }

        public static IPrintRendRestServer Instance
        {
            get
            {
                return serverInstance;
            }
        }

        /**
         * Method : Start
         * Purpose: Starts the rendering rest server
         */
        public void Start()
        {
            try
            {
                // Open failures are logged, with only the inner exception, and not rethrown, so
                // the caller cannot tell whether the host is listening.
                iPrintRendHost.Open();
            }
            catch (Exception ex)
            {
                log.Error("Error while starting the Renderer Rest Server " + ex.InnerException, new String[] { });
            }
        }

        public void Abort()
        {
            iPrintRendHost.Abort();
        }

        /**
         * Method : Stop
         * Purpose: Stop the service
         */
        public void Stop()
        {
            // Closing sets the field to null, so the same instance cannot be reopened afterwards.
            if (iPrintRendHost != null)
            {
                iPrintRendHost.Close();
                iPrintRendHost = null;
            }
        }

        /**
         * Method : hostConsole
         * Purpose: host service in console mode
         */
        public void hostConsole()
        {
            // Check the endpoint 
            foreach (var endpoint in iPrintRendHost.Description.Endpoints)
            {
                Console.WriteLine("Service is host with endpoint " + endpoint.Address);
            }
            Console.WriteLine("Host is running... Press <Enter> key to stop");
            // Blocks the console until Enter is pressed, then closes the host.
            Console.ReadLine();
            iPrintRendHost.Close();
        }

    }
}

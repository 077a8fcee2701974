/*
 * Implements the renderer's REST operations for the secure, metadata and plain contracts by
 * handing each request to the shared Renderer singleton. The calling mobile server is identified
 * by the DNS name in the request, or by the client's IP address when that name is missing or
 * empty. Operations that answer with Status use errorCode 0 for success and, on success, add a
 * localized message from the resource file. Register and ModifyRenderer first bring the local
 * format configuration in line with the request and reload the converters. Register and UnRegister
 * also add and remove the local printer ports.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.ServiceModel;
using System.Security.Cryptography;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Management;
using System.IO;
using System.Resources;
using System.Drawing.Printing;

namespace iPrntRenderer
{
    public class IPrintRendServer : IIPrintRendServerSSL, IIPrintRendServerMetaData, IIPrintRendServer
    {

        static private ResourceManager resources = new ResourceManager(typeof(iPrntRendResources.Properties.Resources));
        private static Renderer rendererObj = Renderer.Instance;
        /// <summary>
        /// The logger is created with typeof(Renderer), so these entries appear under the Renderer
        /// logger name.
        /// </summary>
        private static IRendererLog log = RendererLogManager.GetLogger(typeof(Renderer));
        /// <summary>
        /// initialization of the server like logger, Renderer object etc.
        /// </summary>
        private IPrintRendServer()
        {
            //must do all initialization of all the data members
            Renderer obj = Renderer.Instance;
            // The secure-mode messages are logged only when the flag is set and true.
            if (obj.secureServer != null)
            {
                if ((bool)obj.secureServer)
                {
                    // Secure Mode
                    log.Info("Renderer acting as REST server: Serving REST request over SSL", new String[] { });
                    log.Info("Remote Renderer configured to communicate over SSL and to do mutual authentication using certificates", new String[] { });
                }
            }

        }
        public void EnablePrinter(ProxyPrinterList oProxyPrinterList)
        {
            // The server is identified by the caller's IP address, not by anything in the request
            // body.
            string serverDns = RestServerUtil.GetClientIP();
            log.Info("IPrintRendServer:EnablePrinter :: Processing the printer Enablement request.", new String[] { });
            rendererObj.EnablePrinters(oProxyPrinterList.printerAgentList,serverDns);
        }

        public void DeletePrinter(string printerName)
        {
            string serverDns = RestServerUtil.GetClientIP();
            log.Info("IPrintRendServer:DeletePrinter :: Processing the printer Disablement request.", new String[] { });
            rendererObj.DisablePrinter(printerName, serverDns);
        }

        /// <summary>
        /// GetDetails
        /// It returns proxyRenderer containing the Renderer details.
        /// </summary>
        /// <returns>
        /// Renderer Details.
        /// </returns>
        public ProxyRenderer GetDetails(string serverDns)
        {
            // Returns a snapshot of the renderer's platform, formats, name, port and SSL flag.
            // defaultDriver is filled only when a paired server matches the resolved DNS name.
            ProxyRenderer proxyRenderer = new ProxyRenderer();
            proxyRenderer.platform = RestServerUtil.GetPlatform();
            RendererFormats rendererFormat = new RendererFormats();
            proxyRenderer.formats = rendererFormat.GetDetails();
            proxyRenderer.serviceConfigured = rendererObj.serviceConfigured;
            proxyRenderer.rendererName = rendererObj.rendererName;
            proxyRenderer.restServerPort = rendererObj.restServerPort;
            proxyRenderer.secureServer = rendererObj.secureServer;
            string sDns = GetServerDns(serverDns);
            PairedMobileServer pairedServer = new PairedMobileServer();
            if (rendererObj.GetPairedServerbyDNS(sDns, ref pairedServer))
                proxyRenderer.defaultDriver = pairedServer.defaultDriverURI;

            return proxyRenderer;
        }

        /// <summary>
        /// ConfigureService
        /// It parses the credential and calls the ConfigureService function which configures the rendering service with the given credential.
        /// </summary>
        /// <param name="credentials">
        /// Credential object.
        /// </param>
        /// <returns>
        /// Status object.
        /// </returns>
        public Status ConfigureService(ProxyCredentials credentials)
        {
            // Authenticates the given Windows account and impersonates it. It then checks that the
            // account holds the log-on-as-a-service right, and only then sets the rendering
            // service to run under it. Each step's nonzero error code is returned at once, and
            // exceptions are mapped to registration error codes.
            Status resultStatus = new Status();
            CredentialUtil credUtil = new CredentialUtil();
            CredentialUtil.SafeTokenHandle safeTokenHandle;
            CredentialUtil.WindowsAdminCredentials wAdmin = new CredentialUtil.WindowsAdminCredentials();
            System.Security.Principal.WindowsImpersonationContext impersonationContext = null;

            wAdmin.UserName = credentials.userName;
            // The plain password from the request is converted to a SecureString before use.
            wAdmin.Password = CredentialUtil.convertToSecureString(credentials.password);
            // authenticate credentials
            if (credUtil.AuthenticateCredentials(wAdmin, out safeTokenHandle))
            {
                try
                {
                    impersonationContext = credUtil.ImpersonateUser(safeTokenHandle);
                    if (impersonationContext != null)
                    {
                        resultStatus.errorCode = SystemUtil.checkLogOnAsAServiceRight(wAdmin);
                        if (resultStatus.errorCode != 0)
                            return resultStatus;

                        resultStatus.errorCode = ServiceUtil.ConfigureService(Global.RenderingServiceName, wAdmin);
                        if (resultStatus.errorCode == 0)
                            resultStatus.errorDesc = resources.GetString("serviceconfigured");
                    }
                }
                catch (FileLoadException ex)
                {
                    resultStatus.errorCode = Global.GlobalErrors.SERVICE_REGISTRATION_ACCESS_DENIED;
                    MyException.DumpException(ex);
                }
                catch (Exception ex)
                {
                    MyException.DumpException(ex);
                    resultStatus.errorCode = Global.GlobalErrors.SERVICE_REGISTRATION_GENERIC_ERROR;
                }
                finally
                {
                    // Runs on success, early return and exception alike, so the token handle and
                    // the impersonation context are always released.
                    if (safeTokenHandle != null)
                        safeTokenHandle.Close();
                    credUtil.CloseImpersonationContext(impersonationContext);
                }
            }
            else
                resultStatus.errorCode = Global.GlobalErrors.SERVICE_REGISTRATION_AUTHENTICATION_FAILED;
            return resultStatus;
        }

        /// <summary>
        /// Register
        /// It parses the proxyRenderer and calls the Register function which registers the renderer with.
        /// </summary>
        /// <param name="proxyRenderer">
        /// ProxyRenderer object.
        /// </param>
        /// <returns>
        /// Status object.
        /// </returns>
        public Status Register(ProxyRenderer proxyRenderer)
        {
            // Stores the renderer name from the request, brings the local formats in line with the
            // request, and adds the local file port. It then registers with the resolved server. A
            // failed format update returns before the port is added or RegisterMe is called.
            Status resultStatus = new Status();
            ProxyCredentials credentials = null;
            string serverDns = GetServerDns(proxyRenderer);
            // RegisterMe is always given null credentials and isNew set to true from this path.
            bool isNew = true;
            rendererObj.rendererName = proxyRenderer.rendererName;

            /*
             * Update the formats in case formats are changed
             */
            RendererFormats rf = proxyRenderer.formats;
            RendererFormats driverformat = new RendererFormats();
            driverformat = driverformat.GetDetails();
            // Only when the requested formats differ from the current configuration are details
            // filled in, installed applications checked and the configuration rewritten.
            if (!rf.Equals(driverformat))
            {
                rf.PopulateConfigurationDetails();
                rf.checkInstalledApplications();
                resultStatus.errorCode = rf.Update();
                if (resultStatus.errorCode != 0)
                {
                    log.Error("ModifyRenderer: Failed to update formats in the configuration file.", new String[] { });
                    return resultStatus;
                }
                // Re initialize the converter list
                ConverterManager.Instance.reloadConverter();
                log.Info("ModifyRenderer: Formats have been updated in the configuration file.", new String[] { });
            }

            // Add the port required by the file printer
            log.Info("Register: Adding local file port.", new String[] { });
            PrinterUtil.AddLocalPort(Global.defaultPrinterFileName);

            resultStatus.errorCode = rendererObj.RegisterMe(serverDns, proxyRenderer.authKey, proxyRenderer.defaultDriver, credentials, rendererObj.restServerPort, rendererObj.rendererName, isNew);

            if (resultStatus.errorCode == 0)
            {
                // The success message ends with the server's DNS name or IP address.
                resultStatus.errorDesc = resources.GetString("registersuccess") + serverDns;
            }
            return resultStatus;
        }

        /// <summary>
        /// UnRegister 
        /// It calls the UnRegisterMe function which unregisters the renderer from the given server.
        /// </summary>
        /// <param name="serverDns">
        /// Server DNS name or address.
        /// </param>
        /// <returns>
        /// Status object.
        /// </returns>
        public Status UnRegister(string serverDns)
        {
            // Unregisters from the resolved server without forcing. After each successful
            // unregistration it removes both the dummy TCP port used for driver installs and the
            // local file port added in Register.
            Status resultStatus = new Status();
            bool isForced = false;
            string sDns = GetServerDns(serverDns);

            resultStatus.errorCode = rendererObj.UnRegisterMe(sDns, isForced);
            if (resultStatus.errorCode == 0)
            {
                /* Remove the TCP/IP port that was added
                 * as a part of the driver installation
                 */
                log.Info("UnRegister : Removing dummy port.", new String[] { });
                PrinterUtil.removeTCPMONPort(Global.DUMMY_PORT);

                // Remove local port that was added for the file printer
                log.Info("UnRegister : Removing local file port.", new String[] { });
                PrinterUtil.RemoveLocalPort(Global.defaultPrinterFileName);

                resultStatus.errorDesc = resources.GetString("unregistersuccess") + sDns;
            }
            return resultStatus;
        }

        /// <summary>
        /// ChangeRendererStatus
        /// </summary>
        /// <param name="state">
        /// Server State, i.e. start or stop.
        /// </param>
        /// <param name="proxyRenderer">
        /// ProxyRenderer instance
        /// </param>
        /// <returns>
        /// Status object
        /// </returns>
        public Status ChangeRendererStatus(string state, ProxyRenderer proxyRenderer)
        {
            // state is matched exactly and case-sensitively. Any value other than "start" or
            // "stop" returns a fresh Status and changes nothing. The renderer's state for the
            // server is updated whatever the start or stop call returned.
            Status resultStatus = new Status();
            string serverDns = GetServerDns(proxyRenderer);
            
            if (state.Equals("start"))
            {
                resultStatus = RestServerUtil.StartIPrintRendServer();
                rendererObj.UpdateRendererStatus(serverDns, RendererState.ACTIVE);
            }
            else if (state.Equals("stop"))
            {
                resultStatus = RestServerUtil.StopIPrintRendServer();
                rendererObj.UpdateRendererStatus(serverDns, RendererState.INACTIVE);
            }

            return resultStatus;
        }

        public void RestartService()
        {
            ServiceUtil.RestartServiceViaRestClient(Global.RenderingServiceName);
        }

        /// <summary>
        /// ModifyRenderer
        /// It parses the proxyRenderer and calls the Update function which modifies the renderer.
        /// </summary>
        /// <param name="proxyRenderer">
        /// ProxyRenderer instance.
        /// </param>
        /// <returns>
        /// Status object.
        /// </returns>
        public Status ModifyRenderer(ProxyRenderer proxyRenderer)
        {
            Status resultStatus = new Status();
            string serverDns = GetServerDns(proxyRenderer);
            bool hasFormatUpdated = false;

            // Update always receives the renderer's own port and SSL flag, whatever values the
            // request carried.
            proxyRenderer.restServerPort = rendererObj.restServerPort;
            proxyRenderer.secureServer = rendererObj.secureServer;

            /*
             * Update the formats in case formats are changed
             */
            RendererFormats formatsFromDB = proxyRenderer.formats;
            // Unlike Register, details are filled in and applications checked before the
            // comparison, so Equals compares the enriched request with the current configuration.
            formatsFromDB.PopulateConfigurationDetails();
            formatsFromDB.checkInstalledApplications();
            RendererFormats driverformat = new RendererFormats();
            driverformat = driverformat.GetDetails();
            if (!formatsFromDB.Equals(driverformat))
            {
                resultStatus.errorCode = formatsFromDB.Update();
                if (resultStatus.errorCode != 0)
                {
                    log.Error("ModifyRenderer: Failed to update formats in the configuration file.", new String[] { });
                    return resultStatus;
                }
                // Re initialize the converter list
                ConverterManager.Instance.reloadConverter();
                log.Info("ModifyRenderer: Formats have been updated in the configuration file.", new String[] { });
                // Tells Renderer.Update that the formats changed.
                hasFormatUpdated = true;
            }            
            // On this path errorDesc is left unset, even on success.
            resultStatus.errorCode = rendererObj.Update(proxyRenderer, serverDns, hasFormatUpdated);
            return resultStatus;
        }

        /// <summary>
        /// RenamePrinter
        /// </summary>
        /// <param name="oldPrinterName">
        /// Old printer Name
        /// </param>
        /// <param name="oProxyPrinterList">
        /// Proxy Printer List
        /// </param>
        public void RenamePrinter(string oldPrinterName, ProxyPrinterList oProxyPrinterList)
        {
            // Only the first printer agent in the list is used, and its id is taken as the new
            // name. An empty list returns without doing anything.
            string serverDns = RestServerUtil.GetClientIP();
            List<PrinterAgent> printerList = oProxyPrinterList.printerAgentList;
            if (printerList.Count == 0)
                return;

            log.Info("IPrintRendServer:RenamePrinter :: Processing the printer Rename request for printer :" + oldPrinterName, new String[] { });
            log.Info("IPrintRendServer:RenamePrinter :new name is " + printerList.ElementAt(0).id, new String[] { });
            rendererObj.RenamePrinters(oldPrinterName, printerList.ElementAt(0), serverDns);
        }

        /// <summary>
        /// Discover
        /// </summary>
        /// <returns>
        /// whether the renderer serves over SSL
        /// </returns>
        public string Discover()
        {
            // Returns the text of the nullable SSL flag, such as True or False.
            return rendererObj.secureServer.ToString();
        }

        /// <summary>
        /// A null request falls back to the client IP address; otherwise the string overload
        /// decides.
        /// </summary>
        public string GetServerDns(ProxyRenderer proxyRenderer)
        {
            string serverAddress;
            if (proxyRenderer != null)
                serverAddress = GetServerDns(proxyRenderer.serverDns);
            else
                serverAddress = RestServerUtil.GetClientIP();

            return serverAddress;
        }

        /// <summary>
        /// A null or empty name falls back to the caller's IP address; any other value is returned
        /// unchanged.
        /// </summary>
        public string GetServerDns(string serverDns)
        {
            if (String.IsNullOrEmpty(serverDns))
                return RestServerUtil.GetClientIP();

            return serverDns;
        }
    }
}

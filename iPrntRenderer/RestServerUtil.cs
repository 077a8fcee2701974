/*
 * Gathers platform details, gates renderer start and stop behind an Administrators-role check, and
 * changes Windows networking by running netsh with built argument strings. ServerCertificate is a
 * singleton that finds the server certificate in the LocalMachine personal store by matching the
 * subject name kept on the Renderer singleton. Add imports a PKCS file, puts certificates with
 * private keys in the personal store and the rest in the trusted root store, then binds the port
 * to the certificate through netsh. Remove undoes the binding, deletes the certificate and its
 * issuing root, and resets the Renderer to its non-secure default port. Both classes share state
 * through Renderer.Instance fields: serverCertificateSubject, restServerPort and secureServer.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Security.Principal;
using System.Security.Cryptography.X509Certificates;
using System.Collections.Generic;
using System.Globalization;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Diagnostics;
using System.Resources;
using Microsoft.Win32;
using System.ServiceProcess;

namespace iPrntRenderer
{
    /* This class will be doing implementation of underlying functionality.
         */

    public class RestServerUtil
    {
        /// <summary>
        /// Messages from this class are logged under the Renderer type's logger, not under
        /// RestServerUtil.
        /// </summary>
        static IRendererLog log = RendererLogManager.GetLogger(typeof(Renderer));

        // Get the Renderer singleton object.
        static Renderer rendererObj = Renderer.Instance;

        // Get the ConfigProperties singleton object
        static ConfigProperties conf = ConfigProperties.Instance;

        // Resource manager to pick up the the strings specific to current culture settings
        static ResourceManager resources = new ResourceManager(typeof(iPrntRendResources.Properties.Resources));
        
        // Get the validation util instance.
        static ValidationUtil validationUtil = new ValidationUtil(); 

        /// <summary>
        /// Fills a Platform from Environment.OSVersion, the registry ProductName value and the OS
        /// bitness; returns null without reading anything when the ConfigProperties singleton is
        /// unavailable.
        /// </summary>
        public static Platform GetPlatform()
        {
            Platform platform = new Platform();
            if (conf == null)    
            {
                return null;
            }
            
            OperatingSystem osInfo = System.Environment.OSVersion;

            // Get the OS information
            platform.osServicePack =  osInfo.ServicePack;
            platform.osVersion = osInfo.Version.ToString();
            // osName is set only when both this HKLM key and its ProductName value exist;
            // otherwise it keeps the Platform default.
            String key = "SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion";
            RegistryKey localMachineKey = Registry.LocalMachine;
            using (RegistryKey productNameKey = localMachineKey.OpenSubKey(key))
            {
                if (productNameKey != null)
                {
                    object productName = productNameKey.GetValue("ProductName");
                    if (productName != null)
                    {
                        platform.osName = productName.ToString();
                    }
                }
            }
            // Is64BitOperatingSystem reports the OS, not the process, so a 32-bit process on
            // 64-bit Windows still reports x64.
            if (Environment.Is64BitOperatingSystem)
            {
                platform.osArch = "x64";
                log.Debug("System is 64 bit");
            }
            else
            {
                platform.osArch = "x86";
                log.Debug("System is 32 bit");
            }

            return platform;
        }

        /// <summary>
        /// Returns a fresh Status; callers treat errorCode 0 as success, so an untouched Status
        /// means the current Windows identity is in the Administrators role.
        /// </summary>
        public static Status CheckUserRight()
        {
            Status stat = new Status();

            // With UAC, a non-elevated token of an administrator does not pass IsInRole, so the
            // process must run elevated.
            WindowsPrincipal principal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
            if (!principal.IsInRole(WindowsBuiltInRole.Administrator))
            {
                stat.errorCode = Global.GlobalErrors.USER_ACCOUNT_ADMIN_RIGHTS_MISSING;
                stat.errorDesc = resources.GetString("noAdminRight");
                log.Debug("RestServerutil :  User don't have admin Right");
                return stat;
            }

            return stat;
        }


        //--------------------------------new Implementations----------------------------

        /* PrintService Implementations */

        public static Status StartIPrintRendServer()
        {
            // The admin check runs first and its Status is returned as is; on success with
            // serviceConfigured false nothing is started, yet a success Status is still returned.
            Status stat = CheckUserRight();

            //User doesn't has the administrative rights
            if (stat.errorCode != 0)
            {
                return stat;
            }
            
            if (rendererObj.serviceConfigured)
            {
                String conFile = Global.appConfigFile;
                // Configuration is reloaded from the application config file before StartRenderer,
                // so the renderer starts with the current file contents.
                conf.load(conFile);
                rendererObj.StartRenderer();
            }
            return stat;
        } 


        /// <summary>
        /// Same admin gate as start, but StopRenderer is called without checking serviceConfigured.
        /// </summary>
        public static Status StopIPrintRendServer()
        {
            Status stat = CheckUserRight();

            //User doesn't has the administrative rights
            if (stat.errorCode != 0)
            {
                return stat;
            }
            rendererObj.StopRenderer();
            return stat;
        }

        /*Utility functions Implementation*/

        public static String GetClientIP()
        {
            String ip = string.Empty;
            // OperationContext.Current is set only while a WCF operation is running, so this must
            // be called from inside a service operation.
            RemoteEndpointMessageProperty clientEndpoint = OperationContext.Current.IncomingMessageProperties[RemoteEndpointMessageProperty.Name] as RemoteEndpointMessageProperty;

            // Returns an empty string, never null, when no remote endpoint property exists or its
            // address is empty.
            if (clientEndpoint != null)
            {
                ip = clientEndpoint.Address;
                if (string.IsNullOrEmpty(ip))
                {
                    return string.Empty;
                }
            }
            return ip;
        }

        /// <summary>
        /// Runs netsh with the given arguments, no shell and no window; true only when netsh exits
        /// with code 0, and any exception, such as failing to start the process, is dumped and
        /// gives false.
        /// </summary>
        public static bool ConfigureNetwork(String arguments)
        {
            try
            {
                ProcessStartInfo pro = new ProcessStartInfo("netsh", arguments);
                pro.RedirectStandardOutput = true;
                pro.UseShellExecute = false;
                pro.CreateNoWindow = true;
                using (System.Diagnostics.Process netsh = System.Diagnostics.Process.Start(pro))
                {
                    // Standard output is drained before WaitForExit; waiting first could hang once
                    // netsh fills the redirected pipe buffer.
                    netsh.StandardOutput.ReadToEnd();
                    netsh.WaitForExit();
                    return netsh.ExitCode == 0;
                }
            }
            catch (Exception e)
            {
                MyException.DumpException(e);
                return false;
            }
        }

        // Accepts only a plain decimal port number so that nothing else reaches the netsh command line.
        internal static bool IsValidPort(String port)
        {
            // NumberStyles.None rejects signs, whitespace and separators, and ushort limits values
            // to 0–65535; "8443" passes while " 8443", "-1", "70000" and "80 x" fail.
            ushort portNumber;
            return ushort.TryParse(port, NumberStyles.None, CultureInfo.InvariantCulture, out portNumber);
        }

        /// <summary>
        /// Invalid ports return false before netsh runs. For port "631" the rule is named "iPrint
        /// Renderer firewall rule Port 631", so each port gets its own rule name.
        /// </summary>
        public static bool AddPortToWindowsFirewall(String port)
        {
            if (!IsValidPort(port))
            {
                log.Error("AddPortToWindowsFirewall: Failed in adding server port as an exception to the windows firewall.");
                return false;
            }

            bool retVal = ConfigureNetwork(String.Format(@"advfirewall firewall add rule name=""{0}"" dir=in action=allow protocol=TCP localport={1}", "iPrint Renderer firewall rule " + "Port " + port, port));

            if (retVal == true)
            {
                log.Info("AddPortToWindowsFirewall: The server port has been added as an exception to windows firewall.");
                return retVal;
            }

            log.Error("AddPortToWindowsFirewall: Failed in adding server port as an exception to the windows firewall.");
            return retVal;
        }

        public static bool RemovePortFromWindowsFirewall(String port)
        {
            if (!IsValidPort(port))
            {
                log.Error("AddPortToWindowsFirewall: Failed in removing server port exception from windows firewall.");
                return false;
            }

            // Deletion matches on rule name, direction, protocol and local port, so this name
            // format must stay identical to the one in AddPortToWindowsFirewall or the rule is not
            // found.
            bool retVal = ConfigureNetwork(String.Format(@"advfirewall firewall delete rule name=""{0}"" dir=in protocol=TCP localport={1}", "iPrint Renderer firewall rule " + "Port " + port, port));

            if (retVal == true)
            {
                log.Info("AddPortToWindowsFirewall: The server port exception has been removed from windows firewall.");
                return retVal;
            }

            log.Error("AddPortToWindowsFirewall: Failed in removing server port exception from windows firewall.");
            return retVal;
        }
    }

    
     /*CLASS TO DEAL WITH SERVER SECURITY*/

    public sealed class ServerCertificate
    {

        /// <summary>
        /// Runs once, when the static _instance initializer first executes. Instance field
        /// initializers such as log and resources run before this body regardless of their
        /// position, so LoadCertificate can use them. The registered servers list is loaded before
        /// LoadCertificate reads serverCertificateSubject.
        /// </summary>
        private ServerCertificate()
        {
            Renderer rendererObj = Renderer.Instance;
            rendererObj.getRegisteredServersList();

            LoadCertificate();
        }

        IRendererLog log = RendererLogManager.GetLogger(typeof(ServerCertificate));

        private static readonly ServerCertificate _instance = new ServerCertificate();

        /// <summary>
        /// Stays null until LoadCertificate finds a matching certificate.
        /// </summary>
        public X509Certificate2 serverCertificate { get; set; }

        // Resource manager to pick up the the strings specific to current culture settings
        ResourceManager resources = new ResourceManager(typeof(iPrntRendResources.Properties.Resources));

        /// <summary>
        /// Picks the certificate from the LocalMachine personal store whose subject contains
        /// serverCertificateSubject as a substring. The loop does not stop on a match, so the last
        /// match in enumeration order wins. A subject of "host" matches both "CN=host" and
        /// "CN=host2". With a null subject, serverCertificate keeps its previous value, and errors
        /// are logged rather than thrown.
        /// </summary>
        private void LoadCertificate()
        {
            try
            {
                Renderer rendererObj = Renderer.Instance;
                String subjectname = rendererObj.serverCertificateSubject;
                if (subjectname != null)
                {
                    X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
                    store.Open(OpenFlags.ReadOnly);
                    foreach (X509Certificate2 cert in store.Certificates)
                    {
                        //Compare the Subject Name and get the Certificate
                        String CertName = cert.SubjectName.Name;
                        if (!String.IsNullOrEmpty(CertName) && CertName.IndexOf(subjectname) != -1)
                        {
                            serverCertificate = cert;
                            log.Info("ServerCertificate: Server Certificate obtained from the windows certificate store.");
                        }
                    }
                }
            }

            catch (Exception e)
            {
                log.Error("ServerCertificate: Error while trying to get Certificate from the windows certificate store.");
                MyException.DumpException(e);
            }
        }

        public static ServerCertificate Instance
        {
            get
            {
                return ServerCertificate._instance;
            }
        }

        //Delete the certificate from store
        public void Delete(X509Certificate2 cert)
        {
            // Removes the given certificate from the LocalMachine personal store; failures are
            // logged and dumped, not rethrown, so callers cannot tell success from failure.
            try
            {
                X509Store store = new X509Store(System.Security.Cryptography.X509Certificates.StoreName.My, StoreLocation.LocalMachine);
                store.Open(OpenFlags.ReadWrite);
                store.Remove(cert);
                store.Close();
                log.Info("Delete: Successfully removed certificate from the windows certificate store.");
            }
            catch (Exception e)
            {
                log.Error("Delete: Error while removing the certificate from the windows certificate store.");
                MyException.DumpException(e);
            }
        }

        /// <summary>
        /// Imports the PKCS file, stores its certificates, binds the port and records the
        /// certificate's CN on the Renderer. The returned value is the netsh binding result, so
        /// false can mean the certificates were stored but the port was not bound.
        /// </summary>
        public bool Add(String certificatePath, String password, String port)
        {
            X509Certificate2Collection pkcsCollection;
            String certThumbPrint = String.Empty;
            String certSubject = String.Empty;
            bool hasPrivateKey = false;
            X509Certificate2 certificateObj = new X509Certificate2();          
            bool err = false;
            Renderer rendererObj = Renderer.Instance;

            // Validate the inputs.
            if (String.IsNullOrEmpty(password))
            {
                // An empty or null password is replaced by the built-in default, and the console
                // says so.
                password = Global.DEFAULT_SSL_CERTIFICATE_PASSWORD;

                // Write message in console.
                Console.WriteLine("\n" + resources.GetString("default_certificate_password_msg") + "\n");
            }

            try
            {
                pkcsCollection = new X509Certificate2Collection();
                // PersistKeySet with MachineKeySet keeps imported private keys in the machine key
                // store after the collection is released, so they remain usable by the certificate
                // stores and HTTP binding.
                pkcsCollection.Import(certificatePath, password, X509KeyStorageFlags.PersistKeySet | X509KeyStorageFlags.MachineKeySet);
                
                Console.WriteLine(resources.GetString("pkcs_file_load_sucess_msg") + "\n");
                log.Info("Add:The PKCS file has been loaded sucessfully.");
            }
            catch (System.Security.Cryptography.CryptographicException e)
            {
                Console.WriteLine("\n" + e.Message);
                Console.WriteLine(resources.GetString("error_loading_pkcsfile_msg"));

                MyException.DumpException(e);
                return false;
            }
            catch (Exception e)
            {
                Console.WriteLine("\n" + resources.GetString("error_loading_pkcsfile_msg"));

                MyException.DumpException(e);
                return false;
            }
            try
            {
                // We require a PKCS file containing two certificates, a server certificate
                // and the certificate Authority certificate which created the first certificate.
                if (pkcsCollection.Count < 2)
                {
                    Console.WriteLine(resources.GetString("pkcs_file_one_cert_msg") + "\n");
                    log.Error("Add: The PKCS file contains less that two certificates, ensure that the PKCS file contains two or more certificates.");
                    return false;
                }

                Console.WriteLine(resources.GetString("Add_cert_to_store_msg") + "\n");

                // Create the objects for Personal and trusted_Root CERT.
                X509Store personalStore = new X509Store(System.Security.Cryptography.X509Certificates.StoreName.My, StoreLocation.LocalMachine);
                // MaxAllowed opens the store with the highest access the current identity has;
                // adding certificates to LocalMachine stores needs administrator rights.
                personalStore.Open(OpenFlags.MaxAllowed);

                // For some reason Root is the trusted store.
                X509Store trustedStore = new X509Store(System.Security.Cryptography.X509Certificates.StoreName.Root, StoreLocation.LocalMachine);
                trustedStore.Open(OpenFlags.MaxAllowed);

                // Iterate over the collection. The server certificate should have a private key which
                // can used to decrypt server requests.
                //
                // The certificates not containing private keys are intended for trust. We should not 
                // assume that because a certificate does not have a private key it is part of the 
                // chain of trust.
                foreach (X509Certificate2 certOne in pkcsCollection)
                {
                    // Every certificate with a private key goes to the personal store; if several
                    // have one, the thumbprint and subject of the last one are used for the
                    // binding and saved CN.
                    if (certOne.PrivateKey != null)
                    {
                        // Add the certificate to the personal store.
                        personalStore.Add(certOne);
                        certThumbPrint = certOne.Thumbprint;
                        certSubject = certOne.SubjectName.Name;

                        // Set the flag to indicate we have found a certificate with a private key.
                        hasPrivateKey = true;
                        Console.WriteLine(resources.GetString("add_to_personal_msg"), certOne.SubjectName.Name);
                    }
                    else
                    {
                        trustedStore.Add(certOne);
                        Console.WriteLine(resources.GetString("add_to_trusted_store_msg"), certOne.SubjectName.Name);
                    }
                }

                // Closing the stores.
                personalStore.Close();
                trustedStore.Close();

                // Return false if we didn't find a certificate with a private key.
                if (!hasPrivateKey)
                {
                    Console.WriteLine(resources.GetString("no_private_key_msg") + "\n");
                    log.Error("Add: The PKCS file does not have any certificate containing private key.");
                    return false;
                }
                Console.WriteLine(resources.GetString("cert_added_to_store") + "\n");
                log.Info("Add: The certificates are added successfully to the Windows certificate store.");

                // The appid is the GUID of the runtime type of the Assembly object returned here;
                // the triple braces in the format string produce literal braces around it.
                string uniqueId = Assembly.GetExecutingAssembly().GetType().GUID.ToString();
                // Configure the server port with the certificate
                if (RestServerUtil.IsValidPort(port))
                {
                    err = RestServerUtil.ConfigureNetwork(String.Format(@"http add sslcert ipport=0.0.0.0:{0} certhash={1} appid={{{2}}} clientcertnegotiation=enable", port, certThumbPrint, uniqueId));
                }
                
                if (!err)
                {
                    Console.WriteLine(resources.GetString("port_config_fail_msg"));
                    log.Error("Add:Failed to configure server port with the certificate.");
                }
                else
                {
                    // Success message.
                    Console.WriteLine(resources.GetString("port_config_success_msg"), port);
                    log.Info("Add: The server port configured successfully with the server certificate.");
                }
            }
            catch (Exception e)
            {
                log.Error("Add: Error while adding certificate or configuring to the port.");
                MyException.DumpException(e);
                return false;
            }

            // Updating the metadata config file with certificate Details.
            // Assigning to rendererObj, this will be stored in the persistent data
            try
            {
                // Extracts the CN value: for "CN=host.example, O=Org", nameStart is 3 and nameEnd
                // is 15, giving "host.example"; without a later comma the value runs to the end of
                // the string.
                int nameStart = certSubject.IndexOf("CN=") + 3; // Start of Subject Name
                int nameEnd = certSubject.IndexOf(",", nameStart); // End of Subject Name. -1 if no more Object.

                if (nameEnd == -1)
                {
                    nameEnd = certSubject.Length;
                }
                certSubject = certSubject.Substring(nameStart, nameEnd - nameStart);
                
                // Assigned to the rendererObj.
                rendererObj.serverCertificateSubject = certSubject;
                
                //Reload the certificate
                this.LoadCertificate();
            
                // Reached even when the binding failed, so the subject is saved either way and
                // only the binding result decides the return value.
                return err;
            }
            catch (Exception e)
            {
                log.Error("Add: Error while saving the details of the certificate in the configuration files.");
                Console.WriteLine(resources.GetString("cert_details_to_config_fail_msg"));

                MyException.DumpException(e);
                return false;
            }
        }

        // Remove the certificate from server
        public bool Remove()
        {
            // Order matters: the SSL binding on restServerPort is deleted first, and if netsh
            // fails the method returns false with certificates and settings untouched.
            try
            {
                //Assigning to rendererObj, this will be stored in the persistent data
                Renderer rendererObj = Renderer.Instance;

                // Removel of the server port.
                bool err = RestServerUtil.ConfigureNetwork(String.Format(@"http delete sslcert ipport=0.0.0.0:{0}", rendererObj.restServerPort));
                if (!err)
                {                
                    log.Error("Remove: Error while removing the server port.");
                    return false;
                }
                log.Info("Remove: The server port has been removed sucessfully.");

                //Delete the certificate from the store
                X509Certificate2 cert = ServerCertificate.Instance.serverCertificate;
                // With no loaded certificate, the store and Renderer settings are left alone and
                // the method still returns true.
                if (cert != null)
                {
                    String issuername = cert.IssuerName.Name;
                    X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
                    store.Open(OpenFlags.MaxAllowed);
                    store.Remove(cert);
                    store.Close();

                    //trusted store: the root whose subject is the server certificate's issuer
                    store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
                    store.Open(OpenFlags.MaxAllowed);
                    cert = null;
                    // The root to remove is the one whose subject exactly equals the server
                    // certificate's issuer name; the last exact match wins, and none found means
                    // nothing is removed from the trusted store.
                    foreach (X509Certificate2 t_cert in store.Certificates)
                    {
                        String CertName = t_cert.SubjectName.Name;
                        if (!String.IsNullOrEmpty(CertName) && CertName == issuername)
                        {
                            cert = t_cert;
                        }
                    }
                    if (cert != null)
                    {
                        store.Remove(cert);
                    }
                    store.Close();
                    
                    cert = null;
                    // The Renderer returns to non-secure mode on the default non-secure port, and
                    // the persistent list is rebuilt afterwards so it reflects these changed
                    // fields.
                    rendererObj.serverCertificateSubject = null;
                    rendererObj.secureServer = false;

                    rendererObj.restServerPort = Global.defaultRestServerPortNonSecure; 
                    
                    rendererObj.rebuildPersistentList();
                }
                log.Info("Remove: Certificate deleted successfully from the windows certificate store");
            }
            catch (Exception e)
            {
                log.Error("Remove: Error while deleting the certificate from the windows certificate store.");
                MyException.DumpException(e);
                return false;
            }
            return true;
        }
    }
}

/*
 * Implements the command-line front end of the renderer. ProcessArguments reads the first argument
 * and runs one action: list servers, unregister or re-register the renderer, test a document
 * conversion, report, start or stop the rendering service, configure its account and transport
 * security, or run uninstall cleanup. Usage errors return -1, failed checks and some failures
 * return 1, and other outcomes return 0. Every action shares the Renderer singleton and a
 * ResourceManager that supplies each localized console message, and checkErrorCode turns numeric
 * failure codes into those messages. Start and stop actions pair the rendering service with a
 * monitoring service started or stopped alongside it.
 */
namespace iPrntRendCmd
{
    using System;
    using System.IO;
    using System.Net;
    using System.Security.Cryptography;
    using System.Security.Principal;
    using Microsoft.Win32;
    using iPrntRenderer;
    using iPrntRendResources.Properties;
    using System.Resources;
    using System.Text;

    class iPrntRendConsoleApp
    {
        static IRendererLog log = RendererLogManager.GetLogger(typeof(iPrntRendConsoleApp));
        
        /// <summary>
        /// Supplies every localized console string; set once in the constructor before any other
        /// member runs.
        /// </summary>
        ResourceManager resources;

        /// <summary>
        /// Renderer singleton; this field initializer runs before the constructor body, so the list
        /// queries below and every later command use the same instance.
        /// </summary>
        Renderer rendererObj = Renderer.Instance;

        public iPrntRendConsoleApp()
        {
            resources = new ResourceManager(typeof(Resources));

            // Looking up one string forces the resource set to load, so a missing or broken
            // resource assembly is reported on the console here instead of at the first real
            // message; the returned text is discarded.
            try
            {
                resources.GetString("help");
            }
            catch (Exception e)
            {
                Console.WriteLine("resource.ApplyResources, Reason:{0}", e.Message);
                Console.WriteLine("resource.ApplyResources, Base:{0}", e.GetBaseException());
            }

            log.Debug("iPrntRendConsoleApp : Getting registered server list and installed drivers", new object[] { });
            // The non-short-circuit & runs both list queries even when the servers query returns
            // false; changing it to && would skip the driver query in that case. A failure is only
            // logged and construction continues.
            if(rendererObj.getRegisteredServersList() &
               rendererObj.getInstalledDriversList())
            {
                log.Debug("iPrntRendConsoleApp : StartRenderer : got the registered servers and installed drivers list", new object[] { });
            }
            else
            {
                log.Error("iPrntRendConsoleApp : StartRenderer : problem in getting registered servers or installed drivers list", new object[] { });
            }
        }
         
        /// <summary>
        /// Prints a localized message and logs an error for a recognized failure code; a code
        /// matching no branch produces no output. Renderer codes from Global.GlobalErrors and
        /// WebExceptionStatus values cast to int are compared against the same integer, so callers
        /// may pass either kind.
        /// </summary>
        public void checkErrorCode(int ccode)
        {
                if (ccode == Global.GlobalErrors.RENDERER_PRINTER_INFO_RETRIEVE_FAILURE)
                {
                    Console.WriteLine(resources.GetString("retrievePrintersFailure"));
                    log.Error("iPrntRendConsoleApp: retrievePrintersFailure", new object[] { });
                }
  
                if (ccode == Global.GlobalErrors.SERVER_BADREQUEST)
                {
                    Console.WriteLine(resources.GetString("BadRequest"));
                    log.Error("iPrntRendConsoleApp: Bad Request", new object[] { });
                }

                else if (ccode == Global.GlobalErrors.INTERNAL_SERVER_ERROR)
                {
                    Console.WriteLine(resources.GetString("InternalServerError"));
                    log.Error("iPrntRendConsoleApp: Internal Server Error", new object[] { });
                }

                else if (ccode == Global.GlobalErrors.SERVER_NOTFOUND)
                {
                    Console.WriteLine(resources.GetString("NotFound"));
                    log.Error("iPrntRendConsoleApp: Server Not Found", new object[] { });
                }
                else if (ccode == Global.GlobalErrors.SERVICEUNAVAILABLE)
                {
                    Console.WriteLine(resources.GetString("ServiceUnavailable"));
                    log.Error("iPrntRendConsoleApp: Service Unavailable", new object[] { });
                }

                else if (ccode == Global.GlobalErrors.RENDERER_ALREADY_REGISTERED)
                {
                    Console.WriteLine(resources.GetString("alredyregistered"));
                    log.Error("iPrntRendConsoleApp: Renderer Already Registered", new object[] { });
                }
                else if (ccode == Global.GlobalErrors.RENDERER_REGISTERATION_FAILED_PERS_UPDATE)
                {
                    Console.WriteLine(resources.GetString("failedUpdatePers"));
                    log.Error("iPrntRendConsoleApp: Renderer registeration failed updated", new object[] { });
                }
                else if (ccode == Global.GlobalErrors.RENDERER_UNREGISTERATION_FAILED_INVALID_ADDRESS)
                {
                    Console.WriteLine(resources.GetString("notregistered"));
                    log.Error("iPrntRendConsoleApp: Renderer unregisteration failed invalid address", new object[] { });
                }
                else if (ccode == Global.GlobalErrors.RENDERER_UNREGISTERATION_FAILED_PERS_UPDATE)
                {
                    Console.WriteLine(resources.GetString("failedUpdatePers"));
                }
                else if (ccode == Global.GlobalErrors.RENDERER_INVALID_AUTH_KEY)
                {
                    Console.WriteLine(resources.GetString("invalidAuthKey"));
                    log.Error("iPrntRendConsoleApp: Renderer invalid authorisation key", new object[] { });
                }
                else if (ccode == Global.GlobalErrors.SERVICE_REGISTRATION_ACCESS_DENIED)
                {
                    Console.WriteLine(resources.GetString("accessdenied"));
                    log.Error("iPrntRendConsoleApp: Service registration access denied", new object[] { });
                }
                else if (ccode == Global.GlobalErrors.SERVICE_REGISTRATION_AUTHENTICATION_FAILED)
                {
                    Console.WriteLine(resources.GetString("authenticationfailed"));
                    log.Error("iPrntRendConsoleApp: Service registration authentication Failed", new object[] { });
                }
                else if (ccode == Global.GlobalErrors.SERVICE_REGISTRATION_USERNAME_NULL)
                {
                    Console.WriteLine(resources.GetString("usernamenull"));
                    log.Error("iPrntRendConsoleApp: service registration null username", new object[] { });
                }
                else if (ccode == Global.GlobalErrors.SERVICE_REGISTRATION_PASSWORD_NULL)
                {
                    Console.WriteLine(resources.GetString("passwordnull"));
                    log.Error("iPrntRendConsoleApp: Service Registration null password", new object[] { });
                }
                else if (ccode == Global.GlobalErrors.PRINTER_INSTALL_FAILED)
                {
                    Console.WriteLine(resources.GetString("printerInstallFailed"));
                    log.Error("iPrntRendConsoleApp: Printer installation Failed", new object[] { });
                }

                else if (ccode == Global.GlobalErrors.SERVICE_REGISTRATION_GENERIC_ERROR)
                {
                    Console.WriteLine(resources.GetString("servicereggenerror"));
                    log.Error("iPrntRendConsoleApp: service registration failed", new object[] { });
                }
                else if (ccode == Global.GlobalErrors.SERVICE_NOT_FOUND)
                {
                    Console.WriteLine(resources.GetString("servicenotfound"));
                    log.Error("iPrntRendConsoleApp: Service not found", new object[] { });
                }
                else if (ccode == (int)WebExceptionStatus.ConnectFailure || ccode == (int)WebExceptionStatus.ConnectionClosed || ccode == (int)WebExceptionStatus.ReceiveFailure || ccode == (int)WebExceptionStatus.RequestCanceled || ccode == (int)WebExceptionStatus.SendFailure || ccode == (int)WebExceptionStatus.ProtocolError || ccode == (int)WebExceptionStatus.PipelineFailure || ccode == (int)WebExceptionStatus.Timeout)
                {
                    // Failures during an exchange (connect, closed connection, send, receive,
                    // cancel, pipeline, timeout or protocol error) share the single
                    // connection-failure message.
                    Console.WriteLine(resources.GetString("connectFailure"));
                    log.Error("iPrntRendConsoleApp: WebException connection failure", new object[] { });
                }
                else if (ccode == (int)WebExceptionStatus.KeepAliveFailure || ccode == (int)WebExceptionStatus.ServerProtocolViolation || ccode == (int)WebExceptionStatus.Pending || ccode == (int)WebExceptionStatus.ProxyNameResolutionFailure || ccode == (int)WebExceptionStatus.UnknownError || ccode == (int)WebExceptionStatus.MessageLengthLimitExceeded || ccode == (int)WebExceptionStatus.CacheEntryNotFound || ccode == (int)WebExceptionStatus.RequestProhibitedByCachePolicy || ccode == (int)WebExceptionStatus.RequestProhibitedByProxy)
                {
                    // The remaining request-level statuses, such as keep-alive, proxy,
                    // cache-policy, message-length, pending or unknown errors, share the
                    // connection-establishment message.
                    Console.WriteLine(resources.GetString("connectionEstablishError"));
                    log.Error("iPrntRendConsoleApp: Connection establish Error", new object[] { });
                }


                else if (ccode == (int)WebExceptionStatus.NameResolutionFailure)
                {
                    Console.WriteLine(resources.GetString("nameResolutionFailure"));
                    log.Error("iPrntRendConsoleApp: Name resolution Failure", new object[] { });
                }
                else if (ccode == (int)WebExceptionStatus.SecureChannelFailure)
                {
                    Console.WriteLine(resources.GetString("secureChannelFailure"));
                    log.Error("iPrntRendConsoleApp: secure Channel Failure", new object[] { });
                }
               

   
                 if (ccode == (int)WebExceptionStatus.TrustFailure)
                {
                    // A certificate trust failure gets its own message, separate from the
                    // secure-channel message above.
                    Console.WriteLine(resources.GetString("trustFailure"));
                }
            // Encryption and decryption errors share one message; this check is a separate if,
            // evaluated whatever the branches above matched.
            if (ccode == Global.GlobalErrors.CRYPTO_ENCRYPTION_ERROR || ccode == Global.GlobalErrors.CRYPTO_DECRYPTION_ERROR)
            {
                Console.WriteLine(resources.GetString("cryptoerror"));
                log.Error("iPrntRendConsoleApp: Encryption error", new object[] { });
            }
       }

        /// <summary>
        /// Prints the usage line with the executable name and options placeholder, then one
        /// localized help line per option in this order; within ProcessArguments only a malformed
        /// -t command calls it directly.
        /// </summary>
        public void ConsoleAppUsage()
        {
            Console.WriteLine("\n" + resources.GetString("usage") + " "

                              + "iprntRendCmd" + " " + resources.GetString("options"));
            Console.WriteLine(resources.GetString("help"));
            Console.WriteLine(resources.GetString("version"));
            Console.WriteLine(resources.GetString("configureservice"));
            Console.WriteLine(resources.GetString("unregisterrenderer"));
            Console.WriteLine(resources.GetString("reconfigurerenderer"));
            Console.WriteLine(resources.GetString("rendererstatus"));
            Console.WriteLine(resources.GetString("launchrenderer"));
            Console.WriteLine(resources.GetString("stoprenderer"));
            Console.WriteLine(resources.GetString("testconverttops"));
            Console.WriteLine(resources.GetString("listmobileservers"));
            Console.WriteLine(resources.GetString("cleanuprenderer"));
        }

        /// <summary>
        /// Asks ValidationUtil whether the document-conversion applications are usable and maps the
        /// code to a message. The application-missing, unsupported-version and account-access codes
        /// return false; every other value, including codes not named here, prints the OK message
        /// and returns true.
        /// </summary>
        public bool checkConverter()
        {
            log.Debug("checkConverter: Checking Converters", new object[] { });
            Console.WriteLine(resources.GetString("checkingConverters"));

            int ret = ValidationUtil.checkConverterValidity();
            if (ret == Global.GlobalErrors.APP_OFFICE_NOT_INSTALLED || ret == Global.GlobalErrors.APP_OFFICE_EXCEL_NOT_INSTALLED || ret == Global.GlobalErrors.APP_OFFICE_PPT_NOT_INSTALLED || ret == Global.GlobalErrors.APP_OFFICE_WORD_NOT_INSTALLED || ret == Global.GlobalErrors.APP_OFFICE_UNSUPPORTED_VERSION)
            {
                // All five application-suite codes, whether an application is missing or the
                // version is unsupported, collapse into one invalid-applications message.
                Console.WriteLine(resources.GetString("AppsInvalid"));
                log.Debug("office applications not installed or invalid version", new object[] { });
                return false;
            }
            else if (ret == Global.GlobalErrors.APP_ACROBAT_NOT_INSTALLED)
            {
                Console.WriteLine(resources.GetString("AdobeInvalid"));
                log.Debug("checkConverter: Acrobat not installed", new object[] { });
                return false;
            }
            else if (ret == Global.GlobalErrors.APP_PDFTOOL_NOT_INSTALLED)
            {
                Console.WriteLine(resources.GetString("PDFToolInvalidConfiguration"));
                log.Debug("checkConverter: PDF tools Invalid Configuration", new object[] { });
                return false;
            }

            else if (ret == Global.GlobalErrors.USER_ACCOUNT_ACCESS_FAILED)
            {
                Console.WriteLine(resources.GetString("userlogonrightcheckFailure"));
                log.Debug("checkConverter: User don't have permission", new object[] { });
                return false;
            }

            else
            {
                Console.WriteLine(resources.GetString("okMsg"));
                return true;
            }
        }

        /// <summary>
        /// Returns whether the current Windows identity is in the built-in Administrators role.
        /// Under User Account Control an unelevated token does not carry that role, so this is
        /// false unless the console runs elevated. Both outcomes print a blank line first; only the
        /// failure prints a message.
        /// </summary>
        public bool checkUserRight()
        {
        
            log.Debug("checkUserRight: Checking User Admin Right", new object[] { });
            bool isAdmin;
            WindowsIdentity idNet = WindowsIdentity.GetCurrent();
            WindowsPrincipal principalNet = new WindowsPrincipal(idNet);
            isAdmin = principalNet.IsInRole(WindowsBuiltInRole.Administrator);

            if (isAdmin == true)
            {
                Console.WriteLine("\n");
                log.Debug("checkUserRight: User has Admin Right", new object[] { });
                return true;
            }
            else
            {
                Console.WriteLine("\n");
                Console.WriteLine(resources.GetString("noAdminRight"));
                log.Debug("checkUserRight: User Don't have Admin Right", new object[] { });
                return false;
            }
        }

        /// <summary>
        /// Prints the spooler-check header, then the not-running message with false or the OK
        /// message with true, based solely on ValidationUtil.checkSpoolerValidity.
        /// </summary>
        public bool checkPrintSpooler()
        {
            Console.WriteLine(resources.GetString("spoolercheck"));
            log.Debug("checkPrintSpooler: Checking Print Spooler Status", new object[] { });
            if (ValidationUtil.checkSpoolerValidity() == false)
            {
                Console.WriteLine(resources.GetString("spoolernotrunning"));
                log.Debug("checkPrintSpooler: Print Spooler not running", new object[] { });
                return false;
            }

            else
            {
                Console.WriteLine(resources.GetString("okMsg"));
                log.Debug("checkPrintSpooler: Print spooler is running", new object[] { });

                return true;

            }


        }
        /// <summary>
        /// Calls StartService only when CheckServiceStatus reports the monitoring service as not
        /// running, so an already running service yields 0 without a start attempt. Otherwise the
        /// StartService code is returned, and a nonzero code is also logged.
        /// </summary>
        public int StartWatchDogService()
        {
            log.Debug("StartWatchDogService: checking iPrint Renderer Monitoring service status", new object[] { });
            int ret = 0;
            if (!ServiceUtil.CheckServiceStatus(Global.WatchDogServiceName))
            {
                ret = ServiceUtil.StartService(Global.WatchDogServiceName);
                log.Debug("StartWatchDogService: iPrint Renderer Monitoring service started if it was not running", new object[] { });
            }

            if (ret != 0)
            {
                log.Error("StartWatchDogService : Unable to start the iPrint Renderer Monitoring service.", new object[] { });
            }
            return ret;

        }
        /// <summary>
        /// Counterpart of StartWatchDogService: stops the monitoring service only when it is
        /// running, returning 0 if it was already stopped and StopService's code otherwise. The
        /// stop command uses that 0 to decide whether to stop the rendering service.
        /// </summary>
        public int StopWatchDogService()
        {
            log.Debug("StopWatchDogService : Stopping iPrint Renderer Monitoring service", new object[] { });
            int ret = 0;
            if (ServiceUtil.CheckServiceStatus(Global.WatchDogServiceName))
            {
                ret = ServiceUtil.StopService(Global.WatchDogServiceName);
            }

            if (ret != 0)
            {
                log.Error("StopWatchDogService : Unable to stop the iPrint Renderer Monitoring service.", new object[] { });
            }
            return ret;

        }

        /// <summary>
        /// Dispatches on args[0] alone and compares option strings exactly, so case matters. args
        /// must hold at least one element, or the first Equals call throws
        /// IndexOutOfRangeException. -1 means wrong usage (unknown option, wrong argument count or
        /// -h), 1 a failed check or hard failure, and 0 a finished command, even where the
        /// operation itself reported a failure.
        /// </summary>
        public int ProcessArguments(string[] args)
        {
            // Records whether unregistering fell back to local-only removal, which selects the
            // success or failure wording printed later.
            Boolean unregisterLocally = false;
            if (args[0].Equals("-v") || args[0].Equals("--version"))
            {
                // Version takes no further arguments, so "-v extra" is a usage error.
                if (args.Length == 1)
                {
                    Console.WriteLine(resources.GetString("rendererversion") + Global.RendererConsts.RENDERER_VERSION);
                    return 0;
                }
                else return -1;
            }
           
            else if (args[0].Equals("-h") || args[0].Equals("--help"))
            {
                return -1;
            }

            else if (args[0].Equals("-ls") || args[0].Equals("--listservers"))
            {
                if (args.Length != 1)
                {
                    return -1;
                }
                else
                {
                    Console.WriteLine(resources.GetString("listregisteredservers"));
                    // A nonzero code is reported either as no registered servers or as a listing
                    // failure, and the command still returns 0.
                    int ret = rendererObj.listRegisteredMobileServers();
                    if (ret != 0)
                    {
                        if (ret == Global.GlobalErrors.RENDERER_NO_MOBILE_SERVER_REGISTERED)
                        {
                            Console.WriteLine(resources.GetString("noneserversregistered"));
                        }
                        else
                        {
                            Console.WriteLine(resources.GetString("listServersFailed"));
                        }
                        log.Debug("ProcessArguments : No mobile server registered or listing Failed", new object[] { });
                    }
                    return 0;
                }
            }

            else if (args[0].Equals("-u") || args[0].Equals("--unregisterrenderer"))
            {
                // Needs exactly one further argument, passed unchanged to UnRegisterMe and its
                // local fallback.
                if (args.Length != 2)
                {
                    return -1;
                }
                else
                {
                    // The admin check runs before any renderer call, so a non-admin user gets 1
                    // with nothing changed.
                    if (!checkUserRight()) return 1;
                    try
                    {
                        // Only a NullReferenceException from the install initialization is caught
                        // and dumped. Unregistering then continues, and any other exception type
                        // propagates out of ProcessArguments.
                        IPPUtil.IPrintInstallInitialize("");
                    }
                    catch (NullReferenceException e)
                    {
                        MyException.DumpException(e);
                    }
                    unregisterLocally = false;
                    int retUnreg = rendererObj.UnRegisterMe(args[1], unregisterLocally);
                    
                    // Any failure except the invalid-address code prints the error and offers
                    // local-only removal. The invalid-address code skips this prompt and falls to
                    // the failure branch below, where checkErrorCode prints the not-registered
                    // message.
                    if (retUnreg != 0 && retUnreg != Global.GlobalErrors.RENDERER_UNREGISTERATION_FAILED_INVALID_ADDRESS)
                    {
                        Console.WriteLine(resources.GetString("unregisterfailed") + " {0} Error code: {1}", args[1], retUnreg);
                        checkErrorCode(retUnreg);
                        Console.WriteLine(resources.GetString("Confirmunregisterrendererlocally"));
                        // The answer is lowercased and compared with the localized long and short
                        // yes strings; a null from an ended input stream counts as no.
                        string strMsg = Console.ReadLine();
                        if (strMsg != null && (strMsg.ToLower().Equals(resources.GetString("yesOption")) ||
                            (strMsg.ToLower().Equals(resources.GetString("yesOptionInShort")))))
                        {
                            unregisterLocally = true;
                            // After a local attempt, retUnreg holds that attempt's code, so the
                            // success test below covers either path.
                            retUnreg = rendererObj.UnRegisterMeLocally(args[1]);
                        }
                        log.Debug("ProcessArguments : Renderer Unregisteration Failed", new object[] { });
                    }

                    // On success the system is cleaned and the rendering service restarted; the
                    // restart result only changes the message. This branch always falls through to
                    // return 0.
                    if (retUnreg == 0)
                    {
                        rendererObj.cleanupSystem();
                        if (unregisterLocally)
                        {
                             Console.WriteLine(resources.GetString("unregiterlocallysuccess") + " {0}", args[1]);
                        }
                        else
                        { 
                            Console.WriteLine(resources.GetString("unregistersuccess") + " {0}", args[1]);
                        }
                        log.Debug("ProcessArguments : Renderer Unregister success", new object[] { });
                      

                        Console.WriteLine(resources.GetString("serviceResetMsg"));
                        if (ServiceUtil.RestartService(Global.RenderingServiceName) == 0)
                        {
                            Console.WriteLine(resources.GetString("serviceResetSuccess"));
                        }
                        else Console.WriteLine(resources.GetString("serviceResetFailed"));
                    }
                    else
                    {
                        // If the local fallback was tried and failed, only a generic local-failure
                        // message appears; otherwise the first code is printed and explained by
                        // checkErrorCode.
                        if (unregisterLocally)
                        {
                            Console.WriteLine(resources.GetString("unregisterfailedLocally"));
                        }
                        else
                        {
                            Console.WriteLine(resources.GetString("unregisterfailed") + " {0} Error code: {1}", args[1], retUnreg);
                            checkErrorCode(retUnreg);
                        }

                    }

                    return 0;
                }
            }

            else if (args[0].Equals("-rt") || args[0].Equals("--reregisterrenderer"))
            {
                if (args.Length != 2)
                {
                    return -1;
                }
                else
                {
                    if (!checkUserRight()) return 1;
                    try
                    {
                        // The rendering service is stopped before re-registration.
                        // SERVICE_NOT_RUNNING counts as stopped so an idle service can be
                        // re-registered; any other stop code returns 1 before registration is
                        // retried.
                        int retRes = ServiceUtil.StopService(Global.RenderingServiceName);
                        if (retRes == 0 || retRes == Global.GlobalErrors.SERVICE_NOT_RUNNING)
                        {
                                Console.WriteLine(resources.GetString("servicestopped"));
                                log.Debug("ProcessArguments : iPrint Rendering Service stopped", new object[] { });

                            //check whether printer logs file exists, if so delete the file
                            if (System.IO.File.Exists(Global.printerlogsFileName))
                            {
                                System.IO.File.Delete(Global.printerlogsFileName);
                                log.Debug("ProcessArguments : Printer Logs File Deleted", new object[] { });
                            }

                            int retReres = 0;

                            // The service is started again only when retryRegistration returns 0.
                            // A failed start prints the reset-failed message but leaves the return
                            // value at 0.
                            retReres = rendererObj.retryRegistration(args[1]);

                            if (retReres == 0)
                            {
                                Console.WriteLine(resources.GetString("retryRegisterSuccess") + " {0}", args[1]);
                                retReres = ServiceUtil.StartService(Global.RenderingServiceName);
                                if (retReres == 0)
                                {
                                    Console.WriteLine(resources.GetString("servicestarted"));
                                    log.Debug("ProcessArguments : iPrint Rendering Service Started", new object[] { });
                                }
                                else
                                {
                                    Console.WriteLine(resources.GetString("serviceResetFailed"));
                                    log.Debug("ProcessArguments : iPrint Rendering Service Start Failed", new object[] { });
                                }
                            }
                            else
                            {
                                Console.WriteLine(resources.GetString("retryRegisterFailed") + " {0} Error code: {1}", args[1], retReres);
                                log.Debug("ProcessArguments : Retry Registration Failed {0} Error code: {1}", new object[] { args[1], retReres });
                                checkErrorCode(retReres);
                            }

                           
                        }
                        else
                        {
                            Console.WriteLine(resources.GetString("stopfailed") + retRes);
                            return 1;
                        }
                    }
                    catch (Exception e)
                    {
                        // Any exception from stopping, deleting the log file, registering or
                        // starting ends the command with 1 after the exception is dumped.
                        Console.WriteLine(resources.GetString("ecxeptionDuringReconfiguration"));
                        MyException.DumpException(e);
                        return 1;
                    }
                    return 0;
                }
            }
            else if (args[0].Equals("-t") || args[0].Equals("--testconverttops"))
            {
                if (args.Length != 3)
                {
                    // Needs a source and a destination path; unlike the other options, this one
                    // prints the usage text itself before returning -1.
                    ConsoleAppUsage();
                    return -1;
                }
                else
                {

                    // Conversion is attempted only when checkConverter reports the applications
                    // usable; checkConverter has already printed the reason for a refusal.
                    if (!checkConverter()) return 1;

                    // Both paths pass through FileUtil.getCompletePath before use; only the source
                    // is checked for existence, and the destination is left to the converter.
                    string strSrc = FileUtil.getCompletePath(args[1]);
                    string strDest = FileUtil.getCompletePath(args[2]);


                    if (!File.Exists(strSrc))
                    {
                        Console.WriteLine(resources.GetString("pathinvalid"));
                        log.Debug("ProcessArguments : Converters Applications File Does Not exist / Invalid Path", new object[] { });
                        return 1;
                    }

                    Converter converter = new Converter();

                    PrintOptions p = new PrintOptions();
                    // Converts strSrc to the "ps" target format with default PrintOptions and an
                    // empty third argument, writing to strDest.
                    int ccode = converter.convert(strSrc, p, "", "ps", strDest, null);

                    // converter.stop() is called on both the failure and the success path, so the
                    // converter is stopped whichever way the command ends.
                    if (ccode != 0)
                    {
                        Console.WriteLine(resources.GetString("conversionfailed") + (ccode).ToString());
                        log.Debug("ProcessArguments : Converstion Failed", new object[] { });

                        converter.stop();
                        return 1;
                    }
                    Console.WriteLine(resources.GetString("conversionsuccess"));
                    Console.WriteLine(resources.GetString("outputfile") + " {0}", strDest);
                    converter.stop();
                    return 0;
                }
            }
            else if (args[0].Equals("-s") || args[0].Equals("--rendererstatus"))
            {
                if (args.Length != 1)
                {
                    return -1;
                }
                else
                {
                    // Status needs no admin right. A service not set to run under a user account
                    // is reported as not configured, whether or not it is running.
                    if (!ServiceUtil.VerifyServiceRunsUserAccount(Global.RenderingServiceName))
                    {
                        Console.WriteLine(resources.GetString("servicenotconfigured"));
                    }
                    else if(ServiceUtil.CheckServiceStatus(Global.RenderingServiceName))
                        Console.WriteLine(resources.GetString("servicerunning"));
                    else Console.WriteLine(resources.GetString("servicenotrunning"));
                    return 0;
                }
            }
            else if (args[0].Equals("-l") || args[0].Equals("--launchrenderer"))
            {
                if (args.Length != 1)
                {
                    return  -1;
                }
                else 
                {
                    // Launching needs admin rights and a configured service account. If the
                    // rendering service already runs, only the monitoring service is started and 0
                    // returned.
                    if (!checkUserRight()) return 1;

                    if (!ServiceUtil.VerifyServiceRunsUserAccount(Global.RenderingServiceName))
                    {
                        Console.WriteLine(resources.GetString("servicenotconfigured"));
                        return 1;
                    }

                    else if (ServiceUtil.CheckServiceStatus(Global.RenderingServiceName))
                    {
                        StartWatchDogService();
                        Console.WriteLine(resources.GetString("alreadyrunning"));
                        return 0;
                    }

                    try
                    {
                        // SERVICE_ALREADY_RUNNING is treated like success: the monitoring service
                        // is started and the already-running message shown. Any other nonzero code
                        // is reported as a start timeout, and exceptions print their message; all
                        // of these return 0.
                        int retStart = ServiceUtil.StartService(Global.RenderingServiceName);
                        if (retStart == 0)
                        {

                            StartWatchDogService();
                            Console.WriteLine(resources.GetString("servicestarted"));
                        }
                        else if (retStart == Global.GlobalErrors.SERVICE_ALREADY_RUNNING)
                        {
                            StartWatchDogService();
                            Console.WriteLine(resources.GetString("alreadyrunning"));
                        }
                        else
                        {

                            Console.WriteLine(resources.GetString("startfailedTimeout"));
                        }
                    }
                    catch (Exception e)
                    {

                        Console.WriteLine(resources.GetString("startfailed") + e.Message);

                    }

                    return 0;
                }
            }

            else if (args[0].Equals("-q") || args[0].Equals("--stoprenderer"))
            {
                if (args.Length != 1)
                {
                    return -1;
                }
                else
                {
                    if (!checkUserRight()) return 1;

                    // When the rendering service is already stopped, the monitoring service is
                    // still stopped and 0 returned.
                    if (!ServiceUtil.CheckServiceStatus(Global.RenderingServiceName))
                    {
                        StopWatchDogService();
                        Console.WriteLine(resources.GetString("servicenotrunning"));
                        return 0;
                    }
                    try
                    {
                        // The monitoring service is stopped first, and the rendering service is
                        // stopped only when that returned 0. A SERVICE_NOT_RUNNING code from the
                        // monitor stop prints nothing; any other nonzero code prints the
                        // stop-timeout message.
                        int retStop = StopWatchDogService();
                        if (retStop == 0)
                        {

                            retStop = ServiceUtil.StopService(Global.RenderingServiceName);
                            if (retStop == 0)
                            {
                                Console.WriteLine(resources.GetString("servicestopped"));
                            }
                            else if (retStop == Global.GlobalErrors.SERVICE_NOT_RUNNING)
                            {
                                Console.WriteLine(resources.GetString("servicenotrunning"));
                            }
                            else
                            {
                                Console.WriteLine(resources.GetString("stopfailedTimeout"));
                            }

                        }
                        else if(retStop != Global.GlobalErrors.SERVICE_NOT_RUNNING)
                        {
                            Console.WriteLine(resources.GetString("stopfailedTimeout"));
                        }
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(resources.GetString("stopfailed") + e.Message);
                    }

                    return 0;
                }
            }

            else if (args[0].Equals("-c") || args[0].Equals("--configureservice"))
            {
                if (args.Length != 1)
                    return -1;
                else
                {
                    // Configuration needs admin rights and a running print spooler, checked in
                    // that order; either failure returns 1.
                    if (!checkUserRight()) return 1;
                    if (!checkPrintSpooler()) return 1;

                    // bReconfigure controls whether the security, registry and account steps run
                    // at all; bNewInstallation marks a service that did not yet run under a user
                    // account.
                    Boolean bReconfigure = false;
                    Boolean bNewInstallation = false;
                    int ccode = 0;

                    Console.WriteLine(resources.GetString("checkServiceconfig"));

                    // A service already running under a user account means it was configured
                    // before. The user must answer with the localized yes to reconfigure; any
                    // other answer skips every step below and returns 0.
                    if (ServiceUtil.VerifyServiceRunsUserAccount(Global.RenderingServiceName))
                    {
                        Console.WriteLine(resources.GetString("confirmReconfigMsg"));

                        string strReConf = Console.ReadLine() ?? string.Empty;
                        if (strReConf.ToLower().Equals(resources.GetString("yesOption")) || (strReConf.ToLower().Equals(resources.GetString("yesOptionInShort"))))
                        {
                            bReconfigure = true;
                        }
                        else
                        {
                            bReconfigure = false;
                        }
                    }

                    else
                    {
                        // Otherwise this is a new installation: reconfiguration is forced and the
                        // non-secure REST port is opened in the Windows Firewall at once.
                        Console.WriteLine(resources.GetString("Done"));
                        bReconfigure = true;
                        bNewInstallation = true;
                        RestServerUtil.AddPortToWindowsFirewall(Global.defaultRestServerPortNonSecure);
                    }

                    if (bReconfigure)
                    {
                        // Add local port for printer file after the service is configured 
                        // to avoid getting permission issues in SYSTEM context.
                        PrinterUtil.AddLocalPort(Global.defaultPrinterFileName);
                        // Configure security settings
                        Console.WriteLine("\n" + resources.GetString("msgNonSecureModeAlert") + "\n");

                        // Only the localized yes strings, long or short, select secure mode;
                        // secure stays false for any other answer or an ended input stream.
                        Console.Write(resources.GetString("msgOptionConfigureOnSsl"));
                        string strChoice = Console.ReadLine() ?? string.Empty;

                        bool secure = false;
                        if (strChoice.ToLower().Equals(resources.GetString("yesOption")) || (strChoice.ToLower().Equals(resources.GetString("yesOptionInShort"))))
                        {
                            secure = true;
                            // Add Certificate and Port in Windows Client
                            Console.WriteLine(resources.GetString("msgCertnPortInstall"));
                            bool isSecureConfigModifiable = true;
                            var server = ServerCertificate.Instance;

                            // An installed certificate is kept unless the user agrees to replace
                            // it. Agreeing removes it and closes the secure port in the firewall;
                            // declining skips the file search and Add below but keeps secure mode.
                            if (server.serverCertificate != null)
                            {
                                Console.WriteLine(resources.GetString("msgCertAlreadyInstalled"));
                                strChoice = string.Empty;
                                strChoice = Console.ReadLine() ?? string.Empty;
                                if (strChoice.ToLower().Equals(resources.GetString("yesOption")) || (strChoice.ToLower().Equals(resources.GetString("yesOptionInShort"))))
                                {
                                    isSecureConfigModifiable = true;
                                    server.Remove();
                                    RestServerUtil.RemovePortFromWindowsFirewall(Global.defaultRestServerPort);
                                    Console.WriteLine(resources.GetString("SecureConfigCleaned"));
                                }
                                else
                                {
                                    isSecureConfigModifiable = false;
                                }
                            }

                            if (isSecureConfigModifiable)
                            {
                                // Check for .pfx files in the directory
                                string[] pfxFileExt = Directory.GetFiles(Global.DIR_LOC + Global.certDir, "*.p*");

                                // Ensure only one .pfx file
                                if (pfxFileExt.Length == 0)
                                {
                                    // The "*.p*" pattern matches any extension starting with p, so
                                    // exactly one such file must sit in the certificate directory;
                                    // none or several fail configuration with 1.
                                    Console.WriteLine(resources.GetString("msgCertFileNotFound"));
                                    Console.WriteLine(resources.GetString("serviceconfigfailed"));
                                    return 1;
                                }
                                else if (pfxFileExt.Length > 1)
                                {
                                    Console.WriteLine(resources.GetString("msgCertFileMorethanOneFound"));
                                    Console.WriteLine(resources.GetString("serviceconfigfailed"));
                                    return 1;
                                }

                                // Check for a p12 or pfx type certificates 
                                int index = pfxFileExt[0].LastIndexOf(".") + 1;
                                // The extension is the text after the last dot and is compared
                                // case-sensitively. For "server.pfx", index is 7 and length 10, so
                                // Substring(7, 3) gives "pfx", which is accepted; "server.PFX" or
                                // "server.pem" returns 1.
                                int length = pfxFileExt[0].Length;
                                string extension = pfxFileExt[0].Substring(index, length - index);
                                if (!extension.Equals("pfx") && !extension.Equals("p12"))
                                {
                                    Console.WriteLine("\n" + resources.GetString("pkcs_file_type_msg"));
                                    Console.WriteLine(resources.GetString("serviceconfigfailed"));
                                    return 1;
                                }

                                string sPswd = string.Empty;
                                Console.Write(resources.GetString("promptcertpassword"));
                                // The password read by CredentialUtil.GetPassword is passed with
                                // the file path and the secure port to ServerCertificate.Add.
                                sPswd = CredentialUtil.GetPassword();

                                // After a successful Add the secure port is opened in the firewall
                                // and the certificate file is deleted from disk; an IOException on
                                // delete only prints a warning. A failed Add returns 1.
                                if (server.Add(pfxFileExt[0], sPswd, Global.defaultRestServerPort))
                                {
                                    Console.WriteLine(resources.GetString("msgAddPortToFirewallInitiate"));
                                    if (RestServerUtil.AddPortToWindowsFirewall(Global.defaultRestServerPort))
                                    {
                                        Console.WriteLine(resources.GetString("msgAddPortToFirewallSuccess"), Global.defaultRestServerPort);
                                    }

                                    // Clean up the certificate
                                    try
                                    {
                                        System.IO.File.Delete(pfxFileExt[0]);
                                        Console.WriteLine(resources.GetString("msgCertFileDelete"));
                                    }
                                    catch (IOException)
                                    {
                                        Console.WriteLine(resources.GetString("errCertFileDelete"));
                                        // Ignore the exception because it's not succeed, we need to warn user to delete the file manually.
                                    }
                                }
                                else
                                {
                                    Console.WriteLine(resources.GetString("errCertnPortInstall"));
                                    return 1;
                                }
                            }
                        }

                        // The renderer key is opened before anything below writes it. If the key
                        // is absent, the global older-version flag is set to 1; the
                        // new-installation branch below resets it to 0 after notifying.
                        RegistryKey RegistryInfo = Registry.LocalMachine;
                        using (RegistryKey rendererKey = RegistryInfo.OpenSubKey(Global.RendererConsts.RENDERER_REGISTRY_KEY, true))
                        {
                            if (rendererKey == null)
                            {
                                Global.VERSION_INSTALLED_OLDER_THAN_2_0 = 1;
                            }
                        }

                        // With no stored mode, tempStartup carries the chosen mode while the
                        // renderer's own mode and port are first set to non-secure for the
                        // notification; a nonzero result retries with the secure settings. Then
                        // the chosen mode and its port are stored. Example: choosing secure tries
                        // non-secure, then secure, and keeps secure with the secure port.
                        if (!rendererObj.secureServer.HasValue)
                        {
                            ProxyRenderer tempStartup = new ProxyRenderer(true);
                            tempStartup.rendererName = rendererObj.rendererName;
                            tempStartup.secureServer = secure;
                            tempStartup.restServerPort = secure ? Global.defaultRestServerPort : Global.defaultRestServerPortNonSecure;

                            rendererObj.secureServer = false;
                            rendererObj.restServerPort = Global.defaultRestServerPortNonSecure;
                            if (rendererObj.NotifyAppliance(tempStartup) != 0)
                            {
                                rendererObj.secureServer = true;
                                rendererObj.restServerPort = Global.defaultRestServerPort;
                                rendererObj.NotifyAppliance(tempStartup);
                            }
                            rendererObj.secureServer = secure;
                            rendererObj.restServerPort = secure ? Global.defaultRestServerPort : Global.defaultRestServerPortNonSecure;
                        }
                        else if (secure ^ rendererObj.secureServer.Value)
                        {
                            // Reached when the chosen mode differs from the stored one, as the XOR
                            // of the two booleans is true only then.
                            ProxyRenderer tempStartup = new ProxyRenderer(true);
                            tempStartup.rendererName = rendererObj.rendererName;
                            tempStartup.secureServer = secure;
                            tempStartup.restServerPort = secure ? Global.defaultRestServerPort : Global.defaultRestServerPortNonSecure;

                            // Moving to secure: the renderer switches to the secure mode and port
                            // before a single notification attempt.
                            if (secure && !rendererObj.secureServer.Value)
                            {
                                rendererObj.secureServer = secure;
                                rendererObj.restServerPort = secure ? Global.defaultRestServerPort : Global.defaultRestServerPortNonSecure;
                                rendererObj.NotifyAppliance(tempStartup);
                            }

                            // Moving to non-secure: the first notification uses the still-secure
                            // settings, a nonzero result is retried with the non-secure ones, and
                            // then the non-secure mode and port are stored.
                            if (!secure && rendererObj.secureServer.Value)
                            {
                                if (rendererObj.NotifyAppliance(tempStartup) != 0)
                                {
                                    rendererObj.secureServer = false;
                                    rendererObj.restServerPort = Global.defaultRestServerPortNonSecure;
                                    rendererObj.NotifyAppliance(tempStartup);
                                }
                                rendererObj.secureServer = secure;
                                rendererObj.restServerPort = secure ? Global.defaultRestServerPort : Global.defaultRestServerPortNonSecure;
                            }
                        }
                        else if (bNewInstallation)
                        {
                            // Same mode on a new installation: one notification with a default
                            // ProxyRenderer, then the older-version flag is cleared.
                            ProxyRenderer tempStartup = new ProxyRenderer(true);
                            rendererObj.NotifyAppliance(tempStartup);
                            Global.VERSION_INSTALLED_OLDER_THAN_2_0 = 0;
                        }

                        // Runs on every reconfiguration path, after the mode and port have been
                        // settled above.
                        rendererObj.rebuildPersistentList();

                        //update the reg entry with the version.
                        using (RegistryKey createdKey = RegistryInfo.CreateSubKey(Global.RendererConsts.RENDERER_REGISTRY_KEY))
                        {
                            // CreateSubKey creates the key or opens an existing one; it is then
                            // reopened writable and CurrentVersion is set to the renderer version
                            // as a string. RegistryInfo now refers to the reopened key, and that
                            // is what the Close below releases.
                            if (createdKey != null)
                            {
                                RegistryInfo = RegistryInfo.OpenSubKey(Global.RendererConsts.RENDERER_REGISTRY_KEY, true);
                                if (RegistryInfo != null)
                                {
                                    RegistryInfo.SetValue("CurrentVersion", Global.RendererConsts.RENDERER_VERSION,
                                                          RegistryValueKind.String);
                                }
                            }
                        }
                        RegistryInfo.Close();

                        if (!secure)
                        {
                            // Only the non-secure outcome prints a success line here; the secure
                            // path printed its messages during certificate setup.
                            Console.WriteLine(resources.GetString("NonsecurechannelSuccess") + "\n");
                        }

                        CredentialUtil credential = new CredentialUtil();

                        WindowsImpersonationContext theUserContext = null;

                        Console.WriteLine(resources.GetString("configuremsg"));
                        Console.WriteLine("\n");
                        
                        // Prompts for an account name and password; ccode receives the prompt
                        // result, and any nonzero value, including the interrupted codes, skips
                        // authentication and service setup.
                        CredentialUtil.WindowsAdminCredentials userCredentials = CredentialUtil.PromptCredentialsCmdLineLocal(resources.GetString("enterusername"), resources.GetString("enterpassword"), ref ccode);

                        if (ccode == 0)
                        {
                            CredentialUtil.SafeTokenHandle safeTokenHandle = null;

                            // The credentials are checked by a logon that yields a token, and the
                            // code then impersonates that account, so the log-on-as-a-service
                            // rights check runs while impersonating.
                            if (credential.AuthenticateCredentials(userCredentials, out safeTokenHandle))
                            {
                                try
                                {
                                    theUserContext = credential.ImpersonateUser(safeTokenHandle);

                                    if (theUserContext != null)
                                    {

                                        ccode = SystemUtil.checkLogOnAsAServiceRight(userCredentials);
                                        // The access-failed and rights-missing codes each print
                                        // their own message; ccode is then nonzero, so the service
                                        // is not configured and the final check below reports the
                                        // failure.
                                        if (ccode == Global.GlobalErrors.USER_ACCOUNT_ACCESS_FAILED)
                                        {
                                            Console.WriteLine(resources.GetString("userlogonrightcheckFailure"));
                                        }
                                        else
                                        {
                                            if (ccode == Global.GlobalErrors.USER_ACCOUNT_RIGHTS_MISSING)
                                            {
                                            Console.WriteLine(resources.GetString("userlogonrightsMsg"));
                                             }
                                        }


                                        if (ccode == 0)
                                        {
                                            Console.WriteLine(resources.GetString("configuringservicemsg"));
                                            // The service is set to run under the entered account
                                            // and then restarted, and the monitoring service is
                                            // started only after a successful restart. A failed
                                            // restart leaves ccode nonzero, so the command reports
                                            // failure and returns 1.
                                            ccode = ServiceUtil.ConfigureService(Global.RenderingServiceName, userCredentials);
                                            if (ccode == 0)
                                            {                                              
                                                Console.WriteLine(resources.GetString("serviceResetMsg"));
                                                ccode = ServiceUtil.RestartService(Global.RenderingServiceName);
                                                if (ccode == 0)
                                                {
                                                    StartWatchDogService();
                                                    Console.WriteLine(resources.GetString("serviceResetSuccess"));
                                                }
                                                else Console.WriteLine(resources.GetString("serviceResetFailed"));
                                            }



                                        }
                                    }
                                }
                                catch (FileLoadException e)
                                {
                                    // A FileLoadException maps to the access-denied code and any
                                    // other exception to the generic registration error; both end
                                    // in the failure report below.
                                    ccode = Global.GlobalErrors.SERVICE_REGISTRATION_ACCESS_DENIED;
                                    MyException.DumpException(e);
                                }
                                catch (Exception e)
                                {
                                    MyException.DumpException(e);
                                    ccode = Global.GlobalErrors.SERVICE_REGISTRATION_GENERIC_ERROR;
                                }

                                finally
                                {
                                    // Runs whether configuration succeeded or threw: the logon
                                    // token is closed if one was obtained, and the impersonation
                                    // context is handed to CloseImpersonationContext.
                                    if (safeTokenHandle != null)
                                    {
                                        safeTokenHandle.Close();
                                    }
                                    credential.CloseImpersonationContext(theUserContext);
                                }
                            }
                            else
                            {
                                // A failed logon check sets the authentication-failed code, which
                                // checkErrorCode explains below.
                                ccode = Global.GlobalErrors.SERVICE_REGISTRATION_AUTHENTICATION_FAILED;
                            }
                        }

                        // Interrupted username or password prompts return 0 without a failure
                        // message; every other nonzero code prints the failure and its explanation
                        // and returns 1.
                        if (ccode == 0)
                        {
                            Console.WriteLine(resources.GetString("configdone"));
                        }
                        else if (ccode != Global.GlobalErrors.SERVICE_REGISTRATION_USERNAME_INTERRUPTED && ccode != Global.GlobalErrors.SERVICE_REGISTRATION_PASSWORD_INTERRUPTED)
                        {
                            Console.WriteLine(resources.GetString("serviceconfigfailed"));
                            checkErrorCode(ccode);
                            return 1;
                        }

                    }
                    return 0;
                }
            }

            else if (args[0].Equals("-rc") || args[0].Equals("--renderercleanup"))
            {
               
                // Cleanup logs through IRendererLogExt.LogConsole. A missing admin right is also
                // shown in a MessageBox with only an OK button (type 0), and the command returns
                // 1.
                IRendererLogExt.LogConsole(log, LogLevel.LOG_INFO, "Renderer cleanup started...");
                if (!checkUserRight())
                {
                    IRendererLogExt.LogConsole(log, LogLevel.LOG_ERROR, "User does not have Admin Rights. Exiting cleanup.");
                    NativeMethods.MessageBox(IntPtr.Zero, "User does not have Admin Rights", Global.RendererConsts.RENDERER_TITLE, 0);
                    return 1;
                }
                else
                {
                    // The result of InstallUtil.UninstallCleanup only decides whether completion
                    // is logged; the command returns 0 either way.
                    if(InstallUtil.UninstallCleanup() == (int)RetCode.RETCODE_SUCCESS)
                    {
                       IRendererLogExt.LogConsole(log, LogLevel.LOG_INFO, "Renderer cleanup completed.");
                    }
                   return 0;
                }
                
            }
            else return -1;
        }
        
    }

}

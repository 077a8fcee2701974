/*
 * Reports whether the rendering host is usable by checking three things: the office version
 * number, the converter's status code and whether the print spooler is running. checkMSRHealth
 * combines the converter and spooler checks into one numeric result, where 0 means healthy. The
 * spooler helpers share the PrintSpoolerService singleton and bracket their work with TryAndLock
 * and Release. cleanUpSpooler stops the spooler, deletes leftover spool files and starts it again.
 * GetErrorDescription turns numeric error codes into localized text taken from the Resources
 * class.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Resources;
using System.ServiceProcess;
using iPrntRendResources.Properties;
using iPrntRenderer;

namespace iPrntRenderer
{
    public class ValidationUtil
    {
        /// <summary>
        /// Each instance has its own ResourceManager; GetString looks strings up for the current UI
        /// culture and returns null when a key is absent.
        /// </summary>
        private ResourceManager resources = new ResourceManager(typeof(Resources));

        /// <summary>
        /// Only the part before the first dot is compared, so "16.0" gives 16 and passes, while
        /// "12.0" gives 12, which is logged and rejected. A non-numeric leading part makes
        /// Convert.ToInt32 throw instead of returning false.
        /// </summary>
        public static bool checkVersion(String version)
        {
            if (Convert.ToInt32(version.Split('.')[0]) >= 14) {
                return true;
            }
            else
            {
                log.Error("MS office version is older or unsupported");
                return false;
            }
        }

        public static int checkConverterValidity()
        {
            // Passes the converter's status straight through; checkMSRHealth treats 0 as valid and
            // any other value as failure.
            return ConverterManager.Instance.isConverterValid();
        }

        public static bool checkRPCServerNotAvailableCode(String exceptionMessage)
        {
            // This is a plain substring match, so the code counts wherever it appears in the
            // message text.
            if (exceptionMessage.Contains("0x800706BA"))
                return true;

            return false;
        }

        /// <summary>
        /// Returns true at once if the spooler is already running; otherwise it waits and tries to
        /// start it, returning false only if Start throws.
        /// </summary>
        public static bool checkSpoolerValidity()
        {
            PrintSpoolerService printSpoolerService = PrintSpoolerService.Instance;
            // The lock is taken before the status check so that the check and the start happen as
            // one step against other users of the singleton; every return path below calls
            // Release.
            printSpoolerService.TryAndLock();            
            if (printSpoolerService.CheckStatus())
            {
                printSpoolerService.Release();
                return true;
            }
            // This fixed 15-second pause delays the start attempt and holds the lock the whole
            // time, so the method can block callers for at least that long.
            System.Threading.Thread.Sleep(Global.TimeConsts.SPOOLER_RESTART_WAIT_TIME);

            try
            {
                log.Info("The print spooler is not running, trying to start the print spooler.");
                printSpoolerService.Start();
                log.Info("The print spooler started successfully.");
                printSpoolerService.Release();
                return true;
            }
            catch (Exception e)
            {
                log.Fatal("spooler is not running and renderer is unable to start the spooler");
                MyException.DumpException(e);
                printSpoolerService.Release();
                return false;
            }
        }

        /// <summary>
        /// Stops the spooler if it is running, empties the spool folder and then starts the
        /// spooler. The method returns false only when stopping, listing the folder or starting
        /// throws.
        /// </summary>
        public static bool cleanUpSpooler()
        {
            PrintSpoolerService printSpoolerService = PrintSpoolerService.Instance;
            try
            {
                printSpoolerService.TryAndLock();                
                if (printSpoolerService.CheckStatus())
                {
                    log.Info("The print spooler is running, lets stop it.");
                    printSpoolerService.Stop();
                    // Waits 15 seconds after Stop before files are deleted, since the spooler may
                    // still hold them open.
                    System.Threading.Thread.Sleep(Global.TimeConsts.SPOOLER_RESTART_WAIT_TIME);
                }
                // The relative path is resolved against the process's current directory.
                foreach (string file in System.IO.Directory.GetFiles(Global.printersSpoolDir))
                {
                    // Each delete has its own try block, so one file that cannot be removed is
                    // logged and skipped without stopping the cleanup of the others.
                    try
                    {
                        File.Delete(file);
                        log.Debug("Hung Files " + file + " in Spooler Deleted");
                    }
                    catch (Exception e2)
                    {
                        log.Warn("Error while delete file" + file + "from spool area");
                        MyException.DumpException(e2);
                    }
                }
                log.Info("Start the print spooler.");
                // Start runs even when nothing was stopped, so it can also throw if the spooler is
                // already running, which sends control to the catch.
                printSpoolerService.Start();
                printSpoolerService.Release();
                return true;
            }
            catch (Exception e)
            {
                log.Fatal("Exception while restarting spooler.");
                MyException.DumpException(e);
                printSpoolerService.Release();
                return false;
            }
        }
            /// <summary>
            /// The converter is checked first, so a converter failure returns 9000 without touching
            /// the spooler. The spooler check runs only when the converter reports 0, and it can
            /// take 15 seconds or more.
            /// </summary>
            public static int checkMSRHealth()
        {
            
            if (checkConverterValidity() != 0)
            {
                log.Fatal("Applications error");
                return Global.GlobalErrors.APP_GENERIC_ERROR;
            }
            if (!checkSpoolerValidity())
            {
                log.Fatal("Spooler is down or having some problem");
                return Global.GlobalErrors.SPOOLER_ERROR;
            }
            return 0;
        }

        /// <summary>
        /// Codes with no case return string.Empty, and codes 5013 and 5015 share one message key.
        /// </summary>
        public string GetErrorDescription(int ccode)
        {
            string errMsg = string.Empty;
            switch (ccode)
            {
                case Global.GlobalErrors.SERVER_BADREQUEST:
                    errMsg = this.resources.GetString("BadRequest");
                    break;
                case Global.GlobalErrors.INTERNAL_SERVER_ERROR:
                    errMsg = this.resources.GetString("InternalServerError");
                    break;
                case Global.GlobalErrors.SERVER_NOTFOUND:
                    errMsg = this.resources.GetString("NotFound");
                    break;
                case Global.GlobalErrors.SERVICEUNAVAILABLE:
                    errMsg = this.resources.GetString("ServiceUnavailable");
                    break;
                case Global.GlobalErrors.RENDERER_ALREADY_REGISTERED:
                    errMsg = this.resources.GetString("alredyregistered");
                    break;
                case Global.GlobalErrors.RENDERER_REGISTERATION_FAILED_PERS_UPDATE:
                    errMsg = this.resources.GetString("failedUpdatePers");
                    break;
                case Global.GlobalErrors.RENDERER_UNREGISTERATION_FAILED_INVALID_ADDRESS:
                    errMsg = this.resources.GetString("notregistered");
                    break;
                case Global.GlobalErrors.RENDERER_UNREGISTERATION_FAILED_PERS_UPDATE:
                    errMsg = this.resources.GetString("failedUpdatePers");
                    break;
                case Global.GlobalErrors.RENDERER_INVALID_AUTH_KEY:
                    errMsg = this.resources.GetString("invalidAuthKey");
                    break;
                case Global.GlobalErrors.SERVICE_REGISTRATION_ACCESS_DENIED:
                    errMsg = this.resources.GetString("accessdenied");
                    break;
                case Global.GlobalErrors.SERVICE_REGISTRATION_AUTHENTICATION_FAILED:
                    errMsg = this.resources.GetString("authenticationfailed");
                    break;
                case Global.GlobalErrors.SERVICE_REGISTRATION_USERNAME_NULL:
                    errMsg = this.resources.GetString("usernamenull");
                    break;
                case Global.GlobalErrors.SERVICE_REGISTRATION_PASSWORD_NULL:
                    errMsg = this.resources.GetString("passwordnull");
                    break;
                case Global.GlobalErrors.PRINTER_INSTALL_FAILED:
                    errMsg = this.resources.GetString("printerInstallFailed");
                    break;
                case Global.GlobalErrors.SERVICE_REGISTRATION_GENERIC_ERROR:
                    errMsg = this.resources.GetString("servicereggenerror");
                    break;
                case Global.GlobalErrors.SERVICE_NOT_FOUND:
                    errMsg = this.resources.GetString("servicenotfound");
                    break;
                // Several low codes are grouped under one message, so these eight codes all show
                // the same connect-failure text.
                case (int)WebExceptionStatus.ConnectFailure:
                case (int)WebExceptionStatus.ReceiveFailure:
                case (int)WebExceptionStatus.SendFailure:
                case (int)WebExceptionStatus.PipelineFailure:
                case (int)WebExceptionStatus.RequestCanceled:
                case (int)WebExceptionStatus.ProtocolError:
                case (int)WebExceptionStatus.ConnectionClosed:
                case (int)WebExceptionStatus.Timeout:
                    errMsg = this.resources.GetString("connectFailure");
                    break;
                case (int)WebExceptionStatus.ServerProtocolViolation:
                case (int)WebExceptionStatus.KeepAliveFailure:
                case (int)WebExceptionStatus.Pending:
                case (int)WebExceptionStatus.ProxyNameResolutionFailure:
                case (int)WebExceptionStatus.UnknownError:
                case (int)WebExceptionStatus.MessageLengthLimitExceeded:
                case (int)WebExceptionStatus.CacheEntryNotFound:
                case (int)WebExceptionStatus.RequestProhibitedByCachePolicy:
                case (int)WebExceptionStatus.RequestProhibitedByProxy:
                    errMsg = this.resources.GetString("connectionEstablishError");
                    break;
                case (int)WebExceptionStatus.NameResolutionFailure:
                    errMsg = this.resources.GetString("nameResolutionFailure");
                    break;
                case (int)WebExceptionStatus.SecureChannelFailure:
                    errMsg = this.resources.GetString("secureChannelFailure");
                    break;
                case (int)WebExceptionStatus.TrustFailure:
                    errMsg = this.resources.GetString("trustFailure");
                    break;
                case Global.GlobalErrors.CRYPTO_ENCRYPTION_ERROR:
                case Global.GlobalErrors.CRYPTO_DECRYPTION_ERROR:
                    errMsg = this.resources.GetString("cryptoerror");
                    break;
                case Global.GlobalErrors.USER_ACCOUNT_ACCESS_FAILED:
                    errMsg = this.resources.GetString("userlogonrightcheckFailure");
                    break;
                case Global.GlobalErrors.USER_ACCOUNT_RIGHTS_MISSING:
                    errMsg = this.resources.GetString("userlogonrightsMsg");
                    break;
                case Global.GlobalErrors.USER_ACCOUNT_ADMIN_RIGHTS_MISSING:
                    errMsg = this.resources.GetString("noAdminRight");
                    break;
                case Global.GlobalErrors.RENDERER_SET_FORMATS_CONFIGURATION_FAILURE:
                    errMsg = this.resources.GetString("setFormatConfigFailure");
                    break;
            }
            // When a matching key is missing from the resources, the result can be null rather
            // than empty.
            return errMsg;
        }

        /// <summary>
        /// Static initializers run before any static method is first used, so the static checks
        /// above can log even though this field is declared last.
        /// </summary>
        private static IRendererLog log = RendererLogManager.GetLogger(typeof(ValidationUtil));
    }
}

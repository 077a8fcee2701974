/*
 * Starts, stops, restarts, queries and reconfigures Windows services by name, and turns failures
 * into GlobalErrors codes, false or log entries rather than exceptions. Most methods check the
 * service's registry key through ServiceExists first. They then wrap one ServiceController or WMI
 * call in a try block whose catch logs the error and returns a failure code. RestartService is
 * built from StopService and StartService. RestartServiceViaRestClient instead hands the work to a
 * detached cmd.exe. Starting and stopping both wait up to the shared timeout for the target state.
 */
using System;
using System.Diagnostics;
using System.Management;
using System.ServiceProcess;
using Microsoft.Win32;

namespace iPrntRenderer
{
    /// <summary>
    /// Controls and configures Windows services by name. A service whose key is missing under
    /// HKLM\SYSTEM\CurrentControlSet\Services is reported as SERVICE_NOT_FOUND before the service
    /// control manager is asked.
    /// </summary>
    public class ServiceUtil
    {
        private static IRendererLog log = RendererLogManager.GetLogger(typeof(ServiceUtil));
        /// <summary>
        /// Ends in a backslash so a service name can be appended directly: for Spooler the key
        /// opened under HKLM is SYSTEM\CurrentControlSet\Services\Spooler.
        /// </summary>
        private const string ServicesKey = @"SYSTEM\CurrentControlSet\Services\";
        /// <summary>
        /// One wait limit shared by StartService and StopService.
        /// </summary>
        private static readonly TimeSpan timeout = TimeSpan.FromMilliseconds(Global.TimeConsts.SERVICE_RESET_WAIT);

        /// <summary>
        /// Registry-only existence test, so a missing service yields SERVICE_NOT_FOUND instead of
        /// an exception. OpenSubKey gives null for an absent key, which becomes false. A read
        /// error, such as denied access, is logged and also counts as missing.
        /// </summary>
        private static bool ServiceExists(string name)
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(ServicesKey + name))
                {
                    return key != null;
                }
            }
            catch (Exception e)
            {
                log.Error("ServiceExists: unable to read the registry key of service {0}: {1}", name, e.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns SUCCESS_OK, SERVICE_NOT_FOUND, SERVICE_ALREADY_RUNNING or SERVICE_START_FAILED.
        /// Only the Running state short-circuits. A service that is still start-pending goes on to
        /// Start, and if the SCM refuses that call the catch turns it into SERVICE_START_FAILED.
        /// </summary>
        public static int StartService(string name)
        {
            if (!ServiceExists(name))
                return Global.GlobalErrors.SERVICE_NOT_FOUND;
            try
            {
                using (ServiceController sc = new ServiceController(name))
                {
                    if (sc.Status == ServiceControllerStatus.Running)
                        return Global.GlobalErrors.SERVICE_ALREADY_RUNNING;
                    sc.Start();
                    // WaitForStatus throws a System.ServiceProcess.TimeoutException when Running
                    // is not reached within timeout. A slow start is therefore reported as
                    // SERVICE_START_FAILED, although the service may still finish starting
                    // afterwards.
                    sc.WaitForStatus(ServiceControllerStatus.Running, timeout);
                    return Global.GlobalErrors.SUCCESS_OK;
                }
            }
            catch (Exception e)
            {
                log.Error("StartService: unable to start service {0}: {1}", name, e.Message);
                return Global.GlobalErrors.SERVICE_START_FAILED;
            }
        }

        /// <summary>
        /// Mirror of StartService: SERVICE_NOT_RUNNING only for the Stopped state, and
        /// SERVICE_STOP_FAILED for any exception, including a service that does not reach Stopped
        /// in time.
        /// </summary>
        public static int StopService(string name)
        {
            if (!ServiceExists(name))
                return Global.GlobalErrors.SERVICE_NOT_FOUND;
            try
            {
                using (ServiceController sc = new ServiceController(name))
                {
                    if (sc.Status == ServiceControllerStatus.Stopped)
                        return Global.GlobalErrors.SERVICE_NOT_RUNNING;
                    // ServiceController.Stop first stops any running services that depend on this
                    // one, and nothing here starts them again.
                    sc.Stop();
                    sc.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
                    return Global.GlobalErrors.SUCCESS_OK;
                }
            }
            catch (Exception e)
            {
                log.Error("StopService: unable to stop service {0}: {1}", name, e.Message);
                return Global.GlobalErrors.SERVICE_STOP_FAILED;
            }
        }

        /// <summary>
        /// Stops the service when it runs and starts it again.
        /// </summary>
        public static int RestartService(string name)
        {
            // Trace: a stopped service gives SERVICE_NOT_RUNNING and is simply started.
            // SERVICE_NOT_FOUND skips the start and is returned unchanged. A stop or start
            // failure, or SERVICE_ALREADY_RUNNING because the service came back up before
            // StartService looked, is logged and becomes SERVICE_RST_FAILED.
            int ret = StopService(name);
            if (ret == Global.GlobalErrors.SUCCESS_OK || ret == Global.GlobalErrors.SERVICE_NOT_RUNNING)
                ret = StartService(name);
            if (ret == Global.GlobalErrors.SUCCESS_OK || ret == Global.GlobalErrors.SERVICE_NOT_FOUND)
                return ret;
            log.Error("RestartService: unable to restart service {0}, code {1}", name, ret);
            return Global.GlobalErrors.SERVICE_RST_FAILED;
        }

        /// <summary>
        /// Restart asked for by a REST request that this service serves: a separate process stops and
        /// starts the service, so the restart outlives this process.
        /// </summary>
        public static void RestartServiceViaRestClient(string name)
        {
            try
            {
                // The single & makes cmd run net start whatever net stop returned. The quotes keep
                // a name with spaces as one argument.
                ProcessStartInfo startInfo = new ProcessStartInfo("cmd.exe", "/c net stop \"" + name + "\" & net start \"" + name + "\"");
                startInfo.UseShellExecute = false;
                startInfo.CreateNoWindow = true;
                // Returns once cmd.exe is launched, without waiting for it or reading its exit
                // code. The Info log records only the request, and a failed net stop or net start
                // is not reported here.
                Process.Start(startInfo);
                log.Info("RestartServiceViaRestClient: restart of service {0} requested", name);
            }
            catch (Exception e)
            {
                log.Error("RestartServiceViaRestClient: unable to restart service {0}: {1}", name, e.Message);
            }
        }

        /// <summary>
        /// False covers cases the caller cannot tell apart: no such service, any state but Running
        /// (pending ones included), and a failed query.
        /// </summary>
        public static bool CheckServiceStatus(string name)
        {
            if (!ServiceExists(name))
                return false;
            try
            {
                using (ServiceController sc = new ServiceController(name))
                {
                    return sc.Status == ServiceControllerStatus.Running;
                }
            }
            catch (Exception e)
            {
                log.Error("CheckServiceStatus: unable to query service {0}: {1}", name, e.Message);
                return false;
            }
        }

        /// <summary>
        /// True when the service logs on as a user account (value ObjectName of its key), not as
        /// LocalSystem or another built-in account.
        /// </summary>
        public static bool VerifyServiceRunsUserAccount(string name)
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(ServicesKey + name))
                {
                    string account = key == null ? null : key.GetValue("ObjectName") as string;
                    if (String.IsNullOrEmpty(account))
                        return false;
                    account = account.ToUpperInvariant();
                    return !(account == "LOCALSYSTEM" || account.EndsWith(@"\LOCALSYSTEM")
                             || account.StartsWith(@"NT AUTHORITY\") || account.StartsWith(@"NT SERVICE\"));
                }
            }
            catch (Exception e)
            {
                log.Error("VerifyServiceRunsUserAccount: unable to read the account of service {0}: {1}", name, e.Message);
                return false;
            }
        }

        /// <summary>
        /// Makes the service log on with the given account through WMI Win32_Service.Change.
        /// </summary>
        public static int ConfigureService(string name, CredentialUtil.WindowsAdminCredentials creds)
        {
            // Null credentials are reported before an empty user name, and both before the service
            // is looked up.
            if (creds == null)
                return Global.GlobalErrors.SERVICE_REGISTRATION_CREDENTIALS_NULL;
            if (String.IsNullOrEmpty(creds.UserName))
                return Global.GlobalErrors.SERVICE_REGISTRATION_USERNAME_NULL;
            if (!ServiceExists(name))
                return Global.GlobalErrors.SERVICE_NOT_FOUND;
            try
            {
                using (ManagementObject service = new ManagementObject("Win32_Service.Name='" + name + "'"))
                {
                    // Only StartName and StartPassword are filled in. The other Change parameters
                    // stay null, which Change takes as leaving those settings as they are.
                    ManagementBaseObject inParams = service.GetMethodParameters("Change");
                    inParams["StartName"] = creds.UserName;
                    inParams["StartPassword"] = CredentialUtil.convertToUnsecureString(creds.Password);
                    ManagementBaseObject outParams = service.InvokeMethod("Change", inParams, null);
                    // The switch maps ReturnValue 0, 2 and 22 to their own codes. Any other value,
                    // like any exception from WMI, becomes SERVICE_REGISTRATION_GENERIC_ERROR.
                    uint ret = Convert.ToUInt32(outParams["ReturnValue"]);
                    log.Info("ConfigureService: Win32_Service.Change for service {0} returned {1}", name, ret);
                    switch (ret)
                    {
                        case 0:
                            return Global.GlobalErrors.SUCCESS_OK;
                        case 2:
                            return Global.GlobalErrors.SERVICE_REGISTRATION_ACCESS_DENIED;
                        case 22:
                            return Global.GlobalErrors.SERVICE_REGISTRATION_AUTHENTICATION_FAILED;
                        default:
                            return Global.GlobalErrors.SERVICE_REGISTRATION_GENERIC_ERROR;
                    }
                }
            }
            catch (Exception e)
            {
                log.Error("ConfigureService: unable to configure service {0}: {1}", name, e.Message);
                return Global.GlobalErrors.SERVICE_REGISTRATION_GENERIC_ERROR;
            }
        }

        /// <summary>
        /// Sends a custom control code (128-255) to a service; the service may not be installed.
        /// </summary>
        public static void SendCustomSignalToService(string name, int command)
        {
            // Fire and forget: a missing service, or a code that could not be delivered (rejected
            // by the SCM, or the service not running), is logged only at Debug level, and the
            // caller gets no result.
            if (!ServiceExists(name))
            {
                log.Debug("SendCustomSignalToService: service {0} not found", name);
                return;
            }
            try
            {
                using (ServiceController sc = new ServiceController(name))
                {
                    sc.ExecuteCommand(command);
                }
            }
            catch (Exception e)
            {
                log.Debug("SendCustomSignalToService: unable to send {0} to service {1}: {2}", command, name, e.Message);
            }
        }
    }
}

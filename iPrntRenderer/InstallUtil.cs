/*
 * Helpers for uninstalling the renderer. The existence of a named global mutex marks an update
 * install; in that case only the rendering service is stopped and the logger shut down. A full
 * uninstall stops the watchdog and rendering services and resets the service account. It then
 * removes the server certificate and the firewall rules for both REST ports, and runs
 * Renderercleanup to unregister from servers and clear local state. deleteFiles retries removal of
 * certificates, jobs, databases, logs, drivers and registry keys until it succeeds or a time limit
 * is reached.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.Win32;
using System.Security.Cryptography.X509Certificates;
using System.Management;
using System.IO;
using System.Threading;
using System.Resources;
using System.Security.Principal;

namespace iPrntRenderer
{
    public class InstallUtil
    {
        private static ResourceManager resources = new ResourceManager(typeof(iPrntRendResources.Properties.Resources));
        /// <summary>
        /// The Global\ prefix places the mutex in the machine-wide kernel namespace, so it is
        /// visible across sessions.
        /// </summary>
        public const string strInstallMutexName = "Global\\MSRUpdateInstall_{F1106FC6-2F30-4985-819B-14351FAE3039}";

        public static bool IsMSRUpdateInstall()
        {
            try
            {
                // The handle is only probed and disposed at once. Any failure to open it, not just
                // absence, counts as "not an update install".
                using (Mutex.OpenExisting(strInstallMutexName))
                    return true;
            }
            catch
            {
                return false;
            }
        }

        /*
         * Stops the rendering services and cleans up the configured resources on uninstall.
         * During an update install only the rendering service is stopped.
         */
        public static int UninstallCleanup()
        {
            // Each branch overwrites this value: it ends as 0 on success and 1 when full cleanup
            // throws.
            int rc = -1;

            if(IsMSRUpdateInstall())
            {
                // During an update install, a failure to stop the service is ignored.
                try
                {
                    //stop the iPrintRendSrv
                    ServiceUtil.StopService(Global.RenderingServiceName);
                }
                catch (Exception ex)
                {
                }

                RendererLogManager.ShutDownLogger();
                rc = 0;
            }
            else
            {
                try
                {
                    try
                    {
                        // The watchdog is stopped before the rendering service. A failure here is
                        // logged, and the cleanup goes on.
                        ServiceUtil.StopService(Global.WatchDogServiceName);
                        ServiceUtil.StopService(Global.RenderingServiceName);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Error stopping services.");
                        MyException.DumpException(ex);
                    }
                    CredentialUtil.WindowsAdminCredentials wAdmin = new CredentialUtil.WindowsAdminCredentials();
                    wAdmin.UserName = "LocalSystem";
                    wAdmin.Password = CredentialUtil.convertToSecureString("");
                    ServiceUtil.ConfigureService(Global.RenderingServiceName, wAdmin);
                    // The non-short-circuit & makes all three removals run even if an earlier one
                    // fails.
                    bool rmstatus = ServerCertificate.Instance.Remove() & RestServerUtil.RemovePortFromWindowsFirewall(Global.defaultRestServerPort) & RestServerUtil.RemovePortFromWindowsFirewall(Global.defaultRestServerPortNonSecure);

                    Renderercleanup();

                    rc = 0;
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Error while cleaning up the configured resources.");
                    MyException.DumpException(ex);
                    rc = 1;
                }
                // The logger is shut down after the cleanup, so cleanup errors can still be
                // logged.
                RendererLogManager.ShutDownLogger();
            }

            return rc;
        }

        static private void deleteFiles()
        {
            // Each attempt repeats every step from the start. Any exception makes it sleep
            // UNINSTALLER_TIMEOUT_ICREMENT and try again, until all steps succeed or totalTime
            // reaches UNINSTALLER_WAIT.
            int totalTime = 0;
            bool filesDeleted = false;
            while (totalTime < Global.TimeConsts.UNINSTALLER_WAIT && filesDeleted == false)
            {
                try
                {
                    foreach (String DelFile in Directory.GetFiles(Global.DIR_LOC + Global.certDir, "*_cert.cer"))
                    {
                        File.Delete(DelFile);
                    }

                    foreach (String DelFile in Directory.GetFiles(Global.DIR_LOC + Global.jobsDir, "*.*"))
                    {
                        File.Delete(DelFile);
                    }

                    File.Delete(Global.RendererConsts.RENDERER_DB);
                    File.Delete(Global.RendererConsts.RENDERER_DRIVERS_DB);

                    foreach (String DelFile in Directory.GetFiles(Global.DIR_LOC + Global.logDir, "*.*log*"))
                    {
                        File.Delete(DelFile);
                    }

                    FileUtil.DeleteFilesFromDirectory(Global.DIR_LOC + Global.driversDir);

                    // The client folder and keys are deleted only when the main client key exists
                    // and the version value reads as the default "none".
                    if (Registry.LocalMachine.OpenSubKey(Global.iPrintClientMain, true) != null && String.Compare(Registry.GetValue(Global.iPrintClient, Global.iPrintClientVersion, "none").ToString(), "none") == 0)
                    {
                        FileUtil.DeleteFilesFromDirectory(Global.ndpsFolder);
                        Registry.LocalMachine.DeleteSubKeyTree(Global.iPrintClientMain);
                        Registry.CurrentUser.DeleteSubKeyTree(Global.iPrintClientMain);
                    }

                    Registry.LocalMachine.DeleteSubKeyTree(Global.iPrintClientPDFTools);
                    Registry.CurrentUser.DeleteSubKeyTree(Global.iPrintClientPDFTools);
                    filesDeleted = true;
                }
                catch (Exception) { Thread.Sleep(Global.TimeConsts.UNINSTALLER_TIMEOUT_ICREMENT); totalTime += Global.TimeConsts.UNINSTALLER_TIMEOUT_ICREMENT; }
            }
        }

        /** 
         * Renderercleanup: Clean up the renderer resources 
         */
        static private void Renderercleanup()
        {
            if (IsMSRUpdateInstall() == false)
            {
                try
                {
                    // Logging is configured before the Renderer is used, since its methods log.
                    RendererLogManager.Configure(Global.DIR_LOC + Global.confDir);
                    Renderer renderer = Renderer.Instance;
                    // The server and driver lists must be loaded before isServersRegistered, the
                    // cleanup and the rebuilds can act on them.
                    renderer.getRegisteredServersList();
                    renderer.getInstalledDriversList();
                    if (renderer.isServersRegistered())
                    {
                        renderer.AutoUnRegisterMe();
                    }
                    renderer.cleanupSystem();
                    renderer.rebuildPersistentList();
                    renderer.rebuildDriversPersistentList();
                    RegistryKey HKLM = Registry.LocalMachine;
                    if (HKLM.OpenSubKey(Global.RendererConsts.RENDERER_REGISTRY_KEY, true) != null)
                        HKLM.DeleteSubKeyTree(Global.RendererConsts.RENDERER_REGISTRY_KEY);
                }
                catch (Exception ex)
                {
                    // Any failure prints a localized message and is otherwise swallowed, so
                    // UninstallCleanup still reports success.
                    Console.WriteLine(resources.GetString("unistallDeRegisterFailure"));
                }
            }
        }
    }
}

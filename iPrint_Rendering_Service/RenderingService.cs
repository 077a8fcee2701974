/*
 * Runs a Windows service that sets up logging, loads the renderer configuration, makes sure the
 * systemprofile Desktop folders exist, and starts the shared Renderer and REST server singletons
 * only when the service account check passes. Stopping reverses this: it stops the renderer, ends
 * the Office and Acrobat processes, stops the REST server and cleans the spooler. ProjectInstaller
 * registers the service under LocalSystem, adds a Path entry and a local printer port, and
 * restarts a running service after commit. On uninstall or rollback it stops the service, removes
 * the certificate and firewall ports, cleans the renderer's system state, and then deletes files
 * and registry keys, retrying for up to 90 seconds.
 */
using System;
using System.ComponentModel;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.ServiceProcess;
using System.Configuration.Install;
using System.IO;
using System.Diagnostics;
using iPrntRenderer;

namespace iPrint_Rendering_Service
{
    /// <summary>
    /// RenderingService is the main implementation class. 
    /// It inherits the Service base class and is overriden to provide specific functionality for
    /// iPrint Rendering Service.
    /// </summary>
    public class RenderingService : ServiceBase
    {
        private IContainer components;
        private EventLog eventLog;
        /// <summary>
        /// These statics are created when the type initializes, so every service callback and the
        /// unhandled-exception handler work on the same logger, renderer, configuration and REST
        /// server.
        /// </summary>
        private static IRendererLog log = RendererLogManager.GetLogger(typeof(RenderingService));
        private static Renderer renderer = Renderer.Instance;
        private static ConfigProperties conf = ConfigProperties.Instance;
        private static IPrintRendRestServer iPrintRestServer = IPrintRendRestServer.Instance;

        /// <summary>
        /// Constructor
        /// </summary>
        public RenderingService()
        {
            InitializeComponent();

            // The handler only records the message and stops the renderer; it does not prevent the
            // runtime from ending the process.
            System.AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(HandleUncaughtException);
        }

        /// <summary>
        /// This method is invoked by the service manager when the service is started
        /// </summary>
        /// <param name="args">Arguments</param>
        protected override void OnStart(string[] args)
        {
            // Logging is configured before anything else so that failures in loading the
            // configuration and creating the folders can be logged.
            StartServiceTrace();
            loadConfig();
            try
            {
                // On 64-bit Windows these are two different folders; on 32-bit Windows both return
                // the same path, so the second Exists check finds the folder already there and
                // skips it.
                String sys = System.Environment.GetFolderPath(Environment.SpecialFolder.System);
                String sys32 = System.Environment.GetFolderPath(Environment.SpecialFolder.SystemX86);
                if (!Directory.Exists(sys + @"\config\systemprofile\Desktop"))
                {

                    // CreateDirectory returns a DirectoryInfo on success and throws on failure, so
                    // access is granted only to a folder that was just created, and an error jumps
                    // to the catch below.
                    if (Directory.CreateDirectory(sys + @"\config\systemprofile\Desktop") != null)
                        SystemUtil.GrantFileAccess(sys + @"\config\systemprofile\Desktop");
                }
                if (!Directory.Exists(sys32 + @"\config\systemprofile\Desktop"))
                {

                    if (Directory.CreateDirectory(sys32 + @"\config\systemprofile\Desktop") != null)
                        SystemUtil.GrantFileAccess(sys32 + @"\config\systemprofile\Desktop");
                }
            }
            catch (Exception e)
            {
                // A folder failure is only logged, and startup goes on.
                log.Debug("OnStart(): Unable to create systemprofile Desktop folder");
                MyException.DumpException(e);
            }

            // If this check fails, neither the renderer nor the REST server is started, but the
            // service still reports itself as started below.
            if (ServiceUtil.VerifyServiceRunsUserAccount(Global.RenderingServiceName))
            {
                renderer.serviceConfigured = true;
                CreateRenderer();
                iPrintRestServer.Start();
            }
            // WriteEntry needs a Source, so it is set here and again in OnStop; OnContinue relies
            // on it having been set by OnStart.
            eventLog.Source = Global.RenderingService;
            eventLog.WriteEntry("iPrint Rest Service Started");
            TraceService("Service started on : " + DateTime.Now.ToString());
        }
        /// <summary>
        /// Handles the Stop event in order to determine what 
        /// actions should be performed for this service
        /// </summary>
        protected override void OnStop()
        {
            // The renderer is stopped before its helper applications are killed, and the REST
            // server is stopped before the spooler is cleaned.
            DestroyRenderer();
            SystemUtil.KillProcess(Global.MSWORD_PROCESS_NAME);
            SystemUtil.KillProcess(Global.MSEXCEL_PROCESS_NAME);
            SystemUtil.KillProcess(Global.MSPOWERPOINT_PROCESS_NAME);
            SystemUtil.KillProcess(Global.ACROBAT_PROCESS_NAME);            
            iPrintRestServer.Stop();
            eventLog.Source = Global.RenderingService;
            eventLog.WriteEntry("iPrint Rest & Rendering Service Stopped");
            log.Debug("iPrint Rest & Rendering Service Stopped");
            ValidationUtil.cleanUpSpooler();
            eventLog.WriteEntry("Restarted & cleaned spooler");
            TraceService("Service stoped on : " + DateTime.Now.ToString());
        }
        /// <summary>
        /// Handles the Continue event in order to determine what 
        /// actions should be performed for this service
        /// </summary>
        protected override void OnContinue()
        {
            eventLog.WriteEntry("In OnContinue.");
            TraceService("Service resumed on : " + DateTime.Now.ToString());
        }


        /// <summary>
        /// loads config values that are used during renderer startup and rest server startup
        /// </summary>
        private void loadConfig() {

            // Plain string concatenation, so Global.DIR_LOC must end with a path separator for
            // this path and the conf and log paths below to resolve.
            string confPath = Global.appConfigFile;
            conf.load(confPath);
        }
        /// <summary>
        /// Invokes static method in RendererLog class to configure RendererLog
        /// according to the log configuration file in \conf directory
        /// </summary>
        private void StartServiceTrace()
        {
            RendererLogManager.Configure(Global.DIR_LOC + Global.confDir);
            // One message at each of three levels shows in the log which levels the loaded
            // configuration lets through.
            log.Info("Info log");
            log.Debug("Debug log");
            log.Warn("Warn log");
        }
        /// <summary>
        /// To Write in the file.
        /// </summary>
        private void TraceService(string content)
        {
            // Opens Service.log in append mode on every call, creating the file if it is missing;
            // the log folder must already exist, or the constructor throws.
            StreamWriter sw= new StreamWriter(Global.DIR_LOC + Global.logDir + Global.serviceLogFileName, true);
            sw.WriteLine(content);
            log.Debug(content);
            sw.Close();
        }

        /// <summary>
        /// To handle any uncaught exceptions
        /// </summary>
        protected void HandleUncaughtException(object sender, UnhandledExceptionEventArgs args)
        {
            Exception e = (Exception)args.ExceptionObject;

            String msg = "Unhandled Exception caught in the rendering service : " + e.Message;
            TraceService(msg);
            DestroyRenderer();
        }
        /// <summary>
        /// Runs at system shutdown because InitializeComponent sets CanShutdown; only the renderer
        /// is stopped here, not the REST server or the spooler.
        /// </summary>
        protected override void OnShutdown()
        {
            DestroyRenderer();
        }
        protected void CreateRenderer()
        {
            renderer.StartRenderer();
            
            TraceService("Job manager is created.");
        }
        protected void DestroyRenderer()
        {
            renderer.StopRenderer();
            TraceService("Renderer is destroyed successfully");
        }

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            // 
            // RenderingService
            // 
            this.eventLog = new System.Diagnostics.EventLog();
            ((System.ComponentModel.ISupportInitialize)(this.eventLog)).BeginInit();
            this.ServiceName = "iPrint Rendering Service";
            this.CanShutdown = true;
            ((System.ComponentModel.ISupportInitialize)(this.eventLog)).EndInit();

        }
    }
    /// <summary>
    /// Process entry point; ServiceBase.Run blocks and dispatches service-control requests until
    /// the service stops.
    /// </summary>
    static class ServiceMain
    {
        /// <summary>
        /// Main Entry Point
        /// </summary>
        /// <param name="args">Arguments</param>
        static void Main(string[] args)
        {
            ServiceBase[] servicesToRun = new ServiceBase[] { new RenderingService() };             
     ServiceBase.Run(servicesToRun);
        }
    }

    /// <summary>
    /// ProjectInstaller class is used during service installation in order to perform
    /// the necessary deployment steps
    /// </summary>
    [System.ComponentModel.RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
       
        private IContainer components;
        private System.ServiceProcess.ServiceProcessInstaller serviceProcessInstaller1;
        private System.ServiceProcess.ServiceInstaller serviceInstaller1;
        /// <summary>
        /// The installer uses the same Renderer singleton as the service to list servers and
        /// drivers and to clean the system on removal.
        /// </summary>
        private Renderer rendererObj = Renderer.Instance;

        /// <summary>
        /// Constructor
        /// </summary>
        public ProjectInstaller()
        {
            InitializeComponent();
        }
        private void serviceProcessInstaller1_AfterInstall(object sender, InstallEventArgs e)
        {
           

        }
        protected override void OnAfterInstall(System.Collections.IDictionary savedState)
        {
            base.OnAfterInstall(savedState);
           
        }
        public override void Install(System.Collections.IDictionary stateSaver)
        {
            // The account must be set before base.Install, because that call registers the service
            // with the account its child installer holds.
            serviceProcessInstaller1.Account = ServiceAccount.LocalSystem;
            
            base.Install(stateSaver);
            // An MSR update install leaves the Path entry added by the earlier install as it is.
            if (!InstallUtil.IsMSRUpdateInstall())
            {

                SystemUtil.AddPathVariable(this.Context.Parameters["Path"]);
            }
        }
        
        /// Commit method of Installer class is called after install method call has
        /// succesffuly completed.
        /// <param name="savedState">Saved State</param>
        public override void Commit(System.Collections.IDictionary savedState)
        {
            // Adds the local printer port named by Global.defaultPrinterFileName, then commits the
            // child installers; OnCommitted restarts a running service.
            PrinterUtil.AddLocalPort(Global.defaultPrinterFileName);
            base.Commit(savedState);
        }
                
        private void startService()
        {
            try
            {   
                // Targets the service on the local machine ("."); any start failure is reported
                // only through a message box.
                ServiceController svcController = new ServiceController();
                svcController.MachineName = ".";
                svcController.ServiceName = Global.RenderingServiceName;
                svcController.Start();
            }
            catch (System.Exception)
            {
                System.Windows.Forms.MessageBox.Show("Unable to start the iPrint Renderer rest service.");
            }
        }

        /// <summary>
        /// Each pass retries the whole sequence from the start: any exception, such as a locked
        /// file, waits 5 seconds and tries again; a missing folder or registry key is skipped.
        /// Example: after 18 failed passes timeout reaches 90000 and the loop ends silently. Files
        /// already deleted do not matter on a retry, because File.Delete does not throw for a
        /// missing file.
        /// </summary>
        private void deleteFiles()
        {
            int timeout = 0;
            bool done = false;
            while (timeout < Global.TimeConsts.UNINSTALLER_WAIT && done == false)
            {
                try
                {
                    if (Directory.Exists(Global.DIR_LOC + Global.certDir))
                    foreach (string file in Directory.GetFiles(Global.DIR_LOC + Global.certDir, "*_cert.cer"))
                    {
                        File.Delete(file);
                    }
                    if (Directory.Exists(Global.DIR_LOC + Global.jobsDir))
                    foreach (string file in Directory.GetFiles(Global.DIR_LOC + Global.jobsDir, "*.*"))
                    {
                        File.Delete(file);
                    }
                    File.Delete(Global.RendererConsts.RENDERER_DB);
                    File.Delete(Global.RendererConsts.RENDERER_DRIVERS_DB);
                    if (Directory.Exists(Global.DIR_LOC + Global.logDir))
                    foreach (string file in Directory.GetFiles(Global.DIR_LOC + Global.logDir, "*.*log*"))
                    {
                        File.Delete(file);
                    }
                    FileUtil.DeleteFilesFromDirectory(Global.DIR_LOC + Global.driversDir);
                    // The client tree and the ndps folder are removed only when the main key opens
                    // and the version value is absent, so that GetValue returns its "none"
                    // default.
                    if (Microsoft.Win32.Registry.LocalMachine.OpenSubKey(Global.iPrintClientMain, true) != null && string.Compare(Microsoft.Win32.Registry.GetValue(Global.iPrintClient, Global.iPrintClientVersion, "none").ToString(), "none") == 0)
                    {
                        FileUtil.DeleteFilesFromDirectory(Global.ndpsFolder);
                        Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(Global.iPrintClientMain, false);
                        Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(Global.iPrintClientMain, false);
                    }
                    Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(Global.iPrintClientPDFTools, false);
                    Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(Global.iPrintClientPDFTools, false);
                    done = true;
                }
                catch (System.Exception)
                {
                    Thread.Sleep(Global.TimeConsts.UNINSTALLER_TIMEOUT_ICREMENT);
                    timeout += Global.TimeConsts.UNINSTALLER_TIMEOUT_ICREMENT;
                }
            }
        }

        private void Renderercleanup()
        {
            // The registered servers and installed drivers are read first so that cleanupSystem
            // has the lists it acts on.
            rendererObj.getRegisteredServersList();
            rendererObj.getInstalledDriversList();
            rendererObj.cleanupSystem();
        }

        public override void Rollback(System.Collections.IDictionary savedState)
        {
            // Same teardown order as a full uninstall: the renderer state is cleaned and the
            // installers are rolled back before the logger is shut down and its log files are
            // deleted.
            Renderercleanup();
            base.Rollback(savedState);
            SystemUtil.RemovePathVariable(this.Context.Parameters["Path"]);
            RendererLogManager.ShutDownLogger(); 
            deleteFiles();
        }


        protected override void OnCommitted(System.Collections.IDictionary savedState)
        {
            base.OnCommitted(savedState);
            // A restart happens only when the service status check and the account check both
            // pass, so the new settings take effect in a running service.
            if (ServiceUtil.CheckServiceStatus(Global.RenderingServiceName) && ServiceUtil.VerifyServiceRunsUserAccount(Global.RenderingServiceName))
            {
               ServiceUtil.RestartService(Global.RenderingServiceName);
            }
            
            
        }
        public override void Uninstall(System.Collections.IDictionary savedState)
        {
            // An MSR update removes only the service registration; configuration, certificate,
            // firewall ports, Path, files and registry keys stay for the new version, and a
            // failure to stop is ignored.
            if (InstallUtil.IsMSRUpdateInstall())
            {
                try
                {
                    ServiceUtil.StopService(Global.RenderingServiceName);

                }
                catch (System.Exception)
                {
                }
                base.Uninstall(savedState);
                RendererLogManager.ShutDownLogger();

            }
            else
            {
                try
                {
                    ServiceUtil.StopService(Global.RenderingServiceName);
                    // The & does not short-circuit: both firewall ports are removed whether or not
                    // the certificate removal succeeds.
                    if (ServerCertificate.Instance.Remove() & RestServerUtil.RemovePortFromWindowsFirewall(Global.defaultRestServerPort)

                        & RestServerUtil.RemovePortFromWindowsFirewall(Global.defaultRestServerPortNonSecure))
                    {

                    }
                }
                catch (System.Exception)
                {
                    // After an error the message is shown and the uninstall still goes on with the
                    // cleanup below.
                    System.Windows.Forms.MessageBox.Show("Error while cleaning up the configured resources.");
                }
                Renderercleanup();
                base.Uninstall(savedState);
                SystemUtil.RemovePathVariable(this.Context.Parameters["Path"]);
                // deleteFiles removes the log files, so the logger is shut down first.
                RendererLogManager.ShutDownLogger();
                deleteFiles();
            }
        }

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.serviceProcessInstaller1 = new System.ServiceProcess.ServiceProcessInstaller();
            this.serviceInstaller1 = new System.ServiceProcess.ServiceInstaller();
            // 
            // serviceInstaller1
            //              
            this.serviceInstaller1.ServiceName = "iPrntRendSrv";
            this.serviceInstaller1.DisplayName = "iPrint Rendering Service";
            this.serviceInstaller1.Description = "iPrint Rendering Service";
          
            this.serviceInstaller1.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
            serviceProcessInstaller1.AfterInstall += new InstallEventHandler(serviceProcessInstaller1_AfterInstall);
            // ProjectInstaller
            // 
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.serviceProcessInstaller1,
            this.serviceInstaller1});

        }
    }
}

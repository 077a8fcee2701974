/*
 * Keeps the renderer's pairings with mobile print servers and the drivers installed for them, both
 * in memory and in two files. Registration, state updates and unregistration call a server through
 * Rest and then save both stores with saveState, which turns a failed write into the caller's
 * error code. Printer agents are added, replaced or released per server. Each agent holds a
 * reference on an entry of the shared static driverDictionary, and that reference is given back
 * when the agent or its server goes. StartRenderer loads both files before it starts the job
 * manager and the heartbeat thread, and StopRenderer stops them; repeated calls to either do
 * nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.Threading;
using System.Xml.Serialization;

namespace iPrntRenderer
{
    /// <summary>
    /// The renderer: its pairings with mobile print servers, the drivers it installed for them, and its
    /// job manager and heartbeat. The pairings are kept in Global.RendererConsts.RENDERER_DB and the
    /// drivers in RENDERER_DRIVERS_DB.
    /// </summary>
    public sealed class Renderer : BaseRenderer
    {
        private static IRendererLog log = RendererLogManager.GetLogger(typeof(Renderer));
        /// <summary>
        /// The instance is created eagerly, and the private constructor keeps it the only one.
        /// </summary>
        private static readonly Renderer _instance = new Renderer();

        /// <summary>
        /// Keyed by driver key and shared by every paired server and printer agent; PrinterAgent
        /// reads it too. processDriver's fallback adds a reference to an existing entry instead of
        /// adding a second entry.
        /// </summary>
        public static Dictionary<string, Driver> driverDictionary = new Dictionary<string, Driver>();

        public List<PairedMobileServer> PairedServers { get; set; }
        public String serverCertificateSubject { get; set; }

        /// <summary>
        /// The position of the server to try first on the next job pull. After a removal it can
        /// equal or exceed Count; the modulo on read keeps the index valid.
        /// </summary>
        private int nextServerForJobPull = 0;
        /// <summary>
        /// Non-null only while the renderer runs. StartRenderer and StopRenderer test it so that
        /// repeated calls do nothing.
        /// </summary>
        private ManualResetEvent jobManagerWaitHandle;
        private HeartBeatTimer heartBeat;

        private Renderer()
        {
            PairedServers = new List<PairedMobileServer>();
            // This default stands until getRegisteredServersList loads a saved port.
            restServerPort = Global.defaultRestServerPortNonSecure;
        }

        public static Renderer Instance
        {
            get
            {
                return _instance;
            }
        }

        #region persistent state
        public bool getRegisteredServersList()
        {
            try
            {
                // With no file, nothing was ever paired. The constructor's defaults stand, and
                // this counts as success.
                if (!File.Exists(Global.RendererConsts.RENDERER_DB))
                    return true;
                ProxyRegisteredServers saved;
                using (FileStream stream = File.OpenRead(Global.RendererConsts.RENDERER_DB))
                {
                    // The pairings use DataContractSerializer, while the drivers file uses
                    // XmlSerializer.
                    saved = (ProxyRegisteredServers)new DataContractSerializer(typeof(ProxyRegisteredServers)).ReadObject(stream);
                }
                rendererName = saved.rendererName;
                // An empty saved port falls back to the non-secure default.
                restServerPort = String.IsNullOrEmpty(saved.rendererPort) ? Global.defaultRestServerPortNonSecure : saved.rendererPort;
                serverCertificateSubject = saved.serverCertificateSubject;
                // secureServer is stored as text, and null or empty gives a null bool?. Any text
                // Boolean.Parse cannot read throws, and the load returns false.
                secureServer = String.IsNullOrEmpty(saved.secureServer) ? (bool?)null : Boolean.Parse(saved.secureServer);
                // A file with no servers still leaves a non-null list.
                PairedServers = saved.regServers ?? new List<PairedMobileServer>();
                return true;
            }
            catch (Exception e)
            {
                log.Error("getRegisteredServersList: failed to read " + Global.RendererConsts.RENDERER_DB);
                MyException.DumpException(e);
                return false;
            }
        }

        public bool rebuildPersistentList()
        {
            try
            {
                ProxyRegisteredServers saved = new ProxyRegisteredServers();
                saved.rendererName = rendererName;
                saved.rendererPort = restServerPort;
                saved.serverCertificateSubject = serverCertificateSubject;
                // This round-trips with the load: bool.ToString gives "True" or "False", which
                // Boolean.Parse reads back.
                saved.secureServer = secureServer.HasValue ? secureServer.Value.ToString() : null;
                saved.regServers = PairedServers;
                // File.Create overwrites the previous file, so the file always holds exactly the
                // current in-memory list.
                using (FileStream stream = File.Create(Global.RendererConsts.RENDERER_DB))
                {
                    new DataContractSerializer(typeof(ProxyRegisteredServers)).WriteObject(stream, saved);
                }
                return true;
            }
            catch (Exception e)
            {
                log.Error("rebuildPersistentList: failed to write " + Global.RendererConsts.RENDERER_DB);
                MyException.DumpException(e);
                return false;
            }
        }

        public bool getInstalledDriversList()
        {
            try
            {
                if (!File.Exists(Global.RendererConsts.RENDERER_DRIVERS_DB))
                    return true;
                List<Driver> drivers;
                using (FileStream stream = File.OpenRead(Global.RendererConsts.RENDERER_DRIVERS_DB))
                {
                    drivers = (List<Driver>)new XmlSerializer(typeof(List<Driver>)).Deserialize(stream);
                }
                // ToDictionary throws on a duplicate driverKey. The load then returns false, and
                // driverDictionary keeps its previous contents.
                driverDictionary = drivers.ToDictionary(driver => driver.driverKey);
                return true;
            }
            catch (Exception e)
            {
                log.Error("getInstalledDriversList: failed to read " + Global.RendererConsts.RENDERER_DRIVERS_DB);
                MyException.DumpException(e);
                return false;
            }
        }

        public bool rebuildDriversPersistentList()
        {
            try
            {
                using (FileStream stream = File.Create(Global.RendererConsts.RENDERER_DRIVERS_DB))
                {
                    // Only the drivers are saved. The keys are rebuilt from each driver's
                    // driverKey when the file is loaded.
                    new XmlSerializer(typeof(List<Driver>)).Serialize(stream, driverDictionary.Values.ToList());
                }
                return true;
            }
            catch (Exception e)
            {
                log.Error("rebuildDriversPersistentList: failed to write " + Global.RendererConsts.RENDERER_DRIVERS_DB);
                MyException.DumpException(e);
                return false;
            }
        }

        private int saveState(int errorCode)
        {
            // Both stores are written on every save. && skips the drivers file when the pairings
            // write fails, and either failure gives the caller's error code instead of SUCCESS_OK.
            return (rebuildPersistentList() && rebuildDriversPersistentList()) ? Global.GlobalErrors.SUCCESS_OK : errorCode;
        }
        #endregion

        #region paired servers
        public bool isServersRegistered()
        {
            return PairedServers.Count > 0;
        }

        public bool GetPairedServerbyDNS(string serverDns, ref PairedMobileServer pairedServer)
        {
            foreach (PairedMobileServer server in PairedServers)
            {
                // A server matches on either its DNS name or its management IP, ignoring case.
                // RegisterMe sets both to the registration address.
                if (String.Equals(server.ServerDNS, serverDns, StringComparison.OrdinalIgnoreCase) ||
                    String.Equals(server.ServerMgmtIP, serverDns, StringComparison.OrdinalIgnoreCase))
                {
                    pairedServer = server;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The paired servers take turns; a server whose heartbeats failed past MIN_INCATIVE_SERV_COUNT is skipped.
        /// </summary>
        public PairedMobileServer getNextPairedServerforJobPull()
        {
            // The lock on the list keeps concurrent callers from reading and advancing
            // nextServerForJobPull at the same time.
            lock (PairedServers)
            {
                // Each server is tried at most once, starting at nextServerForJobPull. For
                // example, with three servers and next = 1, where server 1 is inactive and server
                // 2 is active, i = 1 picks server 2 and next becomes (1+1+1)%3 = 0.
                for (int i = 0; i < PairedServers.Count; i++)
                {
                    PairedMobileServer server = PairedServers[(nextServerForJobPull + i) % PairedServers.Count];
                    // A count equal to MIN_INCATIVE_SERV_COUNT still counts as active; only a
                    // larger count skips the server.
                    if (server.ServerStatusCount <= Global.MobileServerStatusConst.MIN_INCATIVE_SERV_COUNT)
                    {
                        nextServerForJobPull = (nextServerForJobPull + i + 1) % PairedServers.Count;
                        return server;
                    }
                }
            }
            // Returns null when the list is empty or every server is past the limit.
            return null;
        }

        public int listRegisteredMobileServers()
        {
            if (!isServersRegistered())
                return Global.GlobalErrors.RENDERER_NO_MOBILE_SERVER_REGISTERED;
            foreach (PairedMobileServer server in PairedServers)
            {
                // One line per server: DNS name, renderer id and default driver key, joined by
                // Global.colon.
                Console.WriteLine(server.ServerDNS + Global.colon + server.AssignedRendererId + Global.colon + server.defaultDriverKey);
            }
            return Global.GlobalErrors.SUCCESS_OK;
        }

        /// <summary>
        /// Fills the fields that register and update requests share, from the renderer's current
        /// state and the host.
        /// </summary>
        private ProxyRenderer describeRenderer(ProxyRenderer renderer)
        {
            renderer.rendererName = rendererName;
            renderer.restServerPort = restServerPort;
            renderer.secureServer = secureServer;
            renderer.serviceConfigured = serviceConfigured;
            renderer.hostName = Dns.GetHostName();
            renderer.supportedFormats = ConverterManager.Instance.getSupportedFormats();
            renderer.formats = new RendererFormats().GetDetails();
            renderer.platform = RestServerUtil.GetPlatform();
            return renderer;
        }

        /// <summary>
        /// Pairs with a server that offered authKey, and installs the server's default driver. A pairing whose
        /// driver could not be installed is kept: the driver is installed again when a job needs it.
        /// </summary>
        public int RegisterMe(string serverDns, string authKey, string defaultDriver, ProxyCredentials credentials, string port, string name, bool isNew)
        {
            PairedMobileServer server = null;
            // Only a new registration rejects a known address. With isNew false the check is
            // skipped, and a further entry is added for the address.
            if (isNew && GetPairedServerbyDNS(serverDns, ref server))
                return Global.GlobalErrors.RENDERER_ALREADY_REGISTERED;

            // Name and port are set before the request is built because describeRenderer reads
            // them. They stay set even when the server refuses.
            rendererName = name;
            restServerPort = port;
            ProxyRenderer request = describeRenderer(new ProxyRenderer(true));
            request.authKey = authKey;
            request.defaultDriver = defaultDriver;
            request.securePrinterUserCredentials = credentials;
            ProxyRenderer response = null;
            int rc = new Rest(serverDns).Register(request, ref response);
            if (rc != Global.GlobalErrors.SUCCESS_OK)
            {
                log.Error("RegisterMe: " + serverDns + " refused the registration: " + rc);
                return rc;
            }

            server = new PairedMobileServer();
            server.ServerDNS = serverDns;
            // The management IP starts as the registration address, so a lookup by either field
            // finds the server.
            server.ServerMgmtIP = serverDns;
            server.AssignedRendererId = response.rendererID;
            server.defaultDriverURI = defaultDriver;
            server.rendererState = RendererState.ACTIVE;
            // The driver is installed only after the server accepted. A null key, for an unknown
            // driver, still leaves the server paired.
            server.defaultDriverKey = processDriver(defaultDriver, true, Global.DUMMY_PORT, false);
            PairedServers.Add(server);
            log.Info("RegisterMe: registered with " + serverDns + " as " + response.rendererID);
            // The pairing is already in memory, so a failed save returns an error even though the
            // renderer is registered with the server and in memory.
            return saveState(Global.GlobalErrors.RENDERER_REGISTERATION_FAILED_PERS_UPDATE);
        }

        /// <summary>
        /// Installs a driver of a server; when that fails, the driver is still recorded so that it is installed
        /// again when needed. Gives the driver's key, null when the server does not know the driver.
        /// </summary>
        private string processDriver(string driverURI, bool isDefault, string port, bool isViaCmd)
        {
            // An empty URI means there is no driver to install, and the caller gets a null key.
            if (String.IsNullOrEmpty(driverURI))
                return null;
            try
            {
                // On success, the key Process returns is used; the fallback below runs only when
                // Process throws.
                return new Driver().Process(driverURI, isDefault, port, isViaCmd);
            }
            catch (Exception e)
            {
                log.Error("processDriver: the driver " + driverURI + " could not be installed now.");
                MyException.DumpException(e);
            }
            try
            {
                MSR_DRIVER info = default(MSR_DRIVER);
                IPPUtil.GetDriverInformation(driverURI, ref info);
                Driver driver;
                // The fallback keys by driver name, so a later failure for the same driver adds a
                // reference to the same entry rather than a second one.
                if (!driverDictionary.TryGetValue(info.driverName, out driver))
                {
                    driver = new Driver();
                    driver.DriverName = info.driverName;
                    driver.driverKey = info.driverName;
                    driver.TimeStamp = info.driverTimestamp;
                    driver.Version = info.driverVersion;
                    driver.isDefault = isDefault;
                    driverDictionary.Add(driver.driverKey, driver);
                }
                // The reference is recorded under the URI the server reported, which is the URI a
                // later DeRefer passes.
                driver.AddRefer(info.driverUriOnRMS);
                return driver.driverKey;
            }
            catch (Exception e)
            {
                log.Error("processDriver: the driver " + driverURI + " is not known.");
                MyException.DumpException(e);
                return null;
            }
        }

        /// <summary>
        /// Registers again with a paired server: its printer agents and drivers are fetched and installed anew,
        /// writing the printer log on the console.
        /// </summary>
        public int retryRegistration(string serverDns)
        {
            PairedMobileServer server = null;
            if (!GetPairedServerbyDNS(serverDns, ref server))
                return Global.GlobalErrors.RENDERER_UNREGISTERATION_FAILED_INVALID_ADDRESS;
            ProxyPrinterList printers = new Rest(server.ServerDNS).GetPrinterAgents(server);
            // A null reply means the server could not be asked, and the default driver is then
            // left untouched.
            if (printers == null)
                return Global.GlobalErrors.RENDERER_PRINTER_INFO_RETRIEVE_FAILURE;

            // An installed default driver is only checked for updates. Otherwise installation is
            // tried again and the new key is stored.
            if (server.defaultDriverKey != null && driverDictionary.ContainsKey(server.defaultDriverKey))
                driverDictionary[server.defaultDriverKey].checkAndInstallDriverUpdates(server.defaultDriverURI, true, Global.DUMMY_PORT);
            else
                server.defaultDriverKey = processDriver(server.defaultDriverURI, true, Global.DUMMY_PORT, true);
            // A null agent list is treated as no agents. Agents the renderer already has but the
            // server left out are kept.
            addPrinters(server, printers.printerAgentList ?? new List<PrinterAgent>(), true);
            return saveState(Global.GlobalErrors.RENDERER_REGISTERATION_FAILED_PERS_UPDATE);
        }

        public int UnRegisterMe(string serverDns, bool isForced)
        {
            PairedMobileServer server = null;
            if (!GetPairedServerbyDNS(serverDns, ref server))
                return Global.GlobalErrors.RENDERER_UNREGISTERATION_FAILED_INVALID_ADDRESS;
            int rc = new Rest(server.ServerDNS).UnRegister(server);
            // With isForced, the server is removed locally even when it refused or could not be
            // reached.
            if (rc != Global.GlobalErrors.SUCCESS_OK && !isForced)
                return rc;
            return removeServer(server);
        }

        public int UnRegisterMeLocally(string serverDns)
        {
            PairedMobileServer server = null;
            if (!GetPairedServerbyDNS(serverDns, ref server))
                return Global.GlobalErrors.RENDERER_UNREGISTERATION_FAILED_INVALID_ADDRESS;
            return removeServer(server);
        }

        public void AutoUnRegisterMe()
        {
            // ToList takes a copy because removeServer deletes from PairedServers while this loop
            // runs.
            foreach (PairedMobileServer server in PairedServers.ToList())
            {
                UnRegisterMe(server.ServerDNS, true);
            }
        }

        /// <summary>
        /// Forgets a server: its printer agents and default driver give up their driver references.
        /// </summary>
        private int removeServer(PairedMobileServer server)
        {
            // Each agent gives back its driver reference and its port. The agent dictionary goes
            // away with the server.
            foreach (PrinterAgent printer in server.PrinterAgentDictionary.Values)
            {
                releasePrinter(printer);
            }
            if (server.defaultDriverKey != null && driverDictionary.ContainsKey(server.defaultDriverKey))
                driverDictionary[server.defaultDriverKey].DeRefer(server.defaultDriverURI);
            PairedServers.Remove(server);
            return saveState(Global.GlobalErrors.RENDERER_UNREGISTERATION_FAILED_PERS_UPDATE);
        }

        /// <summary>
        /// Removes what no paired server needs any more: with no server left, every printer the renderer
        /// installed, its port and the downloaded drivers.
        /// </summary>
        public void cleanupSystem()
        {
            // Cleanup runs only when no server is paired. Otherwise nothing is uninstalled, but
            // the drivers file is still rewritten.
            if (!isServersRegistered())
            {
                foreach (string driverKey in driverDictionary.Keys.ToList())
                {
                    // The renderer's printers are named by driver key, as getRendererPrinter
                    // shows, so each key is uninstalled as a printer name.
                    PrinterSettings.UninstallLocalPrinterEx(driverKey);
                }
                driverDictionary.Clear();
                // The dummy port is the one default-driver printers print to.
                PrinterUtil.removeTCPMONPort(Global.DUMMY_PORT);
                FileUtil.DeleteFilesFromDirectory(Global.DIR_LOC + Global.driversDir);
            }
            rebuildDriversPersistentList();
        }

        public int UpdateRendererStatus(string serverDns, RendererState state)
        {
            PairedMobileServer server = null;
            if (!GetPairedServerbyDNS(serverDns, ref server))
                return Global.GlobalErrors.RENDERER_UPDATE_FAILED_INVALID_ADDRESS;
            // The state is changed in memory before the server is told. If the server fails, the
            // change stays in memory but is not saved.
            server.rendererState = state;
            ProxyRenderer request = describeRenderer(new ProxyRenderer(true));
            request.rendererID = server.AssignedRendererId;
            request.rendererState = state;
            int rc = new Rest(server.ServerDNS).UpdateRenderer(request);
            return rc != Global.GlobalErrors.SUCCESS_OK ? Global.GlobalErrors.RENDERER_STATE_CHANGE_FAILED_AT_SERVER : saveState(Global.GlobalErrors.RENDERER_REGISTERATION_FAILED_PERS_UPDATE);
        }

        /// <summary>
        /// Takes the changes a server made to the renderer and tells the server the renderer's details.
        /// </summary>
        public int Update(ProxyRenderer proxyRenderer, string serverDns, bool hasFormatUpdated)
        {
            PairedMobileServer server = null;
            if (!GetPairedServerbyDNS(serverDns, ref server))
                return Global.GlobalErrors.RENDERER_UPDATE_FAILED_INVALID_ADDRESS;
            // Only a non-empty name from the server replaces the current one.
            if (!String.IsNullOrEmpty(proxyRenderer.rendererName))
                rendererName = proxyRenderer.rendererName;
            ProxyRenderer request = describeRenderer(new ProxyRenderer(true));
            request.rendererID = server.AssignedRendererId;
            request.rendererState = server.rendererState;
            // Formats are sent only when they changed; otherwise the field is set to null.
            if (!hasFormatUpdated)
                request.formats = null;
            int rc = new Rest(server.ServerDNS).UpdateRenderer(request);
            // Unlike UpdateRendererStatus, a server failure returns the server's own code.
            return rc != Global.GlobalErrors.SUCCESS_OK ? rc : saveState(Global.GlobalErrors.RENDERER_REGISTERATION_FAILED_PERS_UPDATE);
        }

        /// <summary>
        /// Tells every paired server the renderer's new connection details (secure mode and port).
        /// </summary>
        public int NotifyAppliance(ProxyRenderer renderer)
        {
            // The loop keeps going after a failure, and the code of the last failing server is
            // returned.
            int result = Global.GlobalErrors.SUCCESS_OK;
            foreach (PairedMobileServer server in PairedServers)
            {
                // The same request object goes to every server with that server's id. A name
                // filled in for the first server stays for the rest.
                renderer.rendererID = server.AssignedRendererId;
                if (String.IsNullOrEmpty(renderer.rendererName))
                    renderer.rendererName = rendererName;
                int rc = new Rest(server.ServerDNS).UpdateRenderer(renderer);
                if (rc != Global.GlobalErrors.SUCCESS_OK)
                {
                    log.Error("NotifyAppliance: " + server.ServerDNS + " was not told of the change: " + rc);
                    result = rc;
                }
            }
            return result;
        }
        #endregion

        #region printers
        /// <summary>
        /// Installs the drivers of printer agents a server assigned and acknowledges them to the server.
        /// </summary>
        public void EnablePrinters(List<PrinterAgent> printers, string serverDns)
        {
            PairedMobileServer server = null;
            // A null list or an unknown server does nothing except log.
            if (printers == null || !GetPairedServerbyDNS(serverDns, ref server))
            {
                log.Error("EnablePrinters: no paired server " + serverDns);
                return;
            }
            // Drivers are installed before the acknowledgement, and the acknowledgement's result
            // is not checked.
            addPrinters(server, printers, false);
            new Rest(server.ServerDNS).AcknowledgePrinters(server, printers, true);
            saveState(Global.GlobalErrors.RENDERER_REGISTERATION_FAILED_PERS_UPDATE);
        }

        private void addPrinters(PairedMobileServer server, List<PrinterAgent> printers, bool isViaCmd)
        {
            foreach (PrinterAgent printer in printers)
            {
                PrinterAgent known;
                // A known agent with the same driver URI is skipped. One with another URI first
                // gives back its old driver reference and port, and is then replaced.
                if (server.PrinterAgentDictionary.TryGetValue(printer.id, out known))
                {
                    if (known.driverURI == printer.driverURI)
                        continue;
                    releasePrinter(known);
                }
                // The agent's IP is the port its driver's printer prints to. A null key means no
                // driver could be resolved, and getRendererPrinter then falls back to the server's
                // default driver.
                printer.DriverKey = processDriver(printer.driverURI, false, printer.IPAddress, isViaCmd);
                server.PrinterAgentDictionary[printer.id] = printer;
            }
        }

        private void releasePrinter(PrinterAgent printer)
        {
            if (!String.IsNullOrEmpty(printer.DriverKey) && driverDictionary.ContainsKey(printer.DriverKey))
                driverDictionary[printer.DriverKey].DeRefer(printer.driverURI);
            PrinterUtil.removeTCPMONPort(printer.IPAddress);
        }

        public void DisablePrinter(string printerName, string serverDns)
        {
            PairedMobileServer server = null;
            PrinterAgent printer;
            if (!GetPairedServerbyDNS(serverDns, ref server) || !server.PrinterAgentDictionary.TryGetValue(printerName, out printer))
            {
                log.Error("DisablePrinter: no printer " + printerName + " of " + serverDns);
                return;
            }
            // The reference and port are released before the agent leaves the dictionary; the
            // server is then told it was removed.
            releasePrinter(printer);
            server.PrinterAgentDictionary.Remove(printerName);
            new Rest(server.ServerDNS).AcknowledgePrinters(server, new List<PrinterAgent> { printer }, false);
            saveState(Global.GlobalErrors.RENDERER_UNREGISTERATION_FAILED_PERS_UPDATE);
        }

        /// <summary>
        /// A printer agent got a new name (its id); its printer and driver stay.
        /// </summary>
        public void RenamePrinters(string oldPrinterName, PrinterAgent renamed, string serverDns)
        {
            PairedMobileServer server = null;
            PrinterAgent printer;
            if (!GetPairedServerbyDNS(serverDns, ref server) || !server.PrinterAgentDictionary.TryGetValue(oldPrinterName, out printer))
            {
                log.Error("RenamePrinters: no printer " + oldPrinterName + " of " + serverDns);
                return;
            }
            // The agent is removed and re-added under its new id because the dictionary is keyed
            // by id, and only the id is taken from renamed. Only the pairings file is written,
            // since no driver changes.
            server.PrinterAgentDictionary.Remove(oldPrinterName);
            printer.id = renamed.id;
            server.PrinterAgentDictionary[printer.id] = printer;
            rebuildPersistentList();
        }
        #endregion

        #region job manager and heartbeat
        public void StartRenderer()
        {
            // Locking this makes StartRenderer and StopRenderer run one at a time.
            lock (this)
            {
                if (jobManagerWaitHandle != null)
                    return;
                // The load results are ignored. An unreadable file leaves the previous or empty
                // state, and the job manager still starts.
                getRegisteredServersList();
                getInstalledDriversList();
                // StopRenderer waits on this handle, for up to THREADS_WAIT_TIMEOUT, after
                // stopping the job manager.
                jobManagerWaitHandle = new ManualResetEvent(false);
                JobManager.Instance.startJobManager(jobManagerWaitHandle);
                heartBeat = new HeartBeatTimer();
                // The heartbeat runs on its own thread with a fresh, already-set event that is not
                // kept here.
                new Thread(heartBeat.start).Start(new ManualResetEvent(true));
                log.Info("StartRenderer: the job manager and the heartbeat are started.");
            }
        }

        public void StopRenderer()
        {
            lock (this)
            {
                if (jobManagerWaitHandle == null)
                    return;
                JobManager.Instance.stopJobManager();
                heartBeat.stopHeartBeat();
                // The wait is bounded, so StopRenderer returns even if the handle is never set.
                jobManagerWaitHandle.WaitOne(Global.TimeConsts.THREADS_WAIT_TIMEOUT);
                jobManagerWaitHandle = null;
                heartBeat = null;
                log.Info("StopRenderer: the job manager and the heartbeat are stopped.");
            }
        }

        public void PauseHeartbeat()
        {
            // heartBeat is read once into a local because StopRenderer can set it to null between
            // the check and the call.
            HeartBeatTimer timer = heartBeat;
            if (timer != null)
                timer.stopHeartBeat();
        }

        public void ResumeHeartbeat()
        {
            HeartBeatTimer timer = heartBeat;
            if (timer != null)
                timer.resumeHeartBeat();
        }
        #endregion
    }
}

/*
 * Holds one print job pulled from a paired mobile server: its metadata, print options, file
 * locations and current state. changeJobState is the guarded state machine: a requested state is
 * applied only from listed predecessor states, under a per-instance lock, and is otherwise logged
 * and ignored. PreProcessing finds the job's printer agent and installs driver updates, then
 * rebuilds the persistent lists. TryLockPrinterAndDriver and ReleasePrinterAndDriver use the same
 * lookup to take and free the agent's lock and its driver's lock. setJobFromProxyJob fills the job
 * from a ProxyJob and resets both retry counters.
 */
using System;
using System.Runtime.Serialization.Json;

namespace iPrntRenderer
{
    public class JobPart
    {
        public string printerId { get; set; }
        public string name { get; set; }
        /// <summary>
        /// Meant to change through changeJobState, but the setter is public and setJobFromProxyJob
        /// assigns it directly, bypassing the transition checks.
        /// </summary>
        public JobState state { get; set; }
        public long submitTime { get; set; }
        public long timestamp { get; set; }
        public PrintOptions printingOptions { get; set; }
        public string email { get; set; }
        public string userId { get; set; }
        public int partId { get; set; }        
        public long jobId { get; set; }
        public string jobURI { get; set; }
        /// <summary>
        /// JobManager treats this as a local file path and deletes it once the job finishes.
        /// </summary>
        public string convertedJobURI { get; set; }
        public string format { get; set; }
        /// <summary>
        /// Also the file name under the jobs directory that JobManager deletes when the job
        /// finishes.
        /// </summary>
        public string docName { get; set; }
        public string sourceMobileServer { get; set; }
        public int errorCode { get; set; }
        public string errorDesc { get; set; }

        static IRendererLog log = RendererLogManager.GetLogger(typeof(JobPart));
        /// <summary>
        /// Per-job lock that makes changeJobState's check of the current state and its assignment
        /// happen as one step when several threads change the same job.
        /// </summary>
        readonly object _locker = new object();
        /// <summary>
        /// While true, JobManager keeps the job in its list even after it reaches a finished state.
        /// </summary>
        public bool postProcessingPending { get; set; }
        /// <summary>
        /// Initialised to Global.MAX_SUBMIT_RETRY_COUNT by setJobFromProxyJob.
        /// </summary>
        public int submitRetryCountLeft { get; set; }
        /// <summary>
        /// Initialised to Global.MAX_CONVERSION_RETRY_COUNT by setJobFromProxyJob.
        /// </summary>
        public int conversionRetryCountLeft { get; set; }
        public JobPart()
        {
            postProcessingPending = false;
        }
        /// <summary>
        /// Looks up the source server by sourceMobileServer, then its printer agent by printerId.
        /// With a known agent it locks the agent first, then the agent's driver, or the server's
        /// default driver when the agent has no DriverKey. With an unknown agent it locks only the
        /// default driver. Returns true in every branch.
        /// </summary>
        public bool TryLockPrinterAndDriver()
        {
            PairedMobileServer pairedMobileServerObj = new PairedMobileServer();
            Renderer.Instance.GetPairedServerbyDNS(this.sourceMobileServer, ref pairedMobileServerObj);
            PrinterAgent printerObj = new PrinterAgent();
            if (pairedMobileServerObj.PrinterAgentDictionary.TryGetValue(this.printerId, out printerObj))
            {
                log.Info("TryAndLockPrinter : Job is meant for PA " + printerObj.id + " and driver : " + printerObj.DriverKey);
                log.Info("TryAndLockPrinter :going to wait " + printerObj.id + " and driver : " + printerObj.DriverKey);
                printerObj.TryAndLock();
                log.Info("TryAndLockPrinter : Lock Acquired for " + printerObj.id + " and driver : " + printerObj.DriverKey);
                if (!String.IsNullOrEmpty(printerObj.DriverKey))
                {
                    Renderer.driverDictionary[printerObj.DriverKey].TryAndLock();
                }
                else
                {
                    Renderer.driverDictionary[pairedMobileServerObj.defaultDriverKey].TryAndLock();
                }
                return true;
            }
            log.Info("convert: Unknown PA: " + this.printerId + " , job processing using default driver");
            Renderer.driverDictionary[pairedMobileServerObj.defaultDriverKey].TryAndLock();
            return true;
        }

        /// <summary>
        /// Repeats TryLockPrinterAndDriver's lookup and branches so the same agent and driver locks
        /// are released; call it only after a matching TryLockPrinterAndDriver.
        /// </summary>
        public void ReleasePrinterAndDriver()
        {
            PairedMobileServer pairedMobileServerObj = new PairedMobileServer();
            Renderer.Instance.GetPairedServerbyDNS(this.sourceMobileServer, ref pairedMobileServerObj);
            PrinterAgent printerObj = new PrinterAgent();
            if (pairedMobileServerObj.PrinterAgentDictionary.TryGetValue(this.printerId, out printerObj))
            {
                log.Info("ReleasePrinter : Releasing PA " + printerObj.id + " and its driver");
                printerObj.Release();
                if (!String.IsNullOrEmpty(printerObj.DriverKey))
                {
                    Renderer.driverDictionary[printerObj.DriverKey].Release();
                }
                else
                {
                    Renderer.driverDictionary[pairedMobileServerObj.defaultDriverKey].Release();
                }
            }
            else
            {
                Renderer.driverDictionary[pairedMobileServerObj.defaultDriverKey].Release();
            }
        }
        /// <summary>
        /// Each case lists the states a target can be reached from. For example, a CONVERTING job
        /// asked for CONVERTED becomes CONVERTED, but a CREATED job asked for CONVERTED stays
        /// CREATED and an error is logged. A target with no case, such as INVALID, is ignored
        /// without a log.
        /// </summary>
        public void changeJobState(JobState inJobState)
        {
            lock (_locker)
            {
                switch (inJobState)
                {
                    case JobState.CREATED:

                        // Reachable from CONVERTING, which puts a job back in line: JobManager's
                        // loop sends any CREATED job to the converter again.
                        if ((this.state == JobState.WAITING) || (this.state == JobState.INVALID) || (this.state == JobState.CONVERTING))
                            this.state = JobState.CREATED;
                        else
                            log.Error("changeJobState() : Invalid state change to CREATED from:" + this.state.ToString());
                        break;


                    case JobState.WAITING:
                        if (this.state == JobState.CREATED)
                            this.state = JobState.WAITING;
                        else
                            log.Error("changeJobState() : Invalid state change to WAITING from:" + this.state.ToString());
                        break;

                    case JobState.SUBMITTING:
                        // Converted and conversion-failed jobs both pass through SUBMITTING;
                        // JobManager sets it before starting the upload or status thread.
                        if ((this.state == JobState.CONVERTED) || (this.state == JobState.CONVERSION_FAILED))
                            this.state = JobState.SUBMITTING;
                        else
                            log.Error("changeJobState() : Invalid state change to SUBMITTING from:" + this.state.ToString());
                        break;

                    case JobState.SUBMITTED:
                        // CONVERTED may go straight to SUBMITTED without passing through
                        // SUBMITTING.
                        if ((this.state == JobState.SUBMITTING) || (this.state == JobState.CONVERTED))
                            this.state = JobState.SUBMITTED;
                        else
                            log.Error("changeJobState() : Invalid state change to SUBMITTED from:" + this.state.ToString());
                        break;

                    case JobState.SUBMITTED_CONVERSION_FAILED:
                        if ((this.state == JobState.SUBMITTING) || (this.state == JobState.CONVERSION_FAILED))
                            this.state = JobState.SUBMITTED_CONVERSION_FAILED;
                        else
                            log.Error("changeJobState() : Invalid state change to SUBMITTED_CONVERSION_FAILED from:" + this.state.ToString());
                        break;


                    case JobState.CONVERTING:
                        if ((this.state == JobState.CREATED) || (this.state == JobState.WAITING))
                            this.state = JobState.CONVERTING;
                        else
                            log.Error("changeJobState() : Invalid state change to CONVERTING from:" + this.state.ToString());
                        break;

                    case JobState.CONVERTED:
                        // SUBMITTING can return to CONVERTED, which lets JobManager start the
                        // upload again on a later pass.
                        if ((this.state == JobState.CONVERTING) || (this.state == JobState.SUBMITTING))
                            this.state = JobState.CONVERTED;
                        else
                            log.Error("changeJobState() : Invalid state change to CONVERTED from:" + this.state.ToString());
                        break;

                    case JobState.CONVERSION_FAILED:
                        // Conversion can also fail from CREATED or WAITING, before CONVERTING is
                        // ever reached.
                        if ((this.state == JobState.CONVERTING) || (this.state == JobState.SUBMITTING) || (this.state == JobState.CREATED) || (this.state == JobState.WAITING))
                            this.state = JobState.CONVERSION_FAILED;
                        else
                            log.Error("changeJobState() : Invalid state change to CONVERSION_FAILED from :" + this.state.ToString());
                        break;


                    case JobState.SUBMIT_FAILED:
                        // Of the finished states that JobManager removes, only SUBMIT_FAILED can
                        // be reached straight from CREATED.
                        if ((this.state == JobState.SUBMITTING) || (this.state == JobState.CONVERTED) || (this.state == JobState.CONVERSION_FAILED) || (this.state == JobState.CREATED))
                            this.state = JobState.SUBMIT_FAILED;
                        else
                            log.Error("changeJobState() : Invalid state change to SUBMIT_FAILED from:" + this.state.ToString());
                        break;
                    case JobState.SUBMIT_FAILED_CONVERSION_FAILED:
                        // Reachable from CONVERSION_FAILED directly, not only after SUBMITTING.
                        if ((this.state == JobState.SUBMITTING) || (this.state == JobState.CONVERSION_FAILED))
                            this.state = JobState.SUBMIT_FAILED_CONVERSION_FAILED;
                        else
                            log.Error("changeJobState() : Invalid state change to SUBMIT_FAILED_CONVERSION_FAILED from:" + this.state.ToString());
                        break;




                } /* End switch */
            }
        }

        /// <summary>
        /// Copies the job fields, including state, by plain assignment, so changeJobState's checks
        /// do not apply. The two retry counters are not copied but reset to the Global maximums.
        /// </summary>
        public void setJobFromProxyJob(ProxyJob proxyJobIn)
        {
            printerId = proxyJobIn.printerId;
            name = proxyJobIn.name;
            state = proxyJobIn.state;
            submitTime = proxyJobIn.submitTime;
            timestamp = proxyJobIn.timestamp;
            printingOptions = proxyJobIn.printingOptions;
            email = proxyJobIn.email;
            userId = proxyJobIn.userId;
            partId = proxyJobIn.partId;
            jobId = proxyJobIn.jobId;
            jobURI = proxyJobIn.jobURI;
            convertedJobURI = proxyJobIn.convertedJobURI;
            format = proxyJobIn.format;
            docName = proxyJobIn.docName;
            sourceMobileServer = proxyJobIn.sourceMobileServer;
            errorCode = proxyJobIn.errorCode;
            errorDesc = proxyJobIn.errorDesc;
            submitRetryCountLeft = Global.MAX_SUBMIT_RETRY_COUNT;
            conversionRetryCountLeft = Global.MAX_CONVERSION_RETRY_COUNT;            
        }
        /// <summary>
        /// Does nothing when no paired server matches sourceMobileServer. For a known agent,
        /// checkAssociatationChange returns a driver URI: a non-empty one updates the agent's own
        /// driver with the agent's IP address, and an empty one updates the server's default driver
        /// with the dummy port. An unknown agent also gets the default driver update. Failures and
        /// exceptions are only logged, so the caller goes on as if preprocessing had succeeded.
        /// </summary>
        public void PreProcessing()
        {
            
            /* Lets find the mobile server to which this job needs to be submitted and check if the driver needs update 
             * as per the job's PA
             * 
             */
            try
            {
                PairedMobileServer pairedMobileServerObj = new PairedMobileServer();
                if (Renderer.Instance.GetPairedServerbyDNS(this.sourceMobileServer, ref pairedMobileServerObj))
                {
                    PrinterAgent printerObj = new PrinterAgent();
                    if (pairedMobileServerObj.PrinterAgentDictionary.TryGetValue(this.printerId, out printerObj))
                    {
                        string driverURI = printerObj.checkAssociatationChange(pairedMobileServerObj);
                        log.Info("driverURI is :" + driverURI);
                        if (!String.IsNullOrEmpty(driverURI))
                        {
                            Renderer.driverDictionary[printerObj.DriverKey].checkAndInstallDriverUpdates(driverURI, false, printerObj.IPAddress);
                        }
                        else
                        {
                            Renderer.driverDictionary[pairedMobileServerObj.defaultDriverKey].checkAndInstallDriverUpdates(pairedMobileServerObj.defaultDriverURI, true, Global.DUMMY_PORT);
                        }
                    }
                    else
                    {
                        Renderer.driverDictionary[pairedMobileServerObj.defaultDriverKey].checkAndInstallDriverUpdates(pairedMobileServerObj.defaultDriverURI, true, Global.DUMMY_PORT);
                    }
                    /*
                     * Lets rebuild the persistent driver list 
                     */
                    Renderer rendererInstance = Renderer.Instance;
                    // The second rebuild runs only if the first succeeds, because &&
                    // short-circuits; either failure logs the same message.
                    if (rendererInstance.rebuildPersistentList() && rendererInstance.rebuildDriversPersistentList())
                    {
                        log.Info("JobPart.PreProcessing : added successfully with persistentent list");
                    }
                    else
                    {
                        log.Fatal("Jobpart.PreProcessing : couldn't successfully with persistentent list");
                    }
                }
                
            }
            catch (Exception e)
            {
                log.Warn("Jobpart.PreProcessing : Faced an exception during postprocessing");
                MyException.DumpException(e);
            }

        }

    }
}

/*
 * Runs the renderer's job life cycle through a single instance. startJobManager starts a
 * management thread that loops until stopJobManager sets the static stop flag. Each pass signals
 * the watchdog service and checks health. It then walks the shared JobList under its lock: CREATED
 * jobs go to the converter, and CONVERTED or CONVERSION_FAILED jobs get background threads after
 * moving to SUBMITTING. When nothing was sent for conversion and no pull is running,
 * JobPullThreadFn runs on a new thread to fetch one job. After a sleep, finished jobs have their
 * files deleted and are removed; on exit the jobs directory is cleared and the caller's wait
 * handle is set.
 */
using System;
using System.Threading;
using System.IO;
using System.Collections.Generic;

namespace iPrntRenderer
{
    public sealed class JobManager
    {
        static IRendererLog log =
                RendererLogManager.GetLogger(typeof(JobManager));
        /// <summary>
        /// Shared by the management thread and the pull thread; additions, the scan and removals
        /// here all take lock(JobList).
        /// </summary>
        static List<JobPart> JobList = new List<JobPart>();
        private static readonly JobManager _instance = new JobManager();
        private Renderer rendererObj = Renderer.Instance;
        /// <summary>
        /// Static and checked only at the top of each loop pass, so a stop takes effect after the
        /// current pass, including its sleep and cleanup, has finished.
        /// </summary>
        private static bool stopJobManagerThread = false;
        /// <summary>
        /// Supplied by startJobManager and set as the last step of JobManagementThreadFn, so the
        /// caller can wait for shutdown to complete; it is null until startJobManager runs.
        /// </summary>
        ManualResetEvent JobManagerWaithandle;
        /// <summary>
        /// True while JobPullThreadFn runs; the management loop reads it to decide whether to start
        /// another pull thread. It is reset on every exit path, including the no-server return and
        /// both exception handlers.
        /// </summary>
        private bool jobPullInProgress;


        /// <summary>
        /// Private, so _instance is the only JobManager.
        /// </summary>
        private JobManager()
        {
        }
        public static JobManager Instance
        {
            get
            {
                return _instance;
            }
        }
        /// <summary>
        /// Pulls at most one job. It asks the Renderer for the next paired server, requests a job
        /// only while the list is below Global.JOB_PULL_LIMIT, and on success prepares the job and
        /// appends it to JobList. Exceptions are logged and swallowed, so the thread always ends
        /// with jobPullInProgress false.
        /// </summary>
        public void JobPullThreadFn()
        {
            jobPullInProgress = true;
            try
            {
                log.Debug("JobPullThreadFn: JobManagementThread : Going to pull a job");
                // Filled by GetNextJob through ref; discarded when no job comes back.
                JobPart inJob = new JobPart();
                
                Renderer rendObj = Renderer.Instance;
                PairedMobileServer pairedMobileServerObj = rendObj.getNextPairedServerforJobPull();
                
                if(null == pairedMobileServerObj)
                {
                    log.Debug("JobPullThreadFn: no active server");
                    jobPullInProgress = false;
                    return;
                }
                Rest rClient = new Rest(pairedMobileServerObj.ServerDNS);
                // Because && short-circuits, once Count has reached the limit the server is not
                // contacted at all, and the else branch logs the same message as a failed request.
                if (JobList.Count < Global.JOB_PULL_LIMIT && rClient.GetNextJob(pairedMobileServerObj, ref inJob))
                {
                    // A successful pull resets the server's status counter to the active value.
                    pairedMobileServerObj.ServerStatusCount = Global.MobileServerStatusConst.ACTIVE_SERV_COUNT;

                    log.Info("JobPullThreadFn: Got a job" + inJob.docName + " successfully with format :" + inJob.format);
                    // The job must reach CREATED for the management loop to act on it;
                    // changeJobState allows this only from WAITING, INVALID or CONVERTING,
                    // otherwise it logs and leaves the state as it is.
                    inJob.changeJobState(JobState.CREATED);
                    inJob.PreProcessing();
                    log.Info("JobPullThreadFn: Job designated PA is:" + inJob.printerId);
                    string rendererPrinterName = "";
                    string rendererPort = "";
                    // The printer and port mapped from the job's printerId are stored on the job's
                    // printing options.
                    pairedMobileServerObj.getRendererPrinter(inJob.printerId, out rendererPrinterName, out rendererPort);
                    inJob.printingOptions.rendererPrinter = rendererPrinterName;
                    inJob.printingOptions.rendererPort = rendererPort;
                    log.Info("JobPullThreadFn: Selected  renderer printer for this job is:" + inJob.printingOptions.rendererPrinter + "with port:" + inJob.printingOptions.rendererPort);
                    // Added only after state change, preprocessing and printer selection, so the
                    // management loop never sees a partly prepared job.
                    lock (JobList)
                    {
                        JobList.Add(inJob);
                    }

                    log.Debug("JobPullThreadFn: one job added");
                }
                else
                {
                    log.Debug("JobPullThreadFn: Couldnt get the job from server");
                }
            }
            catch (System.OutOfMemoryException e)
            {
                log.Error("Couldn't allocate memory for pulling a new job. might try later");
                MyException.DumpException(e);
            }
            catch (Exception e)
            {
                log.Error("Got some exception while pulling a new job. might try later");
                MyException.DumpException(e);
            }
            
            jobPullInProgress = false;
        }
        /// <summary>
        /// Reloads converters and empties the jobs directory before looping, so files left from an
        /// earlier run are dropped. Each pass follows a fixed order: watchdog signal, health check,
        /// state dispatch under the lock, optional pull, sleep, then cleanup under the lock.
        /// </summary>
        public void JobManagementThreadFn()
        {
           ConverterManager converterManagerObj = ConverterManager.Instance;
            converterManagerObj.reloadConverter();

            //performincg initial directory cleanup for uncleared jobs
            FileUtil.DeleteFilesFromDirectory(Global.DIR_LOC + Global.jobsDir);
            while (!stopJobManagerThread)
            {
                //Keep on resending singal to service watchdog
                ServiceUtil.SendCustomSignalToService(Global.WatchDogServiceName, (int)Global.ServiceCustomCommands.JOBMGR_RUNNING_OK);

                // Set when any CREATED job is handed to the converter in this pass; it then
                // suppresses pulling a new job until a later pass.
                bool jobSentForConversion = false;

                log.Debug("JobManagementThreadFn: check MSR health ");
                // A nonzero result means unhealthy: the heartbeat is paused and the pass ends
                // after one wait, so no jobs are dispatched, pulled or cleaned up until health
                // returns.
                if (ValidationUtil.checkMSRHealth() != 0)
                {
                    log.Error("WinRenderer is not in good health, lets pause the hearbeat for now");
                    rendererObj.PauseHeartbeat();
                    log.Fatal("Exiting");
                    System.Threading.Thread.Sleep(Global.TimeConsts.JOBMGR_WAIT);
                    continue;
                }
                log.Debug("Lets resume heartbeat if paused earlier");
                // Called on every healthy pass, so a heartbeat paused by an earlier unhealthy pass
                // starts again.
                rendererObj.ResumeHeartbeat();
                /* Get the job from the list */
                log.Debug("JobManagementThreadFn: Apps valid");
                // Holding the lock for the whole scan keeps JobPullThreadFn from adding a job
                // during enumeration, which would make the foreach throw.
                lock (JobList)
                {
                    foreach (JobPart jobObj in JobList)
                    {
                        log.Info("JobManagementThreadFn: job Name " + jobObj.docName + " job state " + jobObj.state.ToString());
                        // INVALID jobs are skipped; jobs in states not tested below, such as
                        // CONVERTING, WAITING or SUBMITTING, also pass through untouched until
                        // another thread changes them.
                        if (jobObj.state == JobState.INVALID)
                            continue;
                        if (jobObj.state == JobState.CREATED)
                        {
                            log.Info("JobManagementThreadFn: job in ready state, lets try to convert it");
                            /* invoke the converter for conversion */
                            try
                            {
                                // Set before convert, so even a conversion that throws still
                                // blocks a new pull in this pass.
                                jobSentForConversion = true;
                                converterManagerObj.convert(jobObj);
                            }
                            catch (Exception e)
                            {
                                log.Error("Exception while trying to convert job : " + jobObj.jobId.ToString());
                                MyException.DumpException(e);
                            }
                            continue;
                        }
                        if (jobObj.state == JobState.CONVERTED)
                        {
                            try
                            {
                                log.Info("JobManagementThreadFn: job in converted state, lets submit it");
                                // Moving to SUBMITTING before the thread starts keeps later passes
                                // from starting a second upload for the same job.
                                jobObj.changeJobState(JobState.SUBMITTING);
                                ConverteredJobPushThreadHelper converterJobPushThreadHelperObj = new ConverteredJobPushThreadHelper(jobObj);
                                Thread converteredJobPushThread = new Thread(converterJobPushThreadHelperObj.ConverteredJobPushThreadFn);
                                converteredJobPushThread.Start();
                            }
                            catch (OutOfMemoryException e)
                            {
                                log.Error("Couldn't allocate memory while starting Job Upload thread. might try later");
                                MyException.DumpException(e);
                            }
                            catch (Exception e)
                            {
                                log.Error("Got some exception while starting Job Upload thread. might try later");
                                MyException.DumpException(e);
                            }
                            continue;
                        }

                        if (jobObj.state == JobState.CONVERSION_FAILED)
                        {
                            try
                            {
                                log.Warn("JobManagementThreadFn: job in conversion_failed state, lets submit he status");
                                // Same guard as for CONVERTED jobs: once SUBMITTING, later passes
                                // do not start another status thread for this job.
                                jobObj.changeJobState(JobState.SUBMITTING);
                                FailedJobStatusThreadHelper failedJobStatusThreadHelperObj = new FailedJobStatusThreadHelper(jobObj);
                                Thread failedJobStatusThread = new Thread(failedJobStatusThreadHelperObj.FailedJobStatusThreadFn);
                                failedJobStatusThread.Start();
                            }
                            catch (System.OutOfMemoryException e)
                            {
                                log.Error("Couldn't allocate memory while starting Failed Job status thread. might try later");
                                MyException.DumpException(e);
                            }
                            catch (Exception e)
                            {
                                log.Error("Got some exception while starting Failed Job status thread. might try later");
                                MyException.DumpException(e);
                            }
                            continue;
                        }

                    }
                }
                // A pull starts only when this pass converted nothing and the previous pull has
                // finished; health is checked again because it may have changed during the scan.
                if (jobSentForConversion == false && jobPullInProgress == false)
                {
                    if (ValidationUtil.checkMSRHealth() == 0)
                    {
                        try
                        {
                            // Runs on its own thread so a slow server request does not stall the
                            // loop; the flag it sets is checked on later passes.
                            Thread newJobGetter = new Thread(new ThreadStart(this.JobPullThreadFn));
                            newJobGetter.Start();
                            rendererObj.ResumeHeartbeat();
                        }
                        catch (System.OutOfMemoryException e)
                        {
                            log.Error("Couldn't allocate memory while starting job download thread. might try later");
                            MyException.DumpException(e);
                        }
                        catch (Exception e)
                        {
                            log.Error("Got some exception while starting job download thread. might try later");
                            MyException.DumpException(e);
                        }
                    }
                    else
                    {
                        log.Error("JobManagementThreadFn: Win Renderer is not in good health, Will not pull job.");
                        rendererObj.PauseHeartbeat();
                    }
                }
                // Paces the loop and gives converter and upload threads time to reach a finished
                // state before the cleanup below.
                System.Threading.Thread.Sleep(Global.TimeConsts.JOBMGR_WAIT);

                /* if submitted job is there , delete it now */
                lock (JobList)
                {
                    // Walks backwards so RemoveAt(i) does not shift the indexes still to be
                    // visited.
                    for (int i = JobList.Count - 1; i >= 0; i--)
                    {
                        // Only these four finished states are removed; a finished job still
                        // flagged postProcessingPending stays for a later pass.
                        if (JobList[i].state == JobState.SUBMITTED || JobList[i].state == JobState.SUBMIT_FAILED || JobList[i].state == JobState.SUBMITTED_CONVERSION_FAILED || JobList[i].state == JobState.SUBMIT_FAILED_CONVERSION_FAILED)
                        {
                            if (JobList[i].postProcessingPending == true)
                            {
                                log.Info("JobManagementThreadFn: job is in post processing state, lets skip it for now.");
                                continue;
                            }
                            log.Info("JobManagementThreadFn: job in submitted state, lets delete it fom queue.");
                            log.Info("JobManagementThreadFn: job Name " + JobList[i].docName + " job state " + JobList[i].state.ToString());                            
                            // The downloaded file is expected under the jobs directory with the
                            // job's docName as file name.
                            string localPath = Global.DIR_LOC + Global.jobsDir + JobList[i].docName;

                            try
                            {
                                // IsInsideFolder confirms the resolved path lies under the jobs
                                // directory; a docName such as ..\other.pdf resolves outside it,
                                // so that file is left in place while the job is still removed.
                                if (IsInsideFolder(localPath, Global.DIR_LOC + Global.jobsDir) && System.IO.File.Exists(localPath))
                                {
                                    try
                                    {
                                        System.IO.File.Delete(localPath);
                                    }
                                    catch (Exception e)
                                    {
                                        log.Error("JobManagementThreadFn Encountered an Exception while deleting file {0}", localPath);
                                        MyException.DumpException(e);
                                    }
                                }

                                // convertedJobURI is treated as a local file path and deleted only
                                // when it is set and the file exists.
                                if ((null != JobList[i].convertedJobURI) && (System.IO.File.Exists(JobList[i].convertedJobURI)))
                                {
                                    try
                                    {
                                        System.IO.File.Delete(JobList[i].convertedJobURI);
                                    }
                                    catch (Exception e)
                                    {
                                        log.Error("JobManagementThreadFn Encountered an Exception while deleting file {0}", JobList[i].convertedJobURI);
                                        MyException.DumpException(e);
                                    }
                                }
                                //finally removing job
                                JobList.RemoveAt(i);

                            }
                            catch (System.IO.IOException e)
                            {
                                // Reaching either handler skips RemoveAt, so the job stays in the
                                // list and its cleanup is tried again on the next pass.
                                log.Error("JobManagementThreadFn: Encountered a IO Exception while deleting files {0} and {1}  of format {2}", localPath, JobList[i].convertedJobURI, JobList[i].format);
                                MyException.DumpException(e);
                            }
                            catch (System.Exception e)
                            {
                                log.Error("JobManagementThreadFn Encountered a Generic Exception while deleting files {0} and {1} ", localPath, JobList[i].convertedJobURI);
                                MyException.DumpException(e);
                            }
                        }
                    }
                }
            }

            /*
             * Lets send a stop signal to service monitor so that it doesnt restart me
             */
            ServiceUtil.SendCustomSignalToService(Global.WatchDogServiceName, (int)Global.ServiceCustomCommands.JOBMGR_STOPPED);
            //performincg cleanup for jobs dir
            FileUtil.DeleteFilesFromDirectory(Global.DIR_LOC + Global.jobsDir);

            converterManagerObj.stopConverter();
            // Set only after the watchdog has been told of the stop, the jobs directory has been
            // emptied and the converters have stopped, so a waiter resumes after shutdown is
            // complete.
            JobManagerWaithandle.Set();

        }

        /// <summary>
        /// Resolves both paths to absolute form and compares prefixes ignoring case. The separator
        /// appended to the base keeps a sibling such as jobs2\a.pdf from matching base jobs. Any
        /// exception, for example from GetFullPath on invalid characters, yields false, which keeps
        /// the file from being deleted.
        /// </summary>
        private static bool IsInsideFolder(string path, string baseDir)
        {
            try
            {
                string fullBase = Path.GetFullPath(baseDir);
                if (!fullBase.EndsWith(Path.DirectorySeparatorChar.ToString()))
                    fullBase += Path.DirectorySeparatorChar;
                string fullPath = Path.GetFullPath(path);
                return fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Builds a job with fixed print options and passes it straight to the converter, bypassing
        /// the job list, state changes, preprocessing and printer selection.
        /// </summary>
        public void testConversion()
        {
            JobPart job = new JobPart();
            job.printingOptions = new PrintOptions();
            job.printingOptions.color = false;
            job.printingOptions.duplex = true;
            job.printingOptions.landscapeMode = true;
            job.printingOptions.pageRange = "1-3";
            job.docName = "LLD.pdf";
            ConverterManager converterManagerObj = ConverterManager.Instance;
            converterManagerObj.convert(job);
        }

        /// <summary>
        /// HandleState must be a ManualResetEvent, or the cast throws. The handle is reset so
        /// waiters block until the management thread finishes, and the stop flag is cleared before
        /// the thread starts so an earlier stop does not end it at once.
        /// </summary>
        public void startJobManager(Object HandleState)
        {
            JobManagerWaithandle = (ManualResetEvent)HandleState;

            log.Info("startJobManager: starting.... JobManager");
            JobManagerWaithandle.Reset();
            /* Create a thread which will take care of the Job life cycle */
            stopJobManagerThread = false;
            Thread newWorker = new Thread(new ThreadStart(this.JobManagementThreadFn));

            newWorker.Start();
        }
        /// <summary>
        /// Only sets the flag and returns; the loop sees it at the start of its next pass, and
        /// completion is signalled through the handle given to startJobManager.
        /// </summary>
        public void stopJobManager()
        {
            log.Info("stopJobManager: stopping.... JobManager");
            stopJobManagerThread = true;
        }

    }
}

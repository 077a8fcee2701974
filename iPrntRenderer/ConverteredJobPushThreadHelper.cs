/*
 * Pushes one converted job back to the mobile server it came from, then moves the job to its next
 * state based on the outcome. The paired server for the job's source is looked up first. Only a
 * job still in SUBMITTING is sent, together with that server's assigned renderer id. Success marks
 * the job SUBMITTED. Transient failures return it to CONVERTED for another try until its retry
 * count runs out. An unknown job or a missing file ends it at once.
 */
using System;

namespace iPrntRenderer
{
    public class ConverteredJobPushThreadHelper
    {
        /* Logger object for logging.. */
        private static IRendererLog log = RendererLogManager.GetLogger(typeof(ConverteredJobPushThreadHelper));

        /*
         * job part.
         */
        private JobPart jobToProc;

        public ConverteredJobPushThreadHelper(JobPart job)
        {
            jobToProc = job;
        }

        /// <summary>
        /// Runs as a thread body; it returns nothing and leaves the outcome only in the job's
        /// state.
        /// </summary>
        public void ConverteredJobPushThreadFn()
        {
            try
            {
                log.Debug("ConverteredJobPushThreadFn: started");

                PairedMobileServer assignedServer = new PairedMobileServer();

                Renderer.Instance.GetPairedServerbyDNS(jobToProc.sourceMobileServer, ref assignedServer);


                // When no paired server is found, the job becomes SUBMIT_FAILED. That also makes
                // the SUBMITTING check below fail, so nothing is sent.
                if (!Renderer.Instance.GetPairedServerbyDNS(jobToProc.sourceMobileServer, ref assignedServer) || assignedServer == null)
                {
                    jobToProc.changeJobState(JobState.SUBMIT_FAILED);
                }

                Rest rest = new Rest(jobToProc.sourceMobileServer);

                /*
                 * Check if the job is in submittinq state.
                 */
                if (jobToProc.state == JobState.SUBMITTING)
                {
                    int retVal = rest.SubmitConvertedJob(jobToProc, assignedServer.AssignedRendererId);

                    // JOB_MANAGER_UNKNOWN_JOB and FILE_NOT_FOUND_ERROR are final outcomes; any
                    // other non-OK code is treated as a retryable failure.
                    if (retVal == Constants.ERR_OK)
                    {
                        jobToProc.changeJobState(JobState.SUBMITTED);
                        log.Debug("ConverteredJobPushThreadFn: converted job submitted successfully. Job Name:" +
                            jobToProc.docName + " Job ID :" + jobToProc.jobId);
                    }
                    else if (retVal == Global.GlobalErrors.JOB_MANAGER_UNKNOWN_JOB)
                    {
                        log.Error("ConverteredJobPushThreadFn: Failed to submit converted job. Server didn't recongnize the job, lets make the job junk. Job Name:" +
                            jobToProc.docName + " Job ID :" + jobToProc.jobId);
                        jobToProc.changeJobState(JobState.SUBMIT_FAILED);
                    }
                    else if (retVal == Global.GlobalErrors.FILE_NOT_FOUND_ERROR)
                    {
                        log.Error("ConverteredJobPushThreadFn: Failed to submit converted job. Couldn't locate converted file. Job Name:" +
                            jobToProc.docName + " Job ID :" + jobToProc.jobId);
                        jobToProc.changeJobState(JobState.CONVERSION_FAILED);
                    }
                    else
                    {
                        log.Error("ConverteredJobPushThreadFn: Failed to submit converted job. Job Name:" +
                            jobToProc.docName + " Job ID :" + jobToProc.jobId);

                        // The count is decremented before the test. With 2 left, the first failure
                        // leaves 1 and returns the job to CONVERTED; the second failure reaches 0
                        // and marks the job CONVERSION_FAILED.
                        if (--jobToProc.submitRetryCountLeft == 0)
                        {
                            log.Error("ConverteredJobPushThreadFn: Enough tries submit converteded job, lets mark it as failed. Job Name:" +
                                jobToProc.docName + " Job ID :" + jobToProc.jobId);
                            jobToProc.changeJobState(JobState.CONVERSION_FAILED);
                        }
                        else
                        {
                            log.Error("ConverteredJobPushThreadFn: Will give it another try.");
                            jobToProc.changeJobState(JobState.CONVERTED);
                        }

                    }
                }
            }
            catch (OutOfMemoryException e)
            {
                log.Error("Couldn't allocate memory while pushing the converted job back to server. will try later");
                MyException.DumpException(e);
                // Out-of-memory does not use up a retry: a job still in SUBMITTING simply goes
                // back to CONVERTED.
                if (jobToProc.state == JobState.SUBMITTING)
                {
                    jobToProc.changeJobState(JobState.CONVERTED);
                }
            }
            catch (Exception e)
            {
                log.Error("Got some exception while pushing the converted job back to server. will try later");
                MyException.DumpException(e);

                // Any other exception counts as a failed attempt only while the job is still
                // SUBMITTING. A job that has already moved on, for example to SUBMITTED, keeps its
                // state.
                if (jobToProc.state == JobState.SUBMITTING)
                {
                    log.Error("ConverteredJobPushThreadFn: Failed to submit converted job. Job Name:" +
                            jobToProc.docName + " Job ID :" + jobToProc.jobId);

                    if (--jobToProc.submitRetryCountLeft == 0)
                    {
                        log.Error("ConverteredJobPushThreadFn: Enough tries submit converted job, lets mark it as failed. Job Name:" +
                            jobToProc.docName + " Job ID :" + jobToProc.jobId);
                        // Unlike the error-code path above, running out of retries here ends as
                        // SUBMIT_FAILED rather than CONVERSION_FAILED.
                        jobToProc.changeJobState(JobState.SUBMIT_FAILED);
                    }
                    else
                    {
                        log.Error("ConverteredJobPushThreadFn: Will give it another try.");
                        jobToProc.changeJobState(JobState.CONVERTED);
                    }
                }
            }
        }
    }
}

/*
 * Reports to the job's mobile server that conversion of one job part failed; it is meant to run as
 * a thread body, with one helper per JobPart. Under a lock on the job, a part in SUBMITTING state
 * is moved to CONVERSION_FAILED and its status is sent through Rest. A success or an unknown-job
 * reply ends it in SUBMITTED_CONVERSION_FAILED. Other failed replies and general exceptions use up
 * submitRetryCountLeft, ending in SUBMIT_FAILED_CONVERSION_FAILED at zero and otherwise leaving
 * CONVERSION_FAILED for a later try. An out-of-memory error only puts the state back, without
 * using a try.
 */
using System;

namespace iPrntRenderer
{
    public class FailedJobStatusThreadHelper
    {
        /* Logger object for logging.. */
        private static IRendererLog log = RendererLogManager.GetLogger(typeof(FailedJobStatusThreadHelper));

        /*
        * job part.
        */
        private JobPart jobToProc;

        public FailedJobStatusThreadHelper(JobPart job)
        {
            jobToProc = job;
        }

        /// <summary>
        /// The lock is taken on the JobPart itself, so helpers working on the same part run one
        /// after another.
        /// </summary>
        public void FailedJobStatusThreadFn()
        {
            /* Take a lock on this object to avoid conncurrent access. */
            lock (jobToProc)
            {
                try
                {
                    log.Debug("FailedJobStatusThreadFn: started");

                    PairedMobileServer assignedServer = new PairedMobileServer();

                    // When no paired server matches the job's source, the job is moved toward
                    // SUBMIT_FAILED_CONVERSION_FAILED. The send below still runs, but only if the
                    // state is still SUBMITTING.
                    if (!Renderer.Instance.GetPairedServerbyDNS(jobToProc.sourceMobileServer, ref assignedServer) || assignedServer == null)
                    {
                        jobToProc.changeJobState(JobState.SUBMIT_FAILED_CONVERSION_FAILED);
                    }

                    // The REST client is aimed at the server the job came from.
                    Rest rest = new Rest(jobToProc.sourceMobileServer);

                    /*
                     * Check if the job is in submittinq state.
                     */
                    if (jobToProc.state == JobState.SUBMITTING)
                    {
                        // The state changes before sending, so an exception thrown by the send
                        // finds CONVERSION_FAILED, which the general catch handles.
                        jobToProc.changeJobState(JobState.CONVERSION_FAILED);

                        // The status is sent along with the renderer id that the paired server
                        // assigned.
                        int retVal = rest.SubmitJobStatus(jobToProc, assignedServer.AssignedRendererId);

                        if (retVal == Constants.ERR_OK)
                        {
                            jobToProc.changeJobState(JobState.SUBMITTED_CONVERSION_FAILED);
                            log.Debug("FailedJobStatusThreadFn: status of conversion failed job submitted successfully. Job Name:" +
                                jobToProc.docName + " Job ID :" + jobToProc.jobId);
                        }
                        else if (retVal == Global.GlobalErrors.JOB_MANAGER_UNKNOWN_JOB)
                        {
                            log.Error("FailedJobStatusThreadFn: Failed to submit status of conversion failed job. Server didn't recongnize the job, lets make the job junk. Job Name:" +
                                jobToProc.docName + " Job ID :" + jobToProc.jobId);
                            // The server will not recognise the job on a retry either, so the part
                            // is closed as if the submission had succeeded.
                            jobToProc.changeJobState(JobState.SUBMITTED_CONVERSION_FAILED);
                        }
                        else
                        {
                            log.Error("FailedJobStatusThreadFn: Failed to submit status of conversion failed job. Job Name:" +
                                jobToProc.docName + " Job ID :" + jobToProc.jobId);

                            // The counter is decremented before the test. For example, with 3
                            // tries left, the first two failures leave it in CONVERSION_FAILED for
                            // another pass, and the third brings it to 0, which makes the failure
                            // final.
                            if (--jobToProc.submitRetryCountLeft == 0)
                            {
                                log.Error("FailedJobStatusThreadFn: Enough tries submit converteded job, lets mark it as failed. Job Name:" +
                                    jobToProc.docName + " Job ID :" + jobToProc.jobId);
                                jobToProc.changeJobState(JobState.SUBMIT_FAILED_CONVERSION_FAILED);
                            }
                        }
                    }
                }
                catch (OutOfMemoryException e)
                {
                    log.Error("Couldn't allocate memory while sending failed job status, will try later");
                    MyException.DumpException(e);
                    // An out-of-memory error does not use up a try; the state is only put back so
                    // that a later pass can retry.
                    if (jobToProc.state == JobState.SUBMITTING)
                    {
                        jobToProc.changeJobState(JobState.CONVERSION_FAILED);
                    }
                }
                catch (Exception e)
                {
                    log.Error("Got some exception while while sending failed job status, will try later");
                    MyException.DumpException(e);

                    // The state is already CONVERSION_FAILED when the status submission itself threw.
                    if (jobToProc.state == JobState.SUBMITTING || jobToProc.state == JobState.CONVERSION_FAILED)
                    {
                        log.Error("FailedJobStatusThreadFn: Failed to submit converted job. Job Name:" +
                            jobToProc.docName + " Job ID :" + jobToProc.jobId);

                        // This uses the same countdown as a failed reply, so thrown exceptions and
                        // error replies share one retry budget.
                        if (--jobToProc.submitRetryCountLeft == 0)
                        {
                            log.Error("FailedJobStatusThreadFn: Enough tries submit converted job, lets mark it as failed. Job Name:" +
                                jobToProc.docName + " Job ID :" + jobToProc.jobId);
                            jobToProc.changeJobState(JobState.SUBMIT_FAILED_CONVERSION_FAILED);
                        }
                        else
                        {
                            log.Error("FailedJobStatusThreadFn: Will give it another try.");
                            // A part that threw before reaching the state change at the top is
                            // still SUBMITTING, so it is put back to CONVERSION_FAILED here.
                            if (jobToProc.state == JobState.SUBMITTING)
                                jobToProc.changeJobState(JobState.CONVERSION_FAILED);
                        }
                    }
                }
            }

        }
    }
}

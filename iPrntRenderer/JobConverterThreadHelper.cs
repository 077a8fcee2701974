/*
 * Runs one job's conversion on a worker thread and applies the outcome to the JobPart in
 * setConversionResult, which the Converter calls back when it finishes. The result code selects
 * the job's next state: CONVERTED, back to CREATED while retries remain, or CONVERSION_FAILED.
 * Every report then releases the job's printer and driver and frees the converter through
 * ConverterManager, with postProcessingPending set while this happens.
 */
using System;

namespace iPrntRenderer
{
    public class JobConverterThreadHelper
    {
        static IRendererLog log = RendererLogManager.GetLogger(typeof(JobConverterThreadHelper));
        JobPart jobToProc = null;
        Converter myConverterRef = null;

        public JobConverterThreadHelper(JobPart job, Converter inConverter)
        {
            jobToProc = job;
            myConverterRef = inConverter;
        }

        /// <summary>
        /// Called by convert on completion, or by troubleShootConverter with a retry code and a
        /// null path.
        /// </summary>
        public void setConversionResult(int errorCode, String errorDesc, String convertedPath)
        {
            jobToProc.errorCode = errorCode;
            jobToProc.errorDesc = errorDesc;
            jobToProc.postProcessingPending = true;

            if (errorCode == 0)
            {
                jobToProc.changeJobState(JobState.CONVERTED);
                log.Debug("JobConverterThreadFn : Job has been converted to print ready format");
                jobToProc.convertedJobURI = convertedPath;
            }
            else if (errorCode == Global.GlobalErrors.CONVERTER_RENDERING_ERROR_RETRY)
            {
                // With two retries left, the first two retry codes requeue the job, and the third
                // marks it failed.
                if (jobToProc.conversionRetryCountLeft > 0)
                {
                    log.Debug("JobConverterThreadFn : " + jobToProc.docName + "changing the job state to created to be re tried again.");
                    jobToProc.conversionRetryCountLeft--;
                    jobToProc.changeJobState(JobState.CREATED);
                }
                else
                {
                    log.Debug("JobConverterThreadFn : " + jobToProc.docName + "Already tried twice. Marking conversion failed.");
                    jobToProc.changeJobState(JobState.CONVERSION_FAILED);
                    jobToProc.convertedJobURI = convertedPath;
                }
            }
            else
            {
                // Avoids a repeated transition when the job is already marked failed.
                if (jobToProc.state != JobState.CONVERSION_FAILED)
                {
                    jobToProc.changeJobState(JobState.CONVERSION_FAILED);
                }

                jobToProc.convertedJobURI = convertedPath;

            }

            ConverterManager convMgr = ConverterManager.Instance;
            // Runs for every outcome, so the printer and the converter are released even after a
            // failure.
            jobToProc.ReleasePrinterAndDriver();
            convMgr.freeConverter();

            jobToProc.postProcessingPending = false;
        }

        //Main process run in thread
        public void JobConverterThreadFn()
        {
            try
            {
                Converter_callback convDelege = new Converter_callback(setConversionResult);
                // The source path is built from the global jobs directory and the job's document
                // name; convert derives the output path from it by stripping the extension.
                String jobFilePath = Global.DIR_LOC + Global.jobsDir + jobToProc.docName;

                log.Debug("JobConverterThreadFn : calling converter....");
                myConverterRef.convert(jobFilePath, jobToProc.printingOptions, jobToProc.format, "ps", convDelege);     
            }
            catch (Exception e)
            {
                log.Error("Got some exception while converting a Job");
                MyException.DumpException(e);
                // The converter threw before it reported a result, so the job is still CONVERTING.
                if (jobToProc.state == JobState.CONVERTING)
                    setConversionResult(Global.GlobalErrors.CONVERTER_GENERIC_ERROR, "", null);
            }
        }
    }
}

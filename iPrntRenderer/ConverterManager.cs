/*
 * Owns the renderer's one Converter and runs one conversion at a time. convert starts the
 * conversion thread for a job and waits until the thread reports the result, which frees the
 * converter (freeConverter). A conversion that has not started within CONV_START_WAIT, or not
 * finished within CONV_FINAL_FINISH_WAIT, is handed to troubleShootConverter, which reports the
 * retry code for the job and restarts the application.
 */
using System;
using System.Threading;

namespace iPrntRenderer
{
    public class ConverterManager
    {
        private static IRendererLog log = RendererLogManager.GetLogger(typeof(ConverterManager));
        private static readonly ConverterManager instance = new ConverterManager();

        private readonly Converter converter = new Converter();
        private readonly AutoResetEvent converterFreed = new AutoResetEvent(false);
        private readonly object converterLock = new object();

        private ConverterManager()
        {
        }

        public static ConverterManager Instance
        {
            get { return instance; }
        }

        public string getSupportedFormats()
        {
            return converter.getSupportedFileTypes();
        }

        public void reloadConverter()
        {
            lock (converterLock)
            {
                log.Info("reloadConverter(): restarting the converter.");
                converter.stop();
                converter.init();
            }
        }

        public void stopConverter()
        {
            lock (converterLock)
            {
                log.Info("stopConverter(): stopping the converter.");
                converter.stop();
            }
        }

        /// <summary>
        /// Called when the conversion thread has reported its result.
        /// </summary>
        public void freeConverter()
        {
            converterFreed.Set();
        }

        public int isConverterValid()
        {
            int initResult = converter.checkInitResult();
            return initResult != 0 ? initResult : converter.isConverterValid();
        }

        /// <summary>
        /// Converts a job in state CREATED and returns when the converter is free again.
        /// </summary>
        public void convert(JobPart job)
        {
            lock (converterLock)
            {
                try
                {
                    job.TryLockPrinterAndDriver();
                    job.changeJobState(JobState.CONVERTING);
                    JobConverterThreadHelper helper = new JobConverterThreadHelper(job, converter);
                    if (!converter.checkConverterAppStatus(Global.DIR_LOC + Global.jobsDir + job.docName, job.format))
                    {
                        log.Error("convert(): the application for job {0} is not usable, the job will be retried.", job.jobId);
                        helper.setConversionResult(Global.GlobalErrors.CONVERTER_RENDERING_ERROR_RETRY, "", null);
                        return;
                    }
                    converterFreed.Reset();
                    new Thread(helper.JobConverterThreadFn).Start();
                }
                catch (Exception e)
                {
                    log.Error("convert(): failed to start converting job {0}.", job.jobId);
                    MyException.DumpException(e);
                    job.errorCode = Global.GlobalErrors.CONVERTER_GENERIC_ERROR;
                    job.changeJobState(JobState.CONVERSION_FAILED);
                    try
                    {
                        job.ReleasePrinterAndDriver();
                    }
                    catch (Exception releaseError)
                    {
                        MyException.DumpException(releaseError);
                    }
                    return;
                }

                if (!waitForConverter(job))
                {
                    log.Error("convert(): job {0} is stuck in state {1}, troubleshooting the converter.", job.jobId, converter.getConvState());
                    converter.troubleShootConverter();
                }
            }
        }

        // True when the conversion thread frees the converter in time.
        private bool waitForConverter(JobPart job)
        {
            if (converterFreed.WaitOne(Global.TimeConsts.CONV_START_WAIT))
                return true;

            Global.ConversionState state = converter.getConvState();
            if (state == Global.ConversionState.NONE || state == Global.ConversionState.APP_STARTING)
                return false;

            for (int waited = 0; waited < Global.TimeConsts.CONV_FINAL_FINISH_WAIT; waited += Global.TimeConsts.CONV_FINISH_WAIT)
            {
                log.Info("convert(): job {0} is still converting ({1}), waiting.", job.jobId, converter.getConvState());
                if (converterFreed.WaitOne(Global.TimeConsts.CONV_FINISH_WAIT))
                    return true;
            }
            return false;
        }
    }
}

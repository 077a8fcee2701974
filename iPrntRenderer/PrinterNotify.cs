/*
 * Watches a printer's queue for the job an application prints to it. Created before the
 * application prints; NotifyJobEnd then waits until the spooler deletes a job from the queue,
 * which is when the job has been printed to the printer's port. The renderer's printers print
 * into the file port Global.defaultPrinterFileName, and PrintToFile moves what they wrote.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace iPrntRenderer
{
    /// <summary>
    /// Each instance watches one printer for one job. The constructor opens the printer and change
    /// handles, and NotifyJobEnd uses them and then closes both, so a second call on the same
    /// instance returns PRINTER_HANDLE_NULL. The finalizer closes the handles when NotifyJobEnd is
    /// never called.
    /// </summary>
    public class PrinterNotify
    {
        private static IRendererLog log = RendererLogManager.GetLogger(typeof(PrinterNotify));

        /// <summary>
        /// Both adds and deletes are watched. NotifyJobEnd loops past notifications that only
        /// report an add and returns at the first one that reports a delete.
        /// </summary>
        private const int PRINTER_CHANGE_ADD_JOB = 0x100;
        private const int PRINTER_CHANGE_DELETE_JOB = 0x400;
        /// <summary>
        /// This is the value FindFirstPrinterChangeNotification returns on failure. hChange starts
        /// at it, so "never opened" and "failed to open" look the same.
        /// </summary>
        private static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);

        private readonly string printerName;
        /// <summary>
        /// hPrinter at zero and hChange at INVALID_HANDLE_VALUE mean "not open"; close() puts both
        /// back to these values.
        /// </summary>
        private IntPtr hPrinter = IntPtr.Zero;
        private IntPtr hChange = INVALID_HANDLE_VALUE;

        [DllImport("winspool.drv", EntryPoint = "FindFirstPrinterChangeNotification", SetLastError = true)]
        private static extern IntPtr FindFirstPrinterChangeNotification(IntPtr hPrinter, int fdwFilter, int fdwOptions, IntPtr pPrinterNotifyOptions);

        [DllImport("winspool.drv", EntryPoint = "FindNextPrinterChangeNotification", SetLastError = true)]
        private static extern bool FindNextPrinterChangeNotification(IntPtr hChange, out int pdwChange, IntPtr pPrinterNotifyOptions, IntPtr ppPrinterNotifyInfo);

        [DllImport("winspool.drv", EntryPoint = "FindClosePrinterChangeNotification", SetLastError = true)]
        private static extern bool FindClosePrinterChangeNotification(IntPtr hChange);

        /// <summary>
        /// The constructor never throws. A failure is logged and leaves the handles not open, and
        /// NotifyJobEnd then reports PRINTER_HANDLE_NULL.
        /// </summary>
        public PrinterNotify(string printerName)
        {
            this.printerName = printerName;
            try
            {
                if (PrinterUtil.OpenPrinter(printerName, ref hPrinter, null) == 0)
                {
                    // hPrinter is reset so that close() and NotifyJobEnd treat the printer as not
                    // open after a failed OpenPrinter.
                    hPrinter = IntPtr.Zero;
                    log.Error("PrinterNotify(): failed to open printer {0}, Win32 error {1}.", printerName, Marshal.GetLastWin32Error());
                    return;
                }
                hChange = FindFirstPrinterChangeNotification(hPrinter, PRINTER_CHANGE_ADD_JOB | PRINTER_CHANGE_DELETE_JOB, 0, IntPtr.Zero);
                // If watching fails, hPrinter stays open. close() releases it later, from
                // NotifyJobEnd or from the finalizer.
                if (hChange == INVALID_HANDLE_VALUE)
                    log.Error("PrinterNotify(): failed to watch printer {0}, Win32 error {1}.", printerName, Marshal.GetLastWin32Error());
            }
            catch (Exception e)
            {
                log.Error("PrinterNotify(): failed to watch printer {0}.", printerName);
                MyException.DumpException(e);
            }
        }

        /// <summary>
        /// Waits up to PRINTER_NOTIFICATION_WAIT_TIME for a job to leave the printer's queue.
        /// Returns 0 when one did, PRINTER_WAIT_TIMEOUT, PRINTER_HANDLE_NULL when the printer could
        /// not be watched, or PRINTER_NOTFICATION_ERROR. Closes the handles.
        /// </summary>
        public int NotifyJobEnd()
        {
            try
            {
                // With a handle missing there is nothing to wait on. The finally block still runs
                // close(), which releases a printer handle that was opened without a change
                // handle.
                if (hPrinter == IntPtr.Zero || hChange == IntPtr.Zero || hChange == INVALID_HANDLE_VALUE)
                {
                    log.Error("NotifyJobEnd(): printer {0} is not watched.", printerName);
                    return Global.GlobalErrors.PRINTER_HANDLE_NULL;
                }
                // The change handle is wrapped as a wait handle so that WaitOne can time out on
                // it. ownsHandle false keeps the SafeWaitHandle from closing it; close() closes it
                // through FindClosePrinterChangeNotification.
                using (ManualResetEvent changed = new ManualResetEvent(false) { SafeWaitHandle = new SafeWaitHandle(hChange, false) })
                {
                    // The wait time is one deadline for the whole loop, not a limit per
                    // notification. For example, if the limit were 60000 ms and an add arrived
                    // after 10000 ms, 50000 ms would be left for the delete.
                    Stopwatch watch = Stopwatch.StartNew();
                    while (true)
                    {
                        long timeLeft = Global.TimeConsts.PRINTER_NOTIFICATION_WAIT_TIME - watch.ElapsedMilliseconds;
                        // timeLeft <= 0 is tested first because WaitOne throws on a negative
                        // timeout other than -1.
                        if (timeLeft <= 0 || !changed.WaitOne((int)timeLeft))
                        {
                            log.Error("NotifyJobEnd(): no job ended on {0} within {1} ms.", printerName, Global.TimeConsts.PRINTER_NOTIFICATION_WAIT_TIME);
                            return Global.GlobalErrors.PRINTER_WAIT_TIMEOUT;
                        }
                        int change;
                        // This call reads which changes fired and resets the notification, so the
                        // next WaitOne waits for a new change rather than returning at once.
                        if (!FindNextPrinterChangeNotification(hChange, out change, IntPtr.Zero, IntPtr.Zero))
                        {
                            log.Error("NotifyJobEnd(): failed to read the change on {0}, Win32 error {1}.", printerName, Marshal.GetLastWin32Error());
                            return Global.GlobalErrors.PRINTER_NOTFICATION_ERROR;
                        }
                        // One notification can carry several changes. A delete bit ends the wait
                        // even when an add bit came with it.
                        if ((change & PRINTER_CHANGE_DELETE_JOB) != 0)
                        {
                            log.Info("NotifyJobEnd(): the job on {0} has ended.", printerName);
                            return 0;
                        }
                        log.Debug("NotifyJobEnd(): a job was added to {0}, waiting for it to end.", printerName);
                    }
                }
            }
            catch (Exception e)
            {
                MyException.DumpException(e);
                return Global.GlobalErrors.PRINTER_NOTFICATION_ERROR;
            }
            finally
            {
                // close() runs on every return, including the early not-watched one and the
                // exception path.
                close();
            }
        }

        /// <summary>
        /// Prints a document through the renderer printer: applies the print options to it, runs print
        /// (which sends the document to the printer), waits for the spooler to end the job and moves the
        /// file the printer wrote (Global.defaultPrinterFileName) to destinationFilePath. Returns 0 or a
        /// converter error code of Global.GlobalErrors.
        /// </summary>
        public static int PrintToFile(string docFileNameWithPath, PrintOptions po, string destinationFilePath, ref Global.ConversionState conversionState, Action print)
        {
            int retVal = 0;
            // conversionState is a ref, so each assignment goes straight to the caller's variable.
            // It moves through APP_STARTING, CONV_STARTED before print, CONVERTING while waiting,
            // and CONV_DONE on every return.
            conversionState = Global.ConversionState.APP_STARTING;
            if (!File.Exists(docFileNameWithPath))
            {
                log.Error("PrintToFile(): the document {0} does not exist.", docFileNameWithPath);
                conversionState = Global.ConversionState.CONV_DONE;
                return Global.GlobalErrors.CONVERTER_JOBFILE_OPEN_ERROR;
            }

            // Failing to set the options does not stop printing. The options error is returned
            // unless a later step replaces it; a successful move of the output still returns it.
            if (!new PrinterSettings().ChangePrinterSetting(po.rendererPrinter, po))
            {
                retVal = Global.GlobalErrors.CONVERTER_PRINTING_OPTIONS_ERROR;
                log.Error("PrintToFile(): FAILED to change the printer settings.");
            }

            try
            {
                // The old output file is removed first so that a file left by an earlier job is
                // not taken for this job's output. File.Delete does not throw when the file is
                // missing.
                File.Delete(Global.defaultPrinterFileName);
                // The notifier must exist before print() runs. If it were created after, a fast
                // job could be added and deleted unseen, and the wait would time out.
                PrinterNotify notifier = new PrinterNotify(po.rendererPrinter);
                log.Info("PrintToFile(): printing {0} to {1}.", docFileNameWithPath, po.rendererPrinter);
                conversionState = Global.ConversionState.CONV_STARTED;
                print();
                conversionState = Global.ConversionState.CONVERTING;
                // A timeout or notification failure marks the job for retry instead of a plain
                // rendering error. Any output the printer wrote stays in place.
                if (notifier.NotifyJobEnd() != 0)
                {
                    log.Error("PrintToFile(): Failed to get proper notifications, marking the job for retry later on.");
                    retVal = Global.GlobalErrors.CONVERTER_RENDERING_ERROR_RETRY;
                }
                else if (!File.Exists(Global.defaultPrinterFileName))
                {
                    log.Error("PrintToFile(): the printer wrote no file {0}.", Global.defaultPrinterFileName);
                    retVal = Global.GlobalErrors.CONVERTER_OUTPUTFILE_WRITE_ERROR;
                }
                else
                {
                    // File.Move throws if the destination exists, so an earlier destination file
                    // is deleted first.
                    File.Delete(destinationFilePath);
                    File.Move(Global.defaultPrinterFileName, destinationFilePath);
                }
            }
            catch (Exception e)
            {
                log.Error("PrintToFile(): failed to print {0}.", docFileNameWithPath);
                MyException.DumpException(e);
                retVal = Global.GlobalErrors.CONVERTER_RENDERING_ERROR;
            }

            conversionState = Global.ConversionState.CONV_DONE;
            return retVal;
        }

        /// <summary>
        /// close() can run twice, from NotifyJobEnd and then from the finalizer. The handles are
        /// reset to their not-open values, so the second call closes nothing.
        /// </summary>
        private void close()
        {
            try
            {
                if (hChange != IntPtr.Zero && hChange != INVALID_HANDLE_VALUE)
                    FindClosePrinterChangeNotification(hChange);
                if (hPrinter != IntPtr.Zero)
                    PrinterUtil.ClosePrinter(hPrinter);
            }
            catch (Exception e)
            {
                MyException.DumpException(e);
            }
            hChange = INVALID_HANDLE_VALUE;
            hPrinter = IntPtr.Zero;
        }

        /// <summary>
        /// The finalizer releases the handles of a notifier whose NotifyJobEnd was never called.
        /// </summary>
        ~PrinterNotify()
        {
            close();
        }
    }
}

/*
 * Prints XPS documents to the renderer printer through the print spooler (System.Printing); the
 * printer prints into its file port, and that file is moved to the destination once the spooler
 * reports the job ended. Only addPrintJob touches WPF types, so the class can be created, and
 * fail cleanly, where WPF is missing.
 */
using System;
using System.IO;
using System.Printing;
using System.Runtime.CompilerServices;
using System.Threading;

namespace iPrntRenderer
{
    public class xpsConverter : Application
    {
        private static IRendererLog log = RendererLogManager.GetLogger(typeof(xpsConverter));

        public xpsConverter()
        {
        }

        public void shutdownApplication()
        {
            log.Debug("shutdownApplication(): XPS documents are printed by the spooler, there is no application to shut down.");
        }

        public int renderDoc(string docFileNameWithPath, PrintOptions po, string destinationFilePath, ref Global.ConversionState conversionState)
        {
            int retVal = 0;
            conversionState = Global.ConversionState.APP_STARTING;
            if (!File.Exists(docFileNameWithPath))
            {
                log.Error("renderDoc(): the document {0} does not exist.", docFileNameWithPath);
                conversionState = Global.ConversionState.CONV_DONE;
                return Global.GlobalErrors.CONVERTER_JOBFILE_OPEN_ERROR;
            }

            if (!new PrinterSettings().ChangePrinterSetting(po.rendererPrinter, po))
            {
                retVal = Global.GlobalErrors.CONVERTER_PRINTING_OPTIONS_ERROR;
                log.Error("renderDoc(): FAILED to change the printer settings.");
            }

            try
            {
                File.Delete(Global.defaultPrinterFileName);
                PrinterNotify notifier = new PrinterNotify(po.rendererPrinter);

                log.Info("renderDoc(): printing {0} to {1}.", docFileNameWithPath, po.rendererPrinter);
                conversionState = Global.ConversionState.CONV_STARTED;
                Exception printError = printOnStaThread(po.rendererPrinter, docFileNameWithPath);
                if (printError != null)
                {
                    log.Error("renderDoc(): failed to print {0}.", docFileNameWithPath);
                    MyException.DumpException(printError);
                    conversionState = Global.ConversionState.CONV_DONE;
                    return Global.GlobalErrors.CONVERTER_RENDERING_ERROR;
                }

                conversionState = Global.ConversionState.CONVERTING;
                if (notifier.NotifyJobEnd() != 0)
                {
                    log.Error("renderDoc(): Failed to get proper notifications, marking the job for retry later on.");
                    retVal = Global.GlobalErrors.CONVERTER_RENDERING_ERROR_RETRY;
                }
                else
                {
                    int moved = PrinterNotify.MovePrintedFile(destinationFilePath);
                    if (moved != 0)
                        retVal = moved;
                }
            }
            catch (Exception e)
            {
                MyException.DumpException(e);
                retVal = Global.GlobalErrors.CONVERTER_RENDERING_ERROR;
            }

            conversionState = Global.ConversionState.CONV_DONE;
            return retVal;
        }

        // AddJob validates the document (fastCopy false), which it does only on an STA thread.
        private static Exception printOnStaThread(string printerName, string xpsPath)
        {
            Exception printError = null;
            Thread printThread = new Thread(() =>
            {
                try
                {
                    addPrintJob(printerName, xpsPath);
                }
                catch (Exception e)
                {
                    printError = e;
                }
            });
            printThread.SetApartmentState(ApartmentState.STA);
            printThread.Start();
            printThread.Join();
            return printError;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void addPrintJob(string printerName, string xpsPath)
        {
            using (LocalPrintServer printServer = new LocalPrintServer())
            using (PrintQueue queue = printServer.GetPrintQueue(printerName))
            {
                queue.AddJob(Path.GetFileName(xpsPath), xpsPath, false);
            }
        }
    }
}

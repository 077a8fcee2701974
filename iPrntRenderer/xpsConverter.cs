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
            return PrinterNotify.PrintToFile(docFileNameWithPath, po, destinationFilePath, ref conversionState, () => printOnStaThread(po.rendererPrinter, docFileNameWithPath));
        }

        // AddJob validates the document (fastCopy false), which it does only on an STA thread.
        private static void printOnStaThread(string printerName, string xpsPath)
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
            if (printError != null)
                throw printError;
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

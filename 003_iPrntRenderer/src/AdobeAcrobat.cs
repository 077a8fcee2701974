/*
 * Prints PDF documents with Adobe Acrobat. Acrobat's /t switch prints a document without any
 * dialog to a named printer; the renderer printer prints into its file port, and that file is
 * moved to the destination once the spooler reports the job ended. Acrobat is closed after
 * every document.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace iPrntRenderer
{
    public class AdobeAcrobat : Application
    {
        private static IRendererLog log = RendererLogManager.GetLogger(typeof(AdobeAcrobat));
        private const string ACROBAT_REGKEY = @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\Acrobat.exe";

        public AdobeAcrobat()
        {
        }

        /// <summary>
        /// True when Acrobat is registered under App Paths with the location of its executable.
        /// </summary>
        public static bool isAppValid()
        {
            return !String.IsNullOrEmpty(getAppPath());
        }

        private static string getAppPath()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(ACROBAT_REGKEY))
            {
                return key == null ? null : key.GetValue("") as string;
            }
        }

        public void shutdownApplication()
        {
            SystemUtil.KillProcess(Global.ACROBAT_PROCESS_NAME);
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

                ProcessStartInfo startInfo = new ProcessStartInfo(getAppPath(), "/t \"" + docFileNameWithPath + "\" \"" + po.rendererPrinter + "\"");
                startInfo.UseShellExecute = false;
                startInfo.CreateNoWindow = true;
                log.Info("renderDoc(): printing {0} to {1} with Acrobat.", docFileNameWithPath, po.rendererPrinter);
                int notifyResult;
                using (Process acrobat = Process.Start(startInfo))
                {
                    conversionState = Global.ConversionState.CONV_STARTED;
                    log.Debug("renderDoc(): Acrobat started, waiting for the job to end.");
                    conversionState = Global.ConversionState.CONVERTING;
                    notifyResult = notifier.NotifyJobEnd();
                }

                if (notifyResult != 0)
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
                log.Error("renderDoc(): failed to print {0} with Acrobat.", docFileNameWithPath);
                MyException.DumpException(e);
                retVal = Global.GlobalErrors.CONVERTER_RENDERING_ERROR;
            }

            shutdownApplication();
            conversionState = Global.ConversionState.CONV_DONE;
            return retVal;
        }
    }
}

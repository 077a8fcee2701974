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
            ProcessStartInfo startInfo = new ProcessStartInfo(getAppPath(), "/t \"" + docFileNameWithPath + "\" \"" + po.rendererPrinter + "\"");
            startInfo.UseShellExecute = false;
            startInfo.CreateNoWindow = true;
            int retVal = PrinterNotify.PrintToFile(docFileNameWithPath, po, destinationFilePath, ref conversionState, () => Process.Start(startInfo).Dispose());
            shutdownApplication();
            return retVal;
        }
    }
}

using System.Runtime.InteropServices;

namespace iPrntRenderer
{
    public class myPrinters
    {
        /// <summary>
        /// Makes the named printer the Windows default printer.
        /// </summary>
        [DllImport("winspool.drv", CharSet = CharSet.Unicode, EntryPoint = "SetDefaultPrinterW", SetLastError = true)]
        public static extern bool SetDefaultPrinter(string Name);
    }
}

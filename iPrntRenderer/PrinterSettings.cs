/*
 * The renderer's PrinterSettings. Declared in namespace iPrntRenderer, it takes the place of
 * System.Drawing.Printing.PrinterSettings for every file of the namespace, so it derives from it
 * (PrinterName, InstalledPrinters) and adds what the renderer does to its printers:
 * ChangePrinterSetting writes the job's print options into the printer's default DEVMODE, which
 * the applications then print with.
 */
using System;
using System.Runtime.InteropServices;

namespace iPrntRenderer
{
    public class PrinterSettings : System.Drawing.Printing.PrinterSettings
    {
        private static IRendererLog log = RendererLogManager.GetLogger(typeof(PrinterSettings));

        /// <summary>
        /// Full access is requested because SetPrinter is used to change the printer's settings.
        /// </summary>
        private const int PRINTER_ALL_ACCESS = 0x000F000C;
        /// <summary>
        /// These are DocumentProperties modes. OUT fills the output buffer; IN makes the driver
        /// take the input buffer's changes.
        /// </summary>
        private const int DM_OUT_BUFFER = 2;
        private const int DM_IN_BUFFER = 8;
        /// <summary>
        /// dmFields bits. Each field written below must have its bit set, or the driver ignores the
        /// value.
        /// </summary>
        private const int DM_ORIENTATION = 0x1;
        private const int DM_PAPERSIZE = 0x2;
        private const int DM_COPIES = 0x100;
        private const int DM_COLOR = 0x800;
        private const int DM_DUPLEX = 0x1000;

        // Byte offsets in DEVMODEW: dmDeviceName (32 WCHARs) and four WORDs come before dmFields,
        // and the printer fields of the union follow it as shorts.
        private const int OFFSET_FIELDS = 72;
        private const int OFFSET_ORIENTATION = 76;
        private const int OFFSET_PAPERSIZE = 78;
        private const int OFFSET_COPIES = 86;
        private const int OFFSET_COLOR = 92;
        private const int OFFSET_DUPLEX = 94;

        /// <summary>
        /// SetPrinter at level 9 takes only a DEVMODE pointer and stores it as the printer's
        /// per-user default, so the options apply for the account the renderer runs under.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct PRINTER_INFO_9
        {
            public IntPtr pDevMode;
        }

        [DllImport("winspool.drv", CharSet = CharSet.Unicode, EntryPoint = "DocumentPropertiesW", SetLastError = true)]
        private static extern int DocumentProperties(IntPtr hWnd, IntPtr hPrinter, string pDeviceName, IntPtr pDevModeOutput, IntPtr pDevModeInput, int fMode);

        [DllImport("winspool.drv", CharSet = CharSet.Unicode, EntryPoint = "SetPrinterW", SetLastError = true)]
        private static extern bool SetPrinter(IntPtr hPrinter, int Level, ref PRINTER_INFO_9 pPrinter, int Command);

        /// <summary>
        /// A static pass-through so that callers can remove a renderer printer by name through this
        /// class.
        /// </summary>
        public static void UninstallLocalPrinterEx(string printerName)
        {
            PrinterUtil.UninstallLocalPrinter(printerName);
        }

        /// <summary>
        /// Sets orientation, paper size (left as it is for MediaType.NONE), copies, color and
        /// duplex of the printer's default DEVMODE. Returns false, logged, on any failure.
        /// </summary>
        public bool ChangePrinterSetting(string printerName, PrintOptions po)
        {
            // Both unmanaged resources start empty so that the finally block frees only what was
            // obtained, on every return path.
            IntPtr hPrinter = IntPtr.Zero;
            IntPtr devMode = IntPtr.Zero;
            try
            {
                PRINTER_DEFAULTS defaults = new PRINTER_DEFAULTS();
                defaults.DesiredAccess = PRINTER_ALL_ACCESS;
                if (PrinterUtil.OpenPrinter(printerName, ref hPrinter, defaults) == 0)
                {
                    hPrinter = IntPtr.Zero;
                    log.Error("ChangePrinterSetting(): failed to open printer {0}, Win32 error {1}.", printerName, Marshal.GetLastWin32Error());
                    return false;
                }

                // With no buffers and mode 0, DocumentProperties returns the full DEVMODE size,
                // including the driver's private data after the public fields. The buffer must be
                // this size, not the size of the public struct.
                int size = DocumentProperties(IntPtr.Zero, hPrinter, printerName, IntPtr.Zero, IntPtr.Zero, 0);
                if (size <= 0)
                {
                    log.Error("ChangePrinterSetting(): failed to get the DEVMODE size of {0}.", printerName);
                    return false;
                }
                devMode = Marshal.AllocHGlobal(size);
                // The buffer receives the printer's current default DEVMODE, so every field not
                // written below keeps its value.
                if (DocumentProperties(IntPtr.Zero, hPrinter, printerName, devMode, IntPtr.Zero, DM_OUT_BUFFER) < 0)
                {
                    log.Error("ChangePrinterSetting(): failed to get the DEVMODE of {0}.", printerName);
                    return false;
                }

                // Existing field bits are kept and the four fields that are always written are
                // added. The paper size bit is added only when the media type maps to a size.
                int fields = Marshal.ReadInt32(devMode, OFFSET_FIELDS) | DM_ORIENTATION | DM_COPIES | DM_COLOR | DM_DUPLEX;
                // getPaperSize returns 0 for NONE. For example, NONE writes no paper size and
                // leaves DM_PAPERSIZE as it was, while A4 writes the A4 size and sets the bit.
                short paperSize = getPaperSize(po.mediaType);
                if (paperSize != 0)
                {
                    fields |= DM_PAPERSIZE;
                    Marshal.WriteInt16(devMode, OFFSET_PAPERSIZE, paperSize);
                }
                // dmFields is written after the paper size branch so that it includes DM_PAPERSIZE
                // when that branch ran.
                Marshal.WriteInt32(devMode, OFFSET_FIELDS, fields);
                Marshal.WriteInt16(devMode, OFFSET_ORIENTATION, po.getOrientation());
                Marshal.WriteInt16(devMode, OFFSET_COPIES, (short)po.copies);
                Marshal.WriteInt16(devMode, OFFSET_COLOR, po.getColor());
                Marshal.WriteInt16(devMode, OFFSET_DUPLEX, (short)po.getDuplex());

                // The edited buffer is passed as both input and output. The driver merges and
                // validates the changes and updates its private data to match, and the driver's
                // result is what SetPrinter stores.
                if (DocumentProperties(IntPtr.Zero, hPrinter, printerName, devMode, devMode, DM_IN_BUFFER | DM_OUT_BUFFER) < 0)
                {
                    log.Error("ChangePrinterSetting(): the driver of {0} rejected the DEVMODE.", printerName);
                    return false;
                }
                PRINTER_INFO_9 info = new PRINTER_INFO_9();
                info.pDevMode = devMode;
                // The level number must match the PRINTER_INFO_9 struct passed in.
                if (!SetPrinter(hPrinter, 9, ref info, 0))
                {
                    log.Error("ChangePrinterSetting(): failed to set the DEVMODE of {0}, Win32 error {1}.", printerName, Marshal.GetLastWin32Error());
                    return false;
                }
                log.Info("ChangePrinterSetting(): print options set on {0}.", printerName);
                return true;
            }
            catch (Exception e)
            {
                log.Error("ChangePrinterSetting(): failed to change the settings of {0}.", printerName);
                MyException.DumpException(e);
                return false;
            }
            finally
            {
                // Runs on every path, including the early returns inside the try.
                if (hPrinter != IntPtr.Zero)
                    PrinterUtil.ClosePrinter(hPrinter);
                if (devMode != IntPtr.Zero)
                    Marshal.FreeHGlobal(devMode);
            }
        }

        /// <summary>
        /// 0 is the "leave unchanged" value that ChangePrinterSetting tests for. NONE and any
        /// unmapped media type fall to it.
        /// </summary>
        private static short getPaperSize(MediaType mediaType)
        {
            switch (mediaType)
            {
                case MediaType.LETTER: return Global.OptionsConsts.paperSize.LETTER;
                case MediaType.TABLOID: return Global.OptionsConsts.paperSize.TABLOID;
                case MediaType.LEGAL: return Global.OptionsConsts.paperSize.LEGAL;
                case MediaType.A3: return Global.OptionsConsts.paperSize.A3;
                case MediaType.A4: return Global.OptionsConsts.paperSize.A4;
                case MediaType.A5: return Global.OptionsConsts.paperSize.A5;
                case MediaType.B4: return Global.OptionsConsts.paperSize.B4;
                case MediaType.B5: return Global.OptionsConsts.paperSize.B5;
                default: return 0;
            }
        }
    }
}

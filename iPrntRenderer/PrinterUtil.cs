/*
 * Manages local Windows printers and print ports through winspool.drv and the printui.dll entry
 * point, which it runs through rundll32. checkAndSetDefault and the printer install and uninstall
 * methods rely on isPrinterInstalled, which matches names against the list of installed printers.
 * Each port method opens a port monitor handle with OpenPrinter, copies its request into unmanaged
 * memory and sends it with XcvData. It then closes the handle and frees the memory in a finally
 * block. The add methods throw ConfigurationException on any failure; the remove methods throw
 * only when the monitor cannot be opened, and otherwise log and carry on.
 */
using System;
using System.Linq;
using System.Management;
using System.Printing;
using System.Drawing.Printing;
using iPrntRenderer;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.IO;

namespace iPrntRenderer
{
    public class PrinterUtil
    {
        private static IRendererLog log = RendererLogManager.GetLogger(typeof(PrinterUtil));
        /// <summary>
        /// Sends a named request, here AddPort or DeletePort, with an input buffer to the monitor
        /// handle. The bool reports whether the call went through, and pwdStatus carries the
        /// monitor's own result, which callers check separately.
        /// </summary>
        [DllImport("winspool.drv", EntryPoint = "XcvDataW", SetLastError = true)]
        public static extern bool XcvData(
    IntPtr hXcv, // handle to XcvMonitor or XcvPort object 
    [MarshalAs(UnmanagedType.LPWStr)]string pszDataName, // name of data to set 
    IntPtr pInputData, // data buffer 
    UInt32 cbInputData, // size in bytes of data buffer 
    IntPtr pOutputData, // data buffer 
    UInt32 cbOutputData, // size in bytes of data buffer 
    out UInt32 pcbOutputNeeded, // bytes received or required by server 
    out UInt32 pwdStatus // Win32 status code returned by the monitor 
);
        /// <summary>
        /// A return of 0 means failure; every caller here turns it into a ConfigurationException
        /// that includes the last Win32 error.
        /// </summary>
        [DllImport("winspool.drv", EntryPoint = "OpenPrinterA", SetLastError = true)]
        public static extern int OpenPrinter(string pPrinterName, ref IntPtr phPrinter, PRINTER_DEFAULTS pDefault);
        [DllImport("winspool.drv", EntryPoint = "ClosePrinter")]
        public static extern int ClosePrinter(IntPtr hPrinter);
        /// <summary>
        /// Makes sure a usable printer is the system default. If rendererPrinterName is not
        /// installed, the default driver's driverKey is used as the printer name instead; if that
        /// is missing too, its driver is installed from defaultDriverURI. Returns 0 when the chosen
        /// printer already is or becomes the default, PRINTER_NOT_INSTALLED or
        /// PRINTER_DEFAULT_SET_FAILED for those failures, and PRINTER_GENERIC_ERROR after any
        /// exception.
        /// </summary>
        public static int checkAndSetDefault(string rendererPrinterName, Driver defaultDriverObj, string defaultDriverURI)
        {
            try
            {

                // A new PrinterSettings starts on the current default printer, so reading its name
                // here captures the default before anything is changed.
                PrinterSettings settings = new PrinterSettings();
                string printer = settings.PrinterName;
                if (!isPrinterInstalled(rendererPrinterName))
                {
                    log.Warn("checkAndSetDefault : our printer is not installed. Setting the renderer printer to Default Driver");
                    rendererPrinterName = defaultDriverObj.driverKey;
                    if (!isPrinterInstalled(rendererPrinterName))
                    {
                        log.Error("checkAndSetDefault : Default  Driver is also  not installed. Installing the default Printer ");
                        if (!defaultDriverObj.installPrinterDriver(defaultDriverURI))
                            return Global.GlobalErrors.PRINTER_NOT_INSTALLED;
                    }
                }

                // The comparison is exact and case-sensitive, so a name that differs only in case
                // still goes on to set the default.
                if (printer == rendererPrinterName)
                {
                    log.Debug("checkAndSetDefault : default printer is our printer");
                    return 0;
                }

                if (myPrinters.SetDefaultPrinter(rendererPrinterName))
                {
                    log.Info("checkAndSetDefault : successfully set our default printer.");
                    return 0;
                }
                else
                {
                    log.Error("checkAndSetDefault : failed to set default printer.");
                    return Global.GlobalErrors.PRINTER_DEFAULT_SET_FAILED;
                }
            }
            catch (Exception ex)
            {
                // The exception is dumped rather than rethrown, so the caller only sees the
                // generic error code returned below.
                MyException.DumpException(ex);
            }
            return Global.GlobalErrors.PRINTER_GENERIC_ERROR;
        }
        /// <summary>
        /// This method uninstall the local printer 
        /// </summary>
        /// <param name="printerName"> name of the printer </param>
        /// 
        public static void UninstallLocalPrinter(string printerName)
        {
            try
            {
                // Nothing runs when the printer is absent, so an unknown name simply returns.
                if (PrinterUtil.isPrinterInstalled(printerName))
                {
                    // Quotes are stripped from the name so that it stays inside the single quoted
                    // argument passed to printui.
                    ProcessStartInfo printuiProcess = new ProcessStartInfo("rundll32")
                    {
                        Arguments = "printui.dll,PrintUIEntry /dl /n \"" + StripQuotes(printerName) + "\"",
                        UseShellExecute = true,
                        WindowStyle = ProcessWindowStyle.Hidden,
                        WorkingDirectory = Environment.SystemDirectory
                    };
                    using (Process printui = Process.Start(printuiProcess))
                    {
                        if (printui != null)
                        {
                            // Waits with no timeout, so a printui process that never exits blocks
                            // the caller.
                            printui.WaitForExit();
                        }
                    }


                }
            }
            catch (Exception ex)
            {
                // Any failure, including one from Process.Start, is logged and swallowed, and the
                // caller is not told whether the printer was removed.
                log.Info("Ignoring problems of any printer uninstall.");
                MyException.DumpException(ex);
            }
        }

        /// <summary>
        /// Creates a Standard TCP/IP monitor port named Global.PORT_ABBREVATION followed by
        /// IPAddress. The port sends raw jobs to that address on port 9100 with SNMP enabled. A
        /// port that already exists is accepted; any other failure surfaces as a
        /// ConfigurationException.
        /// </summary>
        public static void addTCPMONPort(string IPAddress)
        {

            PRINTER_DEFAULTS prDefaults = new PRINTER_DEFAULTS();
            // The leading comma opens the local machine's port monitor by name rather than a
            // printer, and that monitor handle is what XcvData is sent to.
            string printerName = ",XcvMonitor Standard TCP/IP Port";
            prDefaults.pDatatype = null;
            prDefaults.pDevMode = IntPtr.Zero;
            prDefaults.DesiredAccess = 0x00000001;
            IntPtr hPrinter = IntPtr.Zero;
            // This fails before any memory is allocated, so nothing needs freeing on this path.
            if (OpenPrinter(printerName, ref hPrinter, prDefaults) == 0)
            {
                throw new MyException.ConfigurationException("addTCPMONPort : Failed to open  Standard TCP/IP Port Monitor for adding port for " + IPAddress + "Win32 Errorcode:" + Marshal.GetLastWin32Error());
            }
            log.Debug("addTCPMONPort :Standard TCP/IP Port Monitor opened successfully for adding port for " + IPAddress);
            PORT_DATA_1 portData = new PORT_DATA_1();
            portData.sztPortName = Global.PORT_ABBREVATION + IPAddress;
            portData.dwVersion = 1; //as per api docs
            portData.dwProtocol = 1; // 0x00000001  RAW,  0x00000002  LPR   
            portData.dwReserved = 0; //must be 0 as per doc
            portData.sztHostAddress = IPAddress;
            portData.sztSNMPCommunity = "public";
            portData.dwDoubleSpool = 1;  //doc of XPA_MSTCP_PORTDATA states this is obsolute and shoul be 1
            portData.sztQueue = "";//doc states set this empty while adding port
            portData.sztIPAddress = IPAddress;
            portData.dwPortNumber = 9100;
            portData.dwSNMPEnabled = 1;
            portData.dwSNMPDevIndex = 1;
            uint needed;
            uint xcvStatus;
            // cbSize is filled from the marshalled size before StructureToPtr copies the
            // structure, so the copy in unmanaged memory carries the correct size.
            uint portDataSize = (uint)Marshal.SizeOf(portData);
            portData.cbSize = portDataSize;
            IntPtr queryPtr = Marshal.AllocHGlobal((int)portDataSize);
            // The output buffer is the same size as the input, but its contents are never read.
            IntPtr outputData = Marshal.AllocHGlobal((int)portDataSize);
            Marshal.StructureToPtr(portData, queryPtr, true);
            try
            {
                bool success = XcvData(hPrinter, "AddPort", queryPtr, portDataSize, outputData, portDataSize, out needed, out xcvStatus);
                if (success)
                {
                    // A call that went through can still be refused by the monitor, so xcvStatus
                    // decides the outcome. 0 is success, and 0xb7 is treated here as the port
                    // already existing, which is logged and accepted.
                    if (xcvStatus == 0)
                    {
                        log.Info("addTCPMONPort : TCP port added successfully for " + IPAddress);
                    }
                    else
                        if (xcvStatus == 0xb7)
                        {
                            log.Info("addTCPMONPort : port already exists" + IPAddress);
                        }
                        else
                        {

                            throw new MyException.ConfigurationException("addTCPMONPort : Failed to add TCP port for  " + IPAddress + " Error code : " + xcvStatus);
                        }
                }
                else
                {
                    throw new MyException.ConfigurationException("addTCPMONPort : Failed to add TCP port for  " + IPAddress + " Couldn't send port information to TCPMON");
                }

            }
            catch (Exception ex)
            {
                // This also catches the ConfigurationExceptions thrown just above, so failures
                // from the XcvData step reach callers wrapped, with the specific message in the
                // inner exception.
                throw new MyException.ConfigurationException("Inner exception in  addTCPMONPort", ex);
            }
            finally
            {
                // Runs after success, refusal or exception alike, releasing the monitor handle and
                // both unmanaged buffers.
                ClosePrinter(hPrinter);
                Marshal.FreeHGlobal(queryPtr);
                Marshal.FreeHGlobal(outputData);
            }

        }

        /// <summary>
        /// Creates a port on the Local Port monitor, whose AddPort request takes only the port name
        /// as a null-terminated UTF-16 string. It returns xcvStatus, which can only be 0 for a new
        /// port or 0xb7 for one treated as already present, because every other outcome throws.
        /// </summary>
        public static int AddLocalPort(string portName)
        {
            PRINTER_DEFAULTS prDefaults = new PRINTER_DEFAULTS();
            string printerName = ",XcvMonitor Local Port";
            prDefaults.pDatatype = null;
            prDefaults.pDevMode = IntPtr.Zero;
            prDefaults.DesiredAccess = 0x00000001;
            IntPtr hPrinter = IntPtr.Zero;
            if (OpenPrinter(printerName, ref hPrinter, prDefaults) == 0)
            {
                throw new MyException.ConfigurationException("AddLocalPort : Failed to open  local Port Monitor Win32 Errorcode:" + Marshal.GetLastWin32Error());
            }
            // The terminator becomes part of the string, so the length below already counts it,
            // and a name that already ends in a null is not given a second one.
            if (!portName.EndsWith("\0"))
                portName += "\0";
            // Two bytes per UTF-16 character: for "abc", the padded "abc\0" has 4 characters,
            // which gives 8 bytes.
            uint localPortSize = (uint)portName.Length * 2;
            IntPtr ptrLocalPort = Marshal.AllocHGlobal((int)localPortSize);
            // Copying the char array writes the raw UTF-16 code units, terminator included, into
            // the buffer.
            Marshal.Copy(portName.ToCharArray(), 0, ptrLocalPort, portName.Length);
            uint needed;
            uint xcvStatus;

            try
            {
                // No output buffer is supplied, so both the output pointer and its size are zero.
                bool success = XcvData(hPrinter, "AddPort", ptrLocalPort, localPortSize, IntPtr.Zero, 0, out needed, out xcvStatus);
                if (success)
                {
                    if (xcvStatus == 0)
                    {
                        log.Info("AddLocalPort : local port added successfully for " + portName);
                    }
                    else
                        if (xcvStatus == 0xb7)
                        {
                            log.Info("AddLocalPort : port already exists " + portName);
                        }
                        else
                        {
                            throw new MyException.ConfigurationException("AddLocalPort : Failed to add local port for  " + portName + " Error code : " + xcvStatus);
                        }
                }
                else
                {
                    throw new MyException.ConfigurationException("AddLocalPort : Failed to add local port for  " + portName + " Couldn't send port information to local port monitor");
                }

            }
            catch (Exception ex)
            {
                throw new MyException.ConfigurationException("Inner exception in  addTCPMONPort", ex);
            }
            finally
            {
                ClosePrinter(hPrinter);
                Marshal.FreeHGlobal(ptrLocalPort);
            }
            // Reached only when xcvStatus was 0 or 0xb7.
            return (int)xcvStatus;
        }


        /// <summary>
        /// Deletes the Standard TCP/IP port whose name is built from Global.PORT_ABBREVATION and
        /// IPAddress, the same name addTCPMONPort creates. Only a failure to open the monitor
        /// throws; every other problem is logged, so removing a port that is not there does not
        /// stop the caller.
        /// </summary>
        public static void removeTCPMONPort(string IPAddress)
        {
            PRINTER_DEFAULTS prDefaults = new PRINTER_DEFAULTS();
            string printerName = ",XcvMonitor Standard TCP/IP Port";
            prDefaults.pDatatype = null;
            prDefaults.pDevMode = IntPtr.Zero;
            prDefaults.DesiredAccess = 0x00000001;
            IntPtr hPrinter = IntPtr.Zero;
            if (OpenPrinter(printerName, ref hPrinter, prDefaults) == 0)
            {
                throw new MyException.ConfigurationException("removeTCPMONPort : Failed to open  Standard TCP/IP Port Monitor for adding port for " + IPAddress + "Win32 Errorcode:" + Marshal.GetLastWin32Error());
            }
            log.Debug("addTCPMONPort :Standard TCP/IP Port Monitor opened successfully for deleting port for " + IPAddress);
            DELETE_PORT_DATA_1 prIP = new DELETE_PORT_DATA_1();
            prIP.psztPortName = Global.PORT_ABBREVATION + IPAddress;
            prIP.dwVersion = 1; //as per api docs
            prIP.dwReserved = 0; //must be 0 as per doc
            // The DeletePort request is just this small structure, and its marshalled size is sent
            // as the input length.
            uint querySize = (uint)Marshal.SizeOf(prIP);
            IntPtr queryPtr = Marshal.AllocHGlobal((int)querySize);
            Marshal.StructureToPtr(prIP, queryPtr, true);
            uint needed;
            uint xcvStatus;
            try
            {
                bool success = XcvData(hPrinter, "DeletePort", queryPtr, querySize, IntPtr.Zero, 0, out needed, out xcvStatus);
                if (success)
                {
                    if (xcvStatus == 0)
                    {
                        log.Info("removeTCPMONPort : TCP port deleted successfully for " + IPAddress);
                    }
                }
                else if (xcvStatus == 1796 || xcvStatus == 2)
                {
                    // When the call itself fails, the code treats statuses 1796 and 2 as the port
                    // already being gone, and logs that at info level instead of warning.
                    log.Info("removeTCPMONPort : port not there." + IPAddress);
                }
                else
                {
                    string ErrorMsg= "removeTCPMONPort : Failed to remove TCP port for  " + IPAddress + " Couldn't send port information to TCPMON";
                    log.Warn(ErrorMsg);
                }
            }
            catch (Exception ex)
            {
                // An exception here does not propagate; it is logged, and the finally block still
                // releases the handle and the buffer.
                log.Warn("removeTCPMONPort: some Inner exception in  removeTCPMONPort");
                MyException.DumpException(ex);
                log.Info("removeTCPMONPort: Ignoring problems of any port deleteion");
            }
            finally
            {
                ClosePrinter(hPrinter);
                Marshal.FreeHGlobal(queryPtr);
            }

        }
        /// <summary>
        /// Removes a Local Port monitor port by name, encoding the name the same way AddLocalPort
        /// does. A failure to open the monitor throws; every other outcome is only logged,
        /// including a nonzero status from a call that went through.
        /// </summary>
        public static void RemoveLocalPort(string portName)
        {
            PRINTER_DEFAULTS prDefaults = new PRINTER_DEFAULTS();
            string printerName = ",XcvMonitor Local Port";
            prDefaults.pDatatype = null;
            prDefaults.pDevMode = IntPtr.Zero; prDefaults.DesiredAccess = 0x00000001;
            IntPtr hPrinter = IntPtr.Zero;
            if (OpenPrinter(printerName, ref hPrinter, prDefaults) == 0)
            {
                throw new MyException.ConfigurationException("RemoveLocalPort : Failed to open  local Port Monitor Win32 Errorcode:" + Marshal.GetLastWin32Error());
            }
            if (!portName.EndsWith("\0"))
                portName += "\0";
            // Sized the same way as in AddLocalPort: the number of characters, terminator
            // included, times two bytes.
            uint localPortSize = (uint)portName.Length * 2;
            IntPtr ptrLocalPort = Marshal.AllocHGlobal((int)localPortSize);
            Marshal.Copy(portName.ToCharArray(), 0, ptrLocalPort, portName.Length); uint needed;
            uint xcvStatus;
            try
            {
                bool success = XcvData(hPrinter, "DeletePort", ptrLocalPort, localPortSize, IntPtr.Zero, 0, out needed, out xcvStatus);
                if (success)
                {
                    if (xcvStatus == 0)
                    {
                        log.Info("RemoveLocalPort : local port deleted successfully for " + portName);
                    }
                    else
                    {
                        string ErrorMesg = "RemoveLocalPort : Failed to delete local port for  " + portName + " Error code : " + xcvStatus;
                        log.Warn(ErrorMesg);
                    }
                }
                else if (xcvStatus == 1796 || xcvStatus == 2)
                {
                    // As with the TCP/IP port, statuses 1796 and 2 from a failed call are taken to
                    // mean the port does not exist.
                    log.Info("removeTCPMONPort : port not there." + portName);
                }
                else
                {
                    string ErrorMesg = "RemoveLocalPort : Failed to delete local port for  " + portName + " Couldn't send port information to local port monitor";
                    log.Warn(ErrorMesg);
                }
            }
            catch (Exception ex)
            {
                log.Warn("RemoveLocalPort: Inner exception in  RemoveLocalPort");
                MyException.DumpException(ex);
                log.Info("RemoveLocalPort: Ignoring problems of any port deleteion");
            }
            finally
            {
                ClosePrinter(hPrinter);
                Marshal.FreeHGlobal(ptrLocalPort);
            }
        }
        /// <summary>
        /// Installs a printer on the port named from Global.PORT_ABBREVATION and IPAddress by
        /// running printui once for each .inf file in infPath except ndps.inf, with PrinterModel
        /// choosing the model. Outcomes are recorded through SystemUtil.PrinttoCsvFile, which
        /// receives isViaCmd. Once the loop has started, infPath is deleted whatever happens. A
        /// ConfigurationException follows unless some run was confirmed by isPrinterInstalled and
        /// no later Process.Start returned null.
        /// </summary>
        public static void installPrinter(string IPAddress, string printerName, string infPath, string PrinterModel, bool isViaCmd = false)
        {
            
            string portName = Global.PORT_ABBREVATION + IPAddress;
            // GetFiles runs before the try, so a missing or unreadable infPath throws here and the
            // directory cleanup in finally is never reached.
            string[] files = Directory.GetFiles(infPath, "*.inf");
            Boolean isDriverInstallSuccess = false;
            try
            {
                // The loop does not stop after a success, so every remaining .inf file is run as
                // well.
                foreach (string DriverFile in files)
                {

                    //Copied from PrintUtil we dont troy to install depricated driver
                    if (DriverFile.Contains("ndps.inf"))
                    {
                        log.Debug("Ignoring depricated file:" + DriverFile);
                        continue;
                    }

                    try
                    {
                        ProcessStartInfo startInfo = new ProcessStartInfo("rundll32");
                        startInfo.Arguments = "printui.dll,PrintUIEntry /if /b \"" + StripQuotes(printerName) + "\" /r \"" + StripQuotes(portName) + "\" /f \"" + StripQuotes(DriverFile) + "\" /m \"" + StripQuotes(PrinterModel) + "\" ";
                        // Only runs that are not from the command line add the /q switch.
                        if (!isViaCmd)
                        {
                            startInfo.Arguments += " /q";
                        }
                        startInfo.WorkingDirectory = Environment.SystemDirectory;
                        using (Process printui = Process.Start(startInfo))
                        {
                            if (printui != null)
                            {
                                // WaitForExit with a timeout returns false if printui is still
                                // running, and that case is reported as a driver install timeout;
                                // the process is left running.
                                if (printui.WaitForExit(Global.TimeConsts.DRIVER_INSTALL_TIMEOUT))
                                {
                                    // Success is judged from the installed printer list rather
                                    // than from printui's exit code, which is only written into
                                    // the failure record.
                                    if (PrinterUtil.isPrinterInstalled(printerName))
                                    {
                                        SystemUtil.PrinttoCsvFile(isViaCmd, Global.csvSeparator, new string[] { "installDriverStatus" }, new string[] { "DriverinstallSuccess" });
                                        isDriverInstallSuccess = true;
                                        log.Debug("Printer Installed successfully");
                                    }
                                    else
                                    {
                                        SystemUtil.PrinttoCsvFile(isViaCmd, printui.ExitCode + Global.csvSeparator, new string[] { "installDriverStatus" }, new string[] { "DriverinstallFailed" });
                                        SystemUtil.PrinttoCsvFile(isViaCmd, Global.csvSeparator, new string[] { "installPrinterStatus" }, new string[] { "failed" });
                                        log.Error("installPrinter() - Failed to install driver:["+printerName+"]");
                                    }
                                }
                                else
                                {
                                    SystemUtil.PrinttoCsvFile(isViaCmd, Global.csvSeparator, new string[] { "installDriverStatus", "installPrinterStatus" },
                                        new string[] { "DriverinstallTimeout", "failed" });
                                    log.Error("Timeout for driver installation, failed to install driver properly");

                                }

                            }
                            else
                            {
                                // A null Process means no new process was started; this is
                                // recorded as a timeout and clears any earlier success.
                                SystemUtil.PrinttoCsvFile(isViaCmd, Global.csvSeparator, new string[] { "installDriverStatus", "installPrinterStatus" },
                                    new string[] { "DriverinstallTimeout", "failed" });
                                isDriverInstallSuccess = false;

                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any exception from one attempt ends the whole loop, and the finally
                        // block still deletes infPath.
                        throw new MyException.ConfigurationException("installPrinter: Inner exception while installing ptinter for:" + printerName, ex);
                    }
                }
            }
            finally
            {
                //Spooler service is crashing because of continious failures in printui drive install, seems sometimes it stratrs the installation in  background even after fails
                //so deleting the inf directory
                try
                {
                    log.Debug("installPrinter() - Deleting Directory" + infPath);
                    // The delete is recursive, and a failure here is only logged, so it does not
                    // replace the install result.
                    Directory.Delete(infPath, true);
                }
                catch (Exception ex)
                {
                    log.Warn("installPrinter() - Exception while deleting directory " + infPath +" : "+ ex);
                }

            }

            // This check runs only after the directory cleanup, so even a failed install leaves
            // infPath removed.
            if (!isDriverInstallSuccess)
            {
                throw new MyException.ConfigurationException("installPrinter: Inner exception while installing ptinter for:" + printerName);
            }
        }
        /// <summary>
        /// Matches each installed printer name with ordinal, case-sensitive string equality, so
        /// "Office" and "office" count as different printers.
        /// </summary>
        public static Boolean isPrinterInstalled(string printerName)
        {
            foreach (string printer in PrinterSettings.InstalledPrinters)
            {
                if (printer == printerName)
                {
                    log.Info("checkAndSetDefault : found our printer");
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Removes every double quote and passes null through unchanged; for example, a"b"c becomes
        /// abc.
        /// </summary>
        private static string StripQuotes(string value)
        {
            return value == null ? value : value.Replace("\"", "");
        }
    }
}

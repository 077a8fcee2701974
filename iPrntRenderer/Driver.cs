/*
 * Keeps the record of one printer driver installed by the renderer and counts, per mobile-server
 * driver URI, how many printer agents use it. Process is the entry point. For a driver name not
 * yet in Renderer.driverDictionary, it downloads and installs the driver and adds this instance to
 * the dictionary. Otherwise it adds a reference to the existing instance and checks it for
 * updates. DeRefer lowers the counts; when no URI is left, it removes the driver from the
 * dictionary and uninstalls its printer. An AutoResetEvent that starts signalled serves as a
 * per-driver lock, taken by TryAndLock and given back by Release.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Xml.Serialization;

using System.Threading;
using System.Runtime.Serialization.Json;

namespace iPrntRenderer
{
    /// <summary>
    /// One entry per distinct remote driver URI. Driver.AddRefer creates it with a count of 1, and
    /// Driver.DeRefer removes it once the count drops to zero.
    /// </summary>
    public class DriverRepositryRef
    {
        /* 
         * Driver URI of the remote mobile server. Required to refer driver in case of  
         * driver's auto upgrade
         */
        public string DriverURI { get; set; }

        /**
         * Number of printer agent are using this driver on the mobile server 
         */
        public int PACount { get; set; }

        /// <summary>
        /// Both properties start at their defaults: a null URI and a count of 0.
        /// </summary>
        public DriverRepositryRef()
        {

        }
    }

    public class Driver
    {
        /**
         * Driver name is the unique identifier for the driver.
         * Renderer follows the driver name with the remote server while takig the driver's update.
         */
        public string DriverName { get; set; }

        /// <summary>
        /// Holds at most one entry per URI string, since AddRefer increments an existing match
        /// instead of adding a duplicate. An empty list is what makes DeRefer drop and uninstall
        /// the driver.
        /// </summary>
        public List<DriverRepositryRef> DriverURIList { get; set; }

        /// <summary>
        /// Compared with the server's driverTimestamp via DateTimeOffset.Parse in
        /// checkAndInstallDriverUpdates, so it must hold text that DateTimeOffset can parse.
        /// </summary>
        public string TimeStamp { get; set; }

        public string Version { get; set; }


        // Newly added values for drivers update per server(iprint 4.23)
        public bool    isDefault { get; set; }

        /// <summary>
        /// Left out of both XML and data-contract serialization. Process sets it to the download
        /// path reported by IPPUtil.DownloadDriver.
        /// </summary>
        [XmlIgnore]
        [IgnoreDataMember]
        public String dirPath { get; set; }

        /// <summary>
        /// The key under which this instance sits in Renderer.driverDictionary. It is also the
        /// printer name used by the install, uninstall and installed checks. Process sets it to the
        /// driver name the server reports.
        /// </summary>
        public string driverKey { get; set; }
        /// <summary>
        /// UTC time text, refreshed after a fresh install, after a reinstall, and after each update
        /// check that completes without throwing.
        /// </summary>
        public string lastUpdatedTime { get; set; }

        [XmlIgnore]
        [IgnoreDataMember]
        public AutoResetEvent DriverAREvent { get; set; }

        /// <summary>
        /// The event starts signalled, so the first TryAndLock passes at once and later callers
        /// wait until Release.
        /// </summary>
        public Driver()
        {
            DriverURIList = new List<DriverRepositryRef>();
            DriverAREvent = new AutoResetEvent(true);
        }

        public void TryAndLock()
        {
            // WaitOne consumes the signal, so only one caller passes until Release sets it again.
            // It waits at most DRIVERS_PRINTERS_TIMEOUT, and its boolean result is not checked, so
            // the caller goes on after the timeout either way.
            DriverAREvent.WaitOne(Global.TimeConsts.DRIVERS_PRINTERS_TIMEOUT);
        }

        public void Release()
        {
            // Sets the event again, letting exactly one waiting thread pass.
            DriverAREvent.Set();
        }

        private static IRendererLog log = RendererLogManager.GetLogger(typeof(Driver));

        /**
         * Adds referal to the driver's uri from registering server.
         */
        public void AddRefer(String driverURI)
        {
            /*
             * Need to add the driver uri if it is new one.
             */
            bool uriExists = false;
            // Linear search by exact, case-sensitive string equality.
            foreach (DriverRepositryRef reference in DriverURIList)
            {
                if (reference.DriverURI == driverURI)
                {
                    // For example, a second printer agent using the same URI raises PACount from 1
                    // to 2.
                    reference.PACount++;
                    uriExists = true;
                    break;
                }
            }
            if (!uriExists)
            {
                DriverRepositryRef newReference = new DriverRepositryRef();
                // A new entry starts at a count of 1 for the agent that caused it.
                newReference.PACount++;
                newReference.DriverURI = driverURI;
                DriverURIList.Add(newReference);
            }
        }

        /* Dereference the driver's uri 
         * Remove the printer driver only if the number of printer agent using are 
         * zero wrt this driver
         */
        public void DeRefer(String driverURI)
        {
            // The lock is held across both the count change and the possible uninstall, and the
            // finally block releases it even if the uninstall throws.
            TryAndLock();
            try
            {
                // The loop walks backwards so that RemoveAt cannot shift an unvisited item. It
                // stops at the first match, so only one reference is dropped per call.
                for (int iReferenceCount = DriverURIList.Count - 1; iReferenceCount >= 0; --iReferenceCount)
                {
                    if (DriverURIList[iReferenceCount].DriverURI == driverURI)
                    {
                        DriverRepositryRef reference = DriverURIList[iReferenceCount];
                        // Pre-decrement: a count of 2 becomes 1 and the entry stays, while a count
                        // of 1 becomes 0 and the entry is removed.
                        if (--reference.PACount != 0)
                            break;
                        else
                        {
                            DriverURIList.RemoveAt(iReferenceCount);
                            break;
                        }
                    }
                }

                // This runs even when the URI was not found. The driver is dropped from the
                // dictionary and its printer uninstalled only when no URI references remain.
                if (DriverURIList.Count() == 0)
                {
                    Renderer.driverDictionary.Remove(driverKey);
                    PrinterSettings.UninstallLocalPrinterEx(driverKey);
                }
            }
            finally
            {
                Release();
            }
        }

        /// <summary>
        /// Moves one reference from the old URI to the new one. The new reference is added before
        /// the old one is dropped, so the list never passes through empty. Unlike DeRefer, this
        /// neither takes the lock nor uninstalls anything.
        /// </summary>
        public void UpdateURI(String oldDriverURI, String newDriverURI)
        {
            AddRefer(newDriverURI);
            for (int iReferenceCount = DriverURIList.Count - 1; iReferenceCount >= 0; --iReferenceCount)
            {
                if (DriverURIList[iReferenceCount].DriverURI == oldDriverURI)
                {
                    DriverRepositryRef reference = DriverURIList[iReferenceCount];
                    if (--reference.PACount != 0)
                        break;
                    else
                    {
                        DriverURIList.RemoveAt(iReferenceCount);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// If no printer named driverKey is installed, it reinstalls the driver on the dummy port
        /// and returns driverKey. Otherwise it asks the server for the driver's details and
        /// reinstalls only when the server's timestamp is newer. It returns the driver name
        /// reported by the server. Release is called on both return paths.
        /// </summary>
        public String checkAndInstallDriverUpdates(String driverURI, bool isDefault, String port)
        {
            TryAndLock();
            
            if (PrinterUtil.isPrinterInstalled(driverKey) == false)
            {
                installPrinterDriver(driverURI);
                Release();
                return driverKey;
            }

            log.Info("Checking Driver " + driverURI + " for updates", new string[] { });

            MSR_DRIVER driver = default(MSR_DRIVER);
            try
            {
                IPPUtil.GetDriverInformation(driverURI, ref driver);

                // Only a strictly later server timestamp triggers a reinstall; an equal or earlier
                // one leaves the installed driver as it is.
                if (DateTimeOffset.Parse(driver.driverTimestamp) > DateTimeOffset.Parse(TimeStamp))
                {
                    log.Info("Driver timestamp has been updated to " + driver.driverTimestamp + " from " + TimeStamp, new string[] { });
                    String driverPath = String.Empty;
                    IPPUtil.DownloadDriver(driverURI, driver.driverName, ref driverPath);
                    // The existing printer is uninstalled before the freshly downloaded files are
                    // installed on the given port under the same name.
                    PrinterSettings.UninstallLocalPrinterEx(driver.driverName);
                    PrinterUtil.installPrinter(port, driver.driverName, driverPath, driver.driverName, false);
                    // The new timestamp is stored only after the install call returns, so a failed
                    // reinstall leaves the old timestamp and the next check tries again.
                    TimeStamp         = driver.driverTimestamp;
                }
                lastUpdatedTime = DateTimeOffset.UtcNow.ToString();
            }
            catch (MyException.ConfigurationException ex)
            {
                log.Warn("Exception : CheckandinstallDriverUpdates" + ex, new string[] { });
            }
            catch(Exception ex)
            {
                log.Warn("Exception while Performing AutoDriver Updates" + ex, new string[] { });
            }

            log.Info("Realeasing mutex for driver " + driver.driverName, new string[] { });
            Release();
            return driver.driverName;

        }


        /// <summary>
        /// Looks up the driver at driverURI and uses its reported name as the dictionary key. If
        /// the driver is new, this instance is filled in and registered. If it is already known,
        /// the existing dictionary instance is updated and this instance is left unused. References
        /// are counted against driverUriOnRMS from the server reply, not against the driverURI
        /// argument. isViaCmd controls the CSV rows written for command-line runs.
        /// </summary>
        public String Process(String driverURI, bool isdefault, String port,bool isViaCmd=false) 
        {
                       
            try
            {
                MSR_DRIVER driver = default(MSR_DRIVER);
                IPPUtil.GetDriverInformation(driverURI, ref driver);
                // This local variable hides the driverKey field until this.driverKey is assigned
                // below.
                String driverKey = driver.driverName;

                SystemUtil.PrinttoCsvFile(isViaCmd, driverKey+Global.csvSeparator, new string[] { "driverName" }, null);

                if (Renderer.driverDictionary.ContainsKey(driverKey) == false)
                {
                    SystemUtil.PrinttoCsvFile(isViaCmd, Global.csvSeparator, new string[] { "isDriverInstalled" }, new string[] { "no" });

                    String driverPath = String.Empty;
                    IPPUtil.DownloadDriver(driverURI, driverKey, ref driverPath);
                    // The TCP monitor port must exist before a printer can be installed on it.
                    PrinterUtil.addTCPMONPort(port);
                    PrinterUtil.installPrinter(port, driverKey, driverPath, driver.driverName, isViaCmd);
                    dirPath = driverPath;
                    DriverName = driver.driverName;
                    AddRefer(driver.driverUriOnRMS);
                    TimeStamp = driver.driverTimestamp;
                    Version = driver.driverVersion;
                    isDefault = isdefault;
                    this.driverKey = driverKey;
                    lastUpdatedTime = DateTimeOffset.UtcNow.ToString();

                    // The instance is added to the dictionary only after download and install have
                    // succeeded, so a failure leaves the dictionary unchanged.
                    Renderer.driverDictionary.Add(driverKey, this);
                }
                else
                {
                    SystemUtil.PrinttoCsvFile(isViaCmd, Global.csvSeparator, new string[] { "isDriverInstalled", "installationStatus" }, new string[] { "yes", "Not Applicable" });

                    Renderer.driverDictionary[driverKey].AddRefer(driver.driverUriOnRMS);
                    // A request can only set isDefault to true here; a request with false leaves
                    // an earlier true in place.
                    if (isdefault == true)
                        Renderer.driverDictionary[driverKey].isDefault = true;
                    // Its returned name is ignored, and it logs instead of rethrowing, so Process
                    // still returns driverKey.
                    Renderer.driverDictionary[driverKey].checkAndInstallDriverUpdates(driver.driverUriOnRMS, isdefault, port);
                }
                return driverKey;
            }
            catch (MyException.ConfigurationException ex)
            {
                throw new MyException.ConfigurationException("Exception in internal function calls in Process", ex);
            }
            catch (Exception ex)
            {
                throw new MyException.ConfigurationException("Exception in Process", ex);
            }

        }

        /**
         * Downloads the driver from the given uri and installs
         * it on the dummy port.
         */
        public bool installPrinterDriver(String driverURI)
        {
            try
            {
                String driverPath = String.Empty;
                IPPUtil.DownloadDriver(driverURI, driverKey, ref driverPath);
                PrinterUtil.addTCPMONPort(Global.DUMMY_PORT);
                PrinterUtil.installPrinter(Global.DUMMY_PORT, driverKey, driverPath, driverKey, false);
                lastUpdatedTime = DateTimeOffset.UtcNow.ToString();
                return true;
            }
            catch (Exception ex)
            {
                log.Warn("Exception while installing the driver " + driverKey + ":" + ex, new string[] { });
            }
            return false;
        }
    }
}

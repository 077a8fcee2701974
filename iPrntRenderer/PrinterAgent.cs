using System;
using System.Runtime.Serialization;
using System.Threading;

namespace iPrntRenderer
{
    /// <summary>
    /// A printer agent (PA) that a mobile print server assigned to the renderer. Its jobs are converted through
    /// the printer of its driver (DriverKey), or of the server's default driver when it has none.
    /// </summary>
    [DataContract(Name = "PrinterAgent")]
    public class PrinterAgent
    {
        private static IRendererLog log = RendererLogManager.GetLogger(typeof(PrinterAgent));

        [DataMember]
        public string id { get; set; }

        [DataMember]
        public string IPAddress { get; set; }

        [DataMember]
        public string driverURI { get; set; }

        [DataMember]
        public string DriverKey { get; set; }

        private AutoResetEvent printerAREvent;

        private AutoResetEvent PrinterAREvent
        {
            get
            {
                lock (this)
                {
                    if (printerAREvent == null)
                        printerAREvent = new AutoResetEvent(true);
                    return printerAREvent;
                }
            }
        }

        public void TryAndLock()
        {
            PrinterAREvent.WaitOne(Global.TimeConsts.DRIVERS_PRINTERS_TIMEOUT);
        }

        public void Release()
        {
            PrinterAREvent.Set();
        }

        /// <summary>
        /// Asks the server which driver the PA uses now. When the server has given it another driver, that driver is
        /// installed and the old one loses this reference. Returns the PA's driver URI, empty when it uses the default driver.
        /// </summary>
        public string checkAssociatationChange(PairedMobileServer server)
        {
            ProxyPrinterList assigned = new Rest(server.ServerDNS).GetPrinterAgents(server);
            if (assigned == null || assigned.printerAgentList == null)
                return driverURI;

            foreach (PrinterAgent current in assigned.printerAgentList)
            {
                if (current.id != id || current.driverURI == driverURI)
                    continue;

                log.Info("checkAssociatationChange : driver of " + id + " changed from " + driverURI + " to " + current.driverURI);
                string oldDriverKey = DriverKey;
                string oldDriverURI = driverURI;
                if (String.IsNullOrEmpty(current.driverURI))
                    DriverKey = null;
                else
                    DriverKey = new Driver().Process(current.driverURI, false, IPAddress);
                driverURI = current.driverURI;
                if (!String.IsNullOrEmpty(oldDriverKey) && Renderer.driverDictionary.ContainsKey(oldDriverKey))
                    Renderer.driverDictionary[oldDriverKey].DeRefer(oldDriverURI);
            }
            return driverURI;
        }
    }
}

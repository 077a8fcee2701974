using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace iPrntRenderer
{
    /// <summary>
    /// A mobile print server the renderer is paired with: its address, the renderer id it issued, its default
    /// driver and the printer agents it assigned. Saved in the renderer's database through ProxyRegisteredServers.
    /// </summary>
    [DataContract(Name = "PairedMobileServer")]
    public class PairedMobileServer
    {
        [DataMember]
        public string ServerDNS { get; set; }

        [DataMember]
        public string ServerMgmtIP { get; set; }

        [DataMember]
        public string AssignedRendererId { get; set; }

        [DataMember]
        public string defaultDriverKey { get; set; }

        [DataMember]
        public string defaultDriverURI { get; set; }

        [DataMember]
        public RendererState rendererState { get; set; }

        [DataMember]
        private Dictionary<string, PrinterAgent> _printerAgents;

        public Dictionary<string, PrinterAgent> PrinterAgentDictionary
        {
            get
            {
                if (_printerAgents == null)
                    _printerAgents = new Dictionary<string, PrinterAgent>();
                return _printerAgents;
            }
            set { _printerAgents = value; }
        }

        /// <summary>
        /// Heartbeats missed in a row; a server past MIN_INCATIVE_SERV_COUNT is taken as inactive.
        /// </summary>
        public int ServerStatusCount { get; set; }

        /// <summary>
        /// The printer and port that convert the jobs of a PA: its driver's printer on the PA's port,
        /// or the default driver's printer on the dummy port.
        /// </summary>
        public void getRendererPrinter(string printerId, out string rendererPrinterName, out string rendererPort)
        {
            PrinterAgent printerAgent;
            if (printerId != null && PrinterAgentDictionary.TryGetValue(printerId, out printerAgent) && !String.IsNullOrEmpty(printerAgent.DriverKey))
            {
                rendererPrinterName = printerAgent.DriverKey;
                rendererPort = Global.PORT_ABBREVATION + printerAgent.IPAddress;
                return;
            }
            rendererPrinterName = defaultDriverKey;
            rendererPort = Global.PORT_ABBREVATION + Global.DUMMY_PORT;
        }
    }
}

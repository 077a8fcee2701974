/*
 * A server's reply to a request for printer agents: the agent list and an error code.
 */
using System.Collections.Generic;

namespace iPrntRenderer
{
    public class ProxyPrinterList
    {
        public List<PrinterAgent> printerAgentList { get; set; }
        public int errorCode { get; set; }
    }
}

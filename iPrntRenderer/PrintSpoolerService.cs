using System.Management;
using System.Printing;
using System.ServiceProcess;
using System.Threading;

namespace iPrntRenderer
{
    public sealed class PrintSpoolerService : WindowsService
    {
        /*
         * This auto reset event is used to synchronize print spooler operations in order to manage
         * the print spooler service threads. Consider an example where there are two print requests simultaneuosly,
         * one for printing and the other for attribute retrieval from a printer. Following is the order of execution
         * 1. gets the lock on the AR object
         * 2. Get the driver for printing
         * 3. Release the lock,
         * 4. gets the lock on AR object
         * 5. Get the driver for retriving printer attributes
         * 6. Release the lock
         */
        public AutoResetEvent SpoolerAREvent {
            get;
            set;
        }

        private PrintSpoolerService()
        {
            this.SpoolerAREvent = new AutoResetEvent(true);
            
            this.sc = new ServiceController(Global.PRINT_SPOOLER_SERVICE);
        }

        private static readonly PrintSpoolerService _instance = new PrintSpoolerService();

        public static PrintSpoolerService Instance
        {
            get
            {
                return PrintSpoolerService._instance;
            }
        }

        //*********************************************CODE FOR SERIALIZED ACCESS TO THE PRINTER ATTRIBUTES*****************************************
        public void TryAndLock()
        {
            this.SpoolerAREvent.WaitOne(Global.TimeConsts.DRIVERS_PRINTERS_TIMEOUT);
        }

        public void Release()
        {
            this.SpoolerAREvent.Set();
        }

        //*********************************************CODE FOR SERIALIZED ACCESS TO THE PRINTER ATTRIBUTES END*************************************
    }
}

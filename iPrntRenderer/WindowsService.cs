using System;
using System.ServiceProcess;

namespace iPrntRenderer
{
    /// <summary>
    /// Base for a Windows service the renderer controls; the derived class sets sc in its constructor.
    /// </summary>
    public abstract class WindowsService
    {
        private static IRendererLog log = RendererLogManager.GetLogger(typeof(WindowsService));
        private static readonly TimeSpan timeout = TimeSpan.FromMilliseconds(Global.TimeConsts.SERVICE_RESET_WAIT);
        protected ServiceController sc;

        /// <summary>
        /// True when the service is running; a failed query reports it as not running.
        /// </summary>
        public bool CheckStatus()
        {
            try
            {
                sc.Refresh();
                return sc.Status == ServiceControllerStatus.Running;
            }
            catch (Exception e)
            {
                log.Error("CheckStatus: unable to query the service status: {0}", e.Message);
                return false;
            }
        }

        /// <summary>
        /// Starts the service and waits until it runs; throws when it cannot be started in time.
        /// </summary>
        public void Start()
        {
            sc.Start();
            sc.WaitForStatus(ServiceControllerStatus.Running, timeout);
        }

        /// <summary>
        /// Stops the service and waits until it has stopped; throws when it cannot be stopped in time.
        /// </summary>
        public void Stop()
        {
            sc.Stop();
            sc.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
        }
    }
}

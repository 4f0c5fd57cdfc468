/*
 * Runs the HandlingWrapper as a Windows service. OnStart creates and starts a wrapper, then
 * registers a one-shot thread-pool wait on the wrapper's ShutdownEvent that calls Stop when the
 * event is set. OnStop removes that wait and then ends the wrapper.
 */
using System;
using System.ServiceProcess;
using System.Threading;

namespace HDMService
{
    class HDGUARDremoteServiceService : ServiceBase
    {
        #region Variablen
        private HandlingWrapper handling;
        private RegisteredWaitHandle ShutdownWait;
        #endregion

        public HDGUARDremoteServiceService()
        {
            this.ServiceName = "HDGUARDremoteService";
        }

        protected override void OnStart(String[] args)
        {
            handling = new HandlingWrapper();
            handling.StartWrapper();
            // The wrapper shuts itself down when the licence is no longer valid: the service stops then
            ShutdownWait = ThreadPool.RegisterWaitForSingleObject(handling.ShutdownEvent, delegate { this.Stop(); }, null, Timeout.Infinite, true);
        }

        protected override void OnStop()
        {
            // Unregistering before EndWrapper means a ShutdownEvent set while the wrapper ends can
            // no longer call Stop a second time. OnStop expects OnStart to have run, since
            // ShutdownWait and handling are only set there.
            ShutdownWait.Unregister(null);
            handling.EndWrapper();
        }
    }
}

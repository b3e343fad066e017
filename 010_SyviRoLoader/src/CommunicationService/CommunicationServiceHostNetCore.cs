/*
 * Runs CommunicationServiceManager as a native service. OnStart creates the manager and passes it
 * the start arguments, and OnStop stops it. A failure in either method is written to the Windows
 * Application event log (ids 1202 and 1203) and then rethrown, so the host still sees the failure.
 */
using SyviRo.Loader.CommunicationService.ServiceHost;
using SyviRo.Loader.CommunicationCore;

namespace SyviRo.Loader.CommunicationService
{
    public sealed class CommunicationServiceHostNetCore : NativeServiceBase
    {
        private CommunicationServiceManager _manager;

        public CommunicationServiceHostNetCore()
        {
            ServiceName = "TALTATIA Update Client";
        }

        protected override void OnStart(string[] args)
        {
            try
            {
                _manager = new CommunicationServiceManager();
                _manager.Start(args);
            }
            catch (System.Exception ex)
            {
                WindowsLog.WriteLoaderWindowsApplicationLog(
                    "CommunicationServiceHostNetCore.OnStart failed.\r\n\r\n" + ex,
                    WindowsLog.LogType.EventLog,
                    1202,
                    "DalroTec",
                    "Application");
                throw;
            }
        }

        protected override void OnStop()
        {
            try
            {
                // The null-conditional call makes a stop after a failed construction, which leaves
                // _manager null, do nothing.
                _manager?.Stop();
            }
            catch (System.Exception ex)
            {
                WindowsLog.WriteLoaderWindowsApplicationLog(
                    "CommunicationServiceHostNetCore.OnStop failed.\r\n\r\n" + ex,
                    WindowsLog.LogType.EventLog,
                    1203,
                    "DalroTec",
                    "Application");
                throw;
            }
        }
    }
}

using System.ServiceProcess;

namespace SyviRo.Loader.CommunicationService.ServiceHost
{
    /// <summary>
    /// Base of the Windows service host. ServiceBase of System.ServiceProcess.ServiceController does
    /// the work with the service control manager: ServiceName, OnStart, OnStop and the static Run.
    /// </summary>
    public abstract class NativeServiceBase : ServiceBase
    {
    }
}

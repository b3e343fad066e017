using SyviRo.Loader.CommunicationCore;
using SyviRo.Loader.CommunicationCore.LoaderCore;

namespace SyviRo.Loader.Visual
{
    /// <summary>
    /// Start of the visual loader with a connected communication service and the client data it
    /// exchanged with the application server.
    /// </summary>
    public interface IVisualLoaderArgs
    {
        void Run(ICommunicationService communicationService, ServerAddress serverAddress, LoaderCommData dataFromClient, LoaderCommData dataFromServer, bool isWeb, string[] args);
    }
}

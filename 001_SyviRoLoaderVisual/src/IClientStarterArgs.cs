using System.ComponentModel;
using SyviRo.Loader.CommunicationCore;
using SyviRo.Loader.CommunicationCore.LoaderCore;

namespace SyviRo.Loader.Visual
{
    /// <summary>
    /// Implemented by the client's starter (SyviRo.Client.Window.ClientStarter), which the visual
    /// loader creates from the downloaded client version and hands the session data before Start.
    /// </summary>
    public interface IClientStarterArgs
    {
        string ClientStartDir { get; set; }
        ServerAddress ServerAddress { get; set; }
        LoaderCommData DataFromClient { get; set; }
        LoaderCommData DataFromServer { get; set; }
        string[] Args { get; set; }

        /// <summary>
        /// Address the client uses to reach the loader side; null when none is known.
        /// </summary>
        ServerAddress LoaderRemoteAddress { get; set; }

        /// <summary>
        /// Percent and text of the client's own start-up, shown on the splash.
        /// </summary>
        event ProgressChangedEventHandler LoadingProgressChanged;

        /// <summary>
        /// Called on the UI thread.
        /// </summary>
        void Start();
    }
}

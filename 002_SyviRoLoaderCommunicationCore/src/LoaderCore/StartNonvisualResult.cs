namespace SyviRo.Loader.CommunicationCore.LoaderCore
{
    /// <summary>
    /// Result of StartAutomaticUpdateNOnvisual method.
    /// </summary>
    public sealed class StartNonvisualResult
    {
        /// <summary>
        /// Gets or sets the result status of automatic update.
        /// </summary>
        public string Status
        {
            // All members are plain auto-properties with no validation. Whatever the producer does
            // not set stays null.
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the result message.
        /// </summary>
        public string Message
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the server address that served the nonvisual handoff.
        /// </summary>
        public ServerAddress ServerAddress
        {
            // When this entry is Hidden, its ToString prints only "***".
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the visual loader path that was ready for launch.
        /// </summary>
        public string VisualLoaderPath
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the nonvisual communication loader version used by the remote service.
        /// </summary>
        public string CommLoaderVersion
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the XML request used to collect client environment values.
        /// </summary>
        public LoaderCommData ClientInfoRequest
        {
            // ClientInfoRequest and ClientInfoResponse are the two halves of one
            // client-environment exchange.
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the XML response containing collected client environment values.
        /// </summary>
        public LoaderCommData ClientInfoResponse
        {
            get;
            set;
        }
    }
}

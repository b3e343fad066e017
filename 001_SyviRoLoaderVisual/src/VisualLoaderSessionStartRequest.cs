/*
 * Holds the session id, start arguments and serialized strings for the server address and the
 * client info request and response, used to start a visual loader session.
 */
using System.Windows;
using System.Runtime.Loader;

namespace SyviRo.Loader.Visual
{
    public sealed class VisualLoaderSessionStartRequest
    {
        public string SessionId { get; set; }
        public string[] Args { get; set; }
        public string ServerAddressJson { get; set; }
        public string ClientInfoRequestJson { get; set; }
        public string ClientInfoResponseJson { get; set; }
    }
}

using System;

namespace MELTETIX.SimpleTestGUI.Utilities
{
    /// <summary>
    /// The setting that points the servers the program talks to (call-tree service, update
    /// manifest, image upload, Google and Apple sign-in) at another host: when the environment
    /// variable MELTETIX_HOST_BASE holds a base address (e.g. http://127.0.0.1:5080), it replaces the
    /// scheme, host and port of each such address; unset, the addresses stay as written.
    /// </summary>
    public static class HostSettings
    {
        public const string VariableName = "MELTETIX_HOST_BASE";

        public static string Url(string url)
        {
            var hostBase = Environment.GetEnvironmentVariable(VariableName);
            if (string.IsNullOrWhiteSpace(hostBase))
                return url;
            var uri = new Uri(url);
            return hostBase.TrimEnd('/') + uri.PathAndQuery;
        }
    }
}

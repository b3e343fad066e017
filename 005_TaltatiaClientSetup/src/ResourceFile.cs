using System.IO;

namespace Taltatia.Client.Setup
{
    /// <summary>The files that the launcher carries as embedded resources.</summary>
    internal static class ResourceFile
    {
        /// <summary>
        /// Each access reads the resource again and returns a new array.
        /// </summary>
        internal static byte[] SyviRo_Client_Installer_NetCore_64 => Read("SyviRo.Client.Installer.NetCore.64.msi");

        static byte[] Read(string name)
        {
            // The name must match the manifest resource name exactly. An unknown name gives a null
            // stream, and CopyTo then throws.
            using var stream = typeof(ResourceFile).Assembly.GetManifestResourceStream(name);
            using var buffer = new MemoryStream();
            stream.CopyTo(buffer);
            return buffer.ToArray();
        }
    }
}

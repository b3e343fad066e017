using System.Diagnostics;
using System.Net.Sockets;

namespace SyviRo.Loader.CommunicationService.Tests;

/// <summary>
/// Starts the application-server stand-in (stubs/AppServer) as its own process on a loopback
/// port, serving a folder of client files: the client (its main assembly, whose version is the
/// client version, and a data file), the visual loader and the communication core. Any assembly
/// serves as a payload.
/// </summary>
internal static class AppServerStandIn
{
    public const string ClientDataFile = "Data/settings.txt";

    public static Process Start(string folder, int port, string clientAssembly)
    {
        var baseDirectory = AppContext.BaseDirectory;
        Directory.CreateDirectory(Path.Combine(folder, "Client", "Data"));
        Directory.CreateDirectory(Path.Combine(folder, "VisLoader"));
        Directory.CreateDirectory(Path.Combine(folder, "Communication"));
        File.Copy(Path.Combine(baseDirectory, clientAssembly), Path.Combine(folder, "Client", "SyviRo.Client.Window.dll"));
        File.WriteAllText(Path.Combine(folder, "Client", ClientDataFile), "client data " + port);
        // The visual loader must carry the version of the communication core it comes with.
        File.Copy(Path.Combine(baseDirectory, "SyviRo.Utils.dll"), Path.Combine(folder, "VisLoader", "SyviRo.Loader.Visual.dll"));
        File.Copy(Path.Combine(baseDirectory, "SyviRo.Loader.CommunicationCore.dll"), Path.Combine(folder, "Communication", "SyviRo.Loader.CommunicationCore.dll"));

        var startInfo = new ProcessStartInfo("dotnet")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        foreach (var argument in new[] { Path.Combine(baseDirectory, "AppServer.dll"), "--host", "127.0.0.1", "--port", port.ToString(), "--folder", folder, "--data", folder + "-cache" })
        {
            startInfo.ArgumentList.Add(argument);
        }

        var process = Process.Start(startInfo)!;
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (DateTime.UtcNow < deadline && !process.HasExited)
        {
            try
            {
                using var probe = new TcpClient();
                probe.Connect("127.0.0.1", port);
                return process;
            }
            catch (SocketException)
            {
                Thread.Sleep(100);
            }
        }

        throw new InvalidOperationException("The application-server stand-in did not start on port " + port + ".");
    }
}

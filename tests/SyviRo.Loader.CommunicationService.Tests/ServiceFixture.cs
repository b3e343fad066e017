using System.Diagnostics;
using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json;
using SyviRo.Loader.CommunicationCore.LoaderCore;
using SyviRo.Loader.CommunicationCore.NamedPipes;
using SyviRo.Loader.CommunicationCore.Utils;
using Xunit;

namespace SyviRo.Loader.CommunicationService.Tests;

/// <summary>
/// The service as Program joins it in console mode with --proxy, and two application-server
/// stand-ins (stubs/AppServer) on loopback ports: one for the pipe jobs, one that usage.csv names
/// for the periodic update. The service's machine-wide folders under CommonApplicationData
/// (its settings and client cache, usage.csv) are moved aside before the start and put back
/// afterwards, so the service starts from empty ones with CommunicationService.xml (one-second
/// poll intervals) and usage.csv of the tests; LocalApplicationData points at a temporary folder.
/// </summary>
public sealed class ServiceFixture : IDisposable
{
    public const string PipeName = "TaltatiaCommunicationPipe";

    private readonly List<Process> _appServers = new();
    private readonly Dictionary<string, string> _savedFolders = new();
    private readonly string _savedTempFolder;
    private readonly FileStream _machineFoldersLock = MachineFoldersLock.Take();

    public ServiceFixture()
    {
        TempRoot = Path.Combine(Path.GetTempPath(), "csvc-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(TempRoot);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(TempRoot, "home"));
        // .NET puts the pipe's Unix socket in the temporary folder: a folder of this run keeps the
        // service's pipe apart from other test projects that serve the same pipe name.
        _savedTempFolder = Environment.GetEnvironmentVariable("TMPDIR");
        Directory.CreateDirectory(Path.Combine(TempRoot, "tmp"));
        Environment.SetEnvironmentVariable("TMPDIR", Path.Combine(TempRoot, "tmp"));
        // The service's settings, usage.csv and client cache: moved aside for the run, put back in Dispose.
        Save(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TALTATIA Software"));
        Save(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Northwind Labs"));

        Port = GetFreePort(_ => true);
        _appServers.Add(AppServerStandIn.Start(Path.Combine(TempRoot, "server"), Port, "System.ServiceProcess.ServiceController.dll"));

        // The periodic prefetch waits a jitter of up to 20 minutes that the service derives from the
        // server and client version; a port is picked whose jitter is below a second.
        PeriodicClientVersion = AssemblyName.GetAssemblyName(Path.Combine(AppContext.BaseDirectory, "xunit.core.dll")).Version!.ToString();
        var jitter = typeof(CommunicationServiceManager).GetMethod("ComputeDeterministicPrefetchJitter", BindingFlags.NonPublic | BindingFlags.Static)!;
        PeriodicPort = GetFreePort(port => (TimeSpan)jitter.Invoke(null, new object[] { new ServerAddress { Host = "127.0.0.1", Port = port }, PeriodicClientVersion })! < TimeSpan.FromSeconds(1));
        _appServers.Add(AppServerStandIn.Start(Path.Combine(TempRoot, "periodic-server"), PeriodicPort, "xunit.core.dll"));

        ProxyPort = GetFreePort(_ => true);
        Directory.CreateDirectory(Path.GetDirectoryName(CommunicationServiceConfig.ConfigFilePath)!);
        File.WriteAllText(CommunicationServiceConfig.ConfigFilePath,
            "<CommunicationServiceConfig><Settings><BackgroundPollIntervalSeconds>1</BackgroundPollIntervalSeconds>" +
            "<ProxyBackgroundPollIntervalSeconds>1</ProxyBackgroundPollIntervalSeconds></Settings></CommunicationServiceConfig>");
        UsagePolicy.EnsureStorageDirectory();
        File.WriteAllLines(UsagePolicy.UsageCsvPath, new[]
        {
            UsageRecord.CsvHeader,
            $"|127.0.0.1|{PeriodicPort},,127.0.0.1,{PeriodicPort},0.0.0.1,{DateTime.UtcNow:O},{DateTime.UtcNow:O},0,net10",
        });

        Manager = new CommunicationServiceManager();
        Manager.Start(new[] { "--console", "--proxy", "--proxy-host=127.0.0.1", "--proxy-port=" + ProxyPort });
    }

    public string TempRoot { get; }

    public int Port { get; }

    public int PeriodicPort { get; }

    public string PeriodicClientVersion { get; }

    public int ProxyPort { get; }

    public const string ProxyClientVersion = "9.8.7.6";

    public string ServerArgument => "127.0.0.1:" + Port;

    public CommunicationServiceManager Manager { get; }

    public void Dispose()
    {
        Manager.Stop();
        foreach (var appServer in _appServers)
        {
            try
            {
                appServer.Kill(true);
                appServer.WaitForExit(5000);
            }
            catch
            {
            }
        }

        foreach (var saved in _savedFolders)
        {
            TryDelete(saved.Key);
            if (saved.Value != null)
            {
                Directory.Move(saved.Value, saved.Key);
            }
        }

        _machineFoldersLock.Dispose();
        Environment.SetEnvironmentVariable("TMPDIR", _savedTempFolder);
        TryDelete(TempRoot);
    }

    /// <summary>
    /// One envelope out, one back, on its own connection, as the loaders talk to the service.
    /// </summary>
    public static async Task<NamedPipeEnvelope<JsonElement>> SendAsync<TPayload>(string messageType, string sessionId, TPayload payload)
    {
        using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        await pipe.ConnectAsync(10000);
        await NamedPipeFraming.WriteAsync(pipe, NamedPipeEnvelope<TPayload>.Create(messageType, sessionId, payload), CancellationToken.None);
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        return await NamedPipeFraming.ReadAsync<JsonElement>(pipe, timeout.Token);
    }

    /// <summary>
    /// LoaderCommData and ServerAddress carry fields, as NamedPipeFraming writes them.
    /// </summary>
    public static T Payload<T>(NamedPipeEnvelope<JsonElement> envelope)
    {
        return envelope.Payload.Deserialize<T>(new JsonSerializerOptions { IncludeFields = true });
    }

    private void Save(string folder)
    {
        string saved = null;
        if (Directory.Exists(folder))
        {
            // Beside the folder, on its file system, so that the move is a rename.
            saved = folder + "." + Path.GetFileName(TempRoot);
            Directory.Move(folder, saved);
        }

        _savedFolders[folder] = saved;
    }

    private static void TryDelete(string folder)
    {
        try
        {
            Directory.Delete(folder, true);
        }
        catch
        {
        }
    }

    private static int GetFreePort(Func<int, bool> accept)
    {
        for (var port = 40000 + Random.Shared.Next(5000); port < 65000; port++)
        {
            if (!accept(port))
            {
                continue;
            }

            try
            {
                var listener = new TcpListener(IPAddress.Loopback, port);
                listener.Start();
                listener.Stop();
                return port;
            }
            catch (SocketException)
            {
            }
        }

        throw new InvalidOperationException("No free port.");
    }
}

[CollectionDefinition("service")]
public sealed class ServiceCollection : ICollectionFixture<ServiceFixture>
{
}

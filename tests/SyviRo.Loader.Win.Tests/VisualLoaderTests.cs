using System.Reflection;
using System.Text.Json;
using SyviRo.Loader.CommunicationCore;
using SyviRo.Loader.CommunicationCore.LoaderCore;
using SyviRo.Loader.Visual;
using Xunit;
using CoreNamedPipes = SyviRo.Loader.CommunicationCore.NamedPipes;

namespace SyviRo.Loader.Win.Tests;

/// <summary>
/// The visual loader without WPF: Run, PostRun, the splash and the client window need it, so the
/// checks below go through the members that RunFromCommunicationServiceSession, PostRunThread
/// and startClient call.
/// </summary>
public class VisualLoaderArgumentTests
{
    [Theory]
    [InlineData("#SKIN=SkinTerminal;", true, false, "SkinTerminal", "", 0)]
    [InlineData("t|#TRAY;", true, true, "", "", 0)]
    [InlineData("#SKIN=SkinSimple;#COLORSCHEME=Dark;|#REMOTE_HANDLE=4242;", false, false, "SkinSimple", "Dark", 4242)]
    public void StartArgumentsChooseWindowAndSkin(string joinedArgs, bool terminal, bool minToTray, string skin, string colorScheme, int remoteHandle)
    {
        string[] args = joinedArgs.Split('|');

        Assert.Equal(terminal, ClientHelperVisual.IsTerminal(args));
        Assert.Equal(minToTray, ClientHelperVisual.IsMinToTray(args));
        Assert.Equal(skin, ClientHelperVisual.GetSkinName(args));
        Assert.Equal(colorScheme, ClientHelperVisual.GetColorScheme(args));
        Assert.Equal((IntPtr)remoteHandle, ClientHelperVisual.GetRemoteHandler(args));
    }

    [Theory]
    [InlineData(null, "{\"Host\":\"h\"}", "SessionId is missing in visual bootstrap request.")]
    [InlineData("s", null, "ServerAddressJson is missing in visual bootstrap request.")]
    [InlineData("s", "{\"Host\":", "Invalid bootstrap JSON field 'ServerAddressJson'.")]
    public void SessionHandOverIsRefusedWithoutItsData(string sessionId, string serverAddressJson, string message)
    {
        var request = new SyviRo.Loader.Visual.VisualLoaderSessionStartRequest { SessionId = sessionId, ServerAddressJson = serverAddressJson };

        var exception = Assert.Throws<ApplicationException>(() => new TaltatiaVisualLoaderArgs().RunFromCommunicationServiceSession(request));

        Assert.Equal(message, exception.Message);
    }
}

public class VisualLoaderAssemblyTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("client-version-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    private static bool ReadLoadOrder(string path, out List<string> names)
    {
        var args = new object[] { path, null };
        var found = (bool)Private.Call(typeof(TaltatiaVisualLoaderArgs), null, "TryReadAssemblyLoadOrderXml", args);
        names = (List<string>)args[1];
        return found;
    }

    [Fact]
    public void LoadOrderFileListsTheAssembliesInItsOrder()
    {
        var path = Path.Combine(folder, "AssemblyLoadOrder.xml");
        File.WriteAllText(path, "<Root><Assembly Name=' SyviRo.Utils, Version=1.0.0.0 '/><Assembly Name='SyviRo.Client.Window'/></Root>");

        Assert.True(ReadLoadOrder(path, out var names));
        Assert.Equal(new[] { "SyviRo.Utils, Version=1.0.0.0", "SyviRo.Client.Window" }, names);
        Assert.False(ReadLoadOrder(Path.Combine(folder, "missing.xml"), out _));
    }

    [Theory]
    [InlineData("<Root/>")]
    [InlineData("<Root><Assembly Name='A'/><Assembly Name=' '/></Root>")]
    public void InvalidLoadOrderFileStopsTheStart(string xml)
    {
        var path = Path.Combine(folder, "AssemblyLoadOrder.xml");
        File.WriteAllText(path, xml);

        var exception = Assert.Throws<ApplicationException>(() => ReadLoadOrder(path, out _));
        Assert.Equal("AssemblyLoadOrder.xml is invalid.", exception.Message);
    }

    [Fact]
    public void WithoutLoadOrderFileReferencesComeBeforeTheirUsers()
    {
        foreach (var assembly in new[] { typeof(TaltatiaVisualLoaderArgs).Assembly, typeof(ClientHelper).Assembly, typeof(SyviRo.Utils.StringExtensions).Assembly })
            File.Copy(assembly.Location, Path.Combine(folder, Path.GetFileName(assembly.Location)));

        var order = (List<string>)Private.Call(typeof(TaltatiaVisualLoaderArgs), null, "BuildMetadataFallbackAssemblyLoadOrder", folder, Path.Combine(folder, "SyviRo.Loader.Visual.dll"));

        // Framework references are not in the client folder and stay out.
        Assert.Equal(new[] { "SyviRo.Utils", "SyviRo.Loader.CommunicationCore", "SyviRo.Loader.Visual" }, order.Select(name => new AssemblyName(name).Name));
    }

    [Fact]
    public void SignedLibraryPassesAndAChangedCopyIsRejected()
    {
        // A .NET Standard library, so the strong name signature itself is verified.
        var signed = typeof(Xunit.Abstractions.ITestOutputHelper).Assembly.Location;
        var changed = Path.Combine(folder, "xunit.abstractions.dll");
        var bytes = File.ReadAllBytes(signed);
        bytes[bytes.Length / 2] ^= 0xFF;
        File.WriteAllBytes(changed, bytes);
        var expectedName = AssemblyName.GetAssemblyName(signed);
        var otherKey = new AssemblyName("x");
        otherKey.SetPublicKeyToken(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 });

        Assert.True(CheckSignature(signed, expectedName));
        Assert.False(CheckSignature(signed, otherKey));
        var exception = Assert.Throws<ApplicationException>(() => CheckSignature(changed, expectedName));
        Assert.Contains("StrongNameSignatureVerification return false", exception.Message);
        // An unsigned library has no signature to check.
        Assert.False(StrongNameVerification.Verify(typeof(VisualLoaderAssemblyTests).Assembly.Location));
    }

    private static bool CheckSignature(string path, AssemblyName expected)
    {
        return (bool)Private.Call(typeof(TaltatiaVisualLoaderArgs), null, "compareAssembliesTolkenKey", path, expected);
    }
}

[Collection("pipe")]
public class VisualLoaderFileSyncTests
{
    private const string SessionIdKey = "TaltatiaCommunicationService.SessionId";

    private static object Answer(CoreNamedPipes.NamedPipeEnvelope<JsonElement> request, string recoveredClientVersion, ref int progressCalls)
    {
        switch (request.MessageType)
        {
            case "START_FILE_SYNC_REQUEST":
                return request.SessionId == "session-1"
                    ? new CoreNamedPipes.StartFileSyncResponsePayload { SyncId = "sync-1", TotalDownloadSize = 1000 }
                    : new CoreNamedPipes.StartFileSyncResponsePayload { SyncId = "sync-2", TotalDownloadSize = 400 };
            case "FILE_SYNC_PROGRESS_REQUEST":
                var syncId = request.Payload.Deserialize<CoreNamedPipes.FileSyncProgressRequestPayload>().SyncId;
                if (syncId == "sync-1" && ++progressCalls > 1)
                    return null;
                return syncId == "sync-1"
                    ? new CoreNamedPipes.FileSyncProgressResponsePayload { FileName = "a.dll", TotalDownloaded = 300 }
                    : new CoreNamedPipes.FileSyncProgressResponsePayload { FileName = "b.dll", TotalDownloaded = 400, IsCompleted = true };
            case "START_NONVISUAL_REQUEST":
                return new CoreNamedPipes.StartNonvisualResponsePayload
                {
                    Status = "OK",
                    SessionId = "session-2",
                    ServerAddress = new ServerAddress { Alias = "PROD2", Host = "127.0.0.1", Port = 4467 },
                    ClientInfoResponse = new LoaderCommData { ClientVersion = recoveredClientVersion }
                };
            default:
                return new CoreNamedPipes.DisconnectPayload();
        }
    }

    private static FakeCommunicationService StartService(string recoveredClientVersion)
    {
        int progressCalls = 0;
        return new FakeCommunicationService(request =>
        {
            var payload = Answer(request, recoveredClientVersion, ref progressCalls);
            // The session is lost while sync-1 is running: the service no longer knows it.
            return payload == null
                ? FakeCommunicationService.Reply(request, null, "INVALID_SESSION", "Session expired.")
                : FakeCommunicationService.Reply(request, payload);
        });
    }

    [Fact]
    public void LostSessionIsReplacedAndProgressContinuesFromWhatWasDone()
    {
        using var service = StartService("11.2.0.85");
        CoreNamedPipes.StartNonvisualResponsePayload recovered = null;
        var proxy = new NamedPipeCommunicationServiceProxy("session-1", new ServerAddress { Alias = "PROD" }, ["#SA=PROD;"], "11.2.0.85", response => recovered = response);

        var start = proxy.StartFileSync();
        var first = proxy.GetFileSyncProgress(start.SyncId);
        var last = proxy.GetFileSyncProgress(start.SyncId);

        Assert.Equal(("sync-1", 1000L), (start.SyncId, start.TotalDownloadSize));
        Assert.Equal((300L, false), (first.TotalDownloaded, first.IsCompleted));
        // 400 bytes were left after the recovery, so 600 of 1000 were done before it.
        Assert.Equal(("sync-2", 1000L, true), (last.SyncId, last.TotalDownloaded, last.IsCompleted));
        Assert.Equal("session-2", AppDomain.CurrentDomain.GetData(SessionIdKey));
        Assert.Equal("PROD2", proxy.GetServerAddress().Alias);
        Assert.Equal("session-2", recovered.SessionId);
        var restart = service.Received.Single(r => r.MessageType == "START_NONVISUAL_REQUEST");
        Assert.Null(restart.SessionId);
        Assert.Equal(new[] { "#SA=PROD;" }, restart.Payload.Deserialize<CoreNamedPipes.StartNonvisualRequestPayload>().Args);
        Assert.Equal("session-2", service.Received.Last().SessionId);
        AppDomain.CurrentDomain.SetData(SessionIdKey, null);
    }

    [Fact]
    public void RecoveryToAnotherClientVersionIsRefused()
    {
        using var service = StartService("12.0.0.1");
        var proxy = new NamedPipeCommunicationServiceProxy("session-1", new ServerAddress(), [], "11.2.0.85");
        var start = proxy.StartFileSync();
        proxy.GetFileSyncProgress(start.SyncId);

        var exception = Assert.Throws<ApplicationException>(() => proxy.GetFileSyncProgress(start.SyncId));

        Assert.StartsWith("CommunicationService was interrupted during file synchronization", exception.Message);
        Assert.Contains("different client version (12.0.0.1 instead of 11.2.0.85)", exception.Message);
        // One refused recovery per attempt.
        Assert.Equal(3, service.Received.Count(r => r.MessageType == "START_NONVISUAL_REQUEST"));
        AppDomain.CurrentDomain.SetData(SessionIdKey, null);
    }
}

using SyviRo.Loader.CommunicationCore;
using SyviRo.Loader.CommunicationCore.LoaderCore;
using SyviRo.Loader.CommunicationCore.NamedPipes;
using Xunit;
using static SyviRo.Loader.CommunicationService.Tests.ServiceFixture;

namespace SyviRo.Loader.CommunicationService.Tests;

/// <summary>
/// One test for each pipe job, against the application-server stand-in.
/// </summary>
[Collection("service")]
public class PipeJobsTests
{
    /// <summary>
    /// This is the shared fixture of the "service" collection; it gives the ports, server argument
    /// and temp root the tests use.
    /// </summary>
    private readonly ServiceFixture _fixture;

    public PipeJobsTests(ServiceFixture fixture)
    {
        _fixture = fixture;
    }

    /// <summary>
    /// Opens a session against the fixture's server and fails the test unless the answer has no
    /// error and the status "OK"; the payload's Message becomes the failure text.
    /// </summary>
    private async Task<StartNonvisualResponsePayload> StartSessionAsync()
    {
        var response = await SendAsync("START_NONVISUAL_REQUEST", null, new StartNonvisualRequestPayload
        {
            Args = new[] { _fixture.ServerArgument },
            ClientType = "Win",
            RuntimeVersion = "net10",
        });
        Assert.Null(response.Error);
        var payload = Payload<StartNonvisualResponsePayload>(response);
        Assert.True(payload.Status == "OK", payload.Message);
        return payload;
    }

    [Fact]
    public async Task StartNonvisualConnectsTheServerAndOpensASession()
    {
        var payload = await StartSessionAsync();

        Assert.False(string.IsNullOrEmpty(payload.SessionId));
        Assert.True(File.Exists(payload.VisualLoaderPath), payload.VisualLoaderPath);
        Assert.Equal("127.0.0.1", payload.ServerAddress.Host);
        Assert.Equal(_fixture.Port, payload.ServerAddress.Port);
        Assert.False(string.IsNullOrEmpty(payload.ClientInfoResponse?.ClientVersion));
    }

    [Fact]
    public async Task StartNonvisualWithoutServerArgumentTakesTheDefaultServerOfTheUsersLoaderXml()
    {
        // Writes the user's Loader.xml with one default server list pointing at the fixture's
        // port, so the empty Args list below must fall back to it.
        var loaderXml = Path.Combine(ClientHelper.GetLocalUserFolderPath(true), "Loader.xml");
        File.WriteAllText(loaderXml, $"<configuration><AppServerList alias=\"Local\" default=\"true\"><AppServer host=\"127.0.0.1\" port=\"{_fixture.Port}\" /></AppServerList></configuration>");

        var response = await SendAsync("START_NONVISUAL_REQUEST", null, new StartNonvisualRequestPayload { Args = Array.Empty<string>(), ClientType = "Win", RuntimeVersion = "net10" });

        var payload = Payload<StartNonvisualResponsePayload>(response);
        Assert.True(payload.Status == "OK", payload.Message);
        Assert.Equal(_fixture.Port, payload.ServerAddress.Port);
    }

    [Fact]
    public async Task CommRequestIsPassedToTheServerAndAnswered()
    {
        var session = await StartSessionAsync();

        var response = await SendAsync("COMM_REQUEST", session.SessionId, new CommRequestPayload
        {
            Request = new LoaderCommData { MessageType = "GetServerRuntime" },
        });

        Assert.Null(response.Error);
        Assert.Equal("COMM_RESPONSE", response.MessageType);
        Assert.Equal("ServerRuntimeInfo", Payload<CommResponsePayload>(response).Response.MessageType);
    }

    /// <summary>
    /// Starts a sync and polls its progress until IsCompleted, at most 200 times with no pause
    /// between polls. The null-conditional check lets the first pass run while progress is still
    /// null.
    /// </summary>
    private static async Task<FileSyncProgressResponsePayload> SyncAsync(StartNonvisualResponsePayload session)
    {
        var start = await SendAsync("START_FILE_SYNC_REQUEST", session.SessionId, new StartFileSyncRequestPayload());
        Assert.Null(start.Error);
        var syncId = Payload<StartFileSyncResponsePayload>(start).SyncId;
        Assert.False(string.IsNullOrEmpty(syncId));

        FileSyncProgressResponsePayload progress = null;
        for (var i = 0; i < 200 && progress?.IsCompleted != true; i++)
        {
            var response = await SendAsync("FILE_SYNC_PROGRESS_REQUEST", session.SessionId, new FileSyncProgressRequestPayload { SyncId = syncId });
            Assert.Null(response.Error);
            progress = Payload<FileSyncProgressResponsePayload>(response);
        }

        // If 200 polls pass without completion, the test fails here rather than in the loop.
        Assert.True(progress.IsCompleted);
        Assert.Null(progress.ErrorMessage);
        return progress;
    }

    [Fact]
    public async Task FileSyncBringsTheServersClientFilesIntoTheClientFolder()
    {
        var session = await StartSessionAsync();

        await SyncAsync(session);
        // The synced files land in a folder named after the client version the session reported.
        var clientVersionFolder = Path.Combine(ClientHelper.GetClientBinaryRootFolderPath(false), session.ClientInfoResponse.ClientVersion);
        Assert.Equal(
            File.ReadAllText(Path.Combine(_fixture.TempRoot, "server", "Client", AppServerStandIn.ClientDataFile)),
            File.ReadAllText(Path.Combine(clientVersionFolder, AppServerStandIn.ClientDataFile)));
    }

    [Fact]
    public async Task FileSyncStoresARuntimeFileOnceInTheSharedVendorsAndDoesNotDownloadItAgain()
    {
        var runtimeFile = Path.Combine(_fixture.TempRoot, "server", "Client", "Runtime", "10.0.1", "rt.bin");
        Directory.CreateDirectory(Path.GetDirectoryName(runtimeFile)!);
        File.WriteAllBytes(runtimeFile, new byte[3000]);
        var session = await StartSessionAsync();

        await SyncAsync(session);

        // The first sync fetches the runtime file. The second one is expected to download 0 bytes,
        // because the file is already stored once under the shared Vendors folder.
        Assert.Equal(0, (await SyncAsync(session)).TotalDownloaded);
        Assert.True(File.Exists(Path.Combine(ClientHelper.GetSharedFolderPath(false), "Vendors", "Runtime", "10.0.1", "rt.bin")));
    }

    [Fact]
    public async Task HeartbeatKeepsTheSessionAndDisconnectEndsIt()
    {
        var session = await StartSessionAsync();

        var heartbeat = await SendAsync("HEARTBEAT", session.SessionId, new HeartbeatPayload());
        Assert.Null(heartbeat.Error);
        Assert.Equal("OK", Payload<HeartbeatPayload>(heartbeat).Status);

        var disconnect = await SendAsync("DISCONNECT", session.SessionId, new DisconnectPayload { Reason = "test" });
        Assert.Null(disconnect.Error);

        var afterDisconnect = await SendAsync("HEARTBEAT", session.SessionId, new HeartbeatPayload());
        Assert.Equal("INVALID_SESSION", afterDisconnect.Error?.ErrorCode);
    }

    [Fact]
    public async Task DownloadFileWritesTheServersFileIntoTheClientFolderWithItsChecksum()
    {
        var session = await StartSessionAsync();
        var info = await SendAsync("COMM_REQUEST", session.SessionId, new CommRequestPayload { Request = new LoaderCommData { MessageType = "GetDownloadInfo" } });
        // GetDownloadInfo lists the server's client files; Single fails the test unless exactly
        // one of them is named settings.txt.
        var file = Payload<CommResponsePayload>(info).Response.ClientDownloadInfo.FilesToClient.Single(f => f.FileName == "settings.txt");
        // The target lies under the client binary root, so the path guards let the download
        // through.
        var targetFolder = Path.Combine(ClientHelper.GetClientBinaryRootFolderPath(false), "download-test", "Data");
        var targetFile = Path.Combine(targetFolder, "settings.txt");

        var response = await SendAsync("DOWNLOAD_FILE_REQUEST", session.SessionId, new DownloadFileRequestPayload
        {
            FilePath = targetFolder,
            FilePathName = targetFile,
            FileRelativePath = "Data\\settings.txt",
            ClientFileInfo = file,
            TotalFileSizes = file.FileSize,
        });

        Assert.Null(response.Error);
        var downloaded = Payload<DownloadFileResponsePayload>(response);
        Assert.Equal(File.ReadAllText(Path.Combine(_fixture.TempRoot, "server", "Client", AppServerStandIn.ClientDataFile)), File.ReadAllText(targetFile));
        // The checksum in the answer must match the MD5 of the written file, compared without
        // regard to case.
        Assert.Equal(ClientHelper.GetFilesMD5Hash(targetFile), downloaded.Md5, StringComparer.OrdinalIgnoreCase);
    }

    [Fact]
    public async Task DownloadOutsideTheClientFoldersIsRefused()
    {
        var session = await StartSessionAsync();
        // The fixture's temp root lies outside the client folders, so this target must be refused.
        var target = Path.Combine(_fixture.TempRoot, "elsewhere");

        var response = await SendAsync("DOWNLOAD_FILE_REQUEST", session.SessionId, new DownloadFileRequestPayload
        {
            FilePath = target,
            FilePathName = Path.Combine(target, "settings.txt"),
            ClientFileInfo = new ClientFileInfo { FileName = "settings.txt", ContentFolder = "Data" },
        });

        Assert.Equal("FORBIDDEN_PATH", response.Error?.ErrorCode);
        // The refusal has to come before anything is written: the target folder must not even be
        // created.
        Assert.False(Directory.Exists(target));
    }

    [Fact]
    public async Task PeriodicUpdatePrefetchesTheClientOfTheServersInUsageCsv()
    {
        // The periodic update runs on its own schedule, so the test checks for the prefetched data
        // file up to 300 times, once every 100 ms, for about 30 seconds. If the file never
        // appears, the read below throws.
        var prefetched = Path.Combine(ClientHelper.GetClientBinaryRootFolderPath(false), _fixture.PeriodicClientVersion, AppServerStandIn.ClientDataFile);
        for (var i = 0; i < 300 && !File.Exists(prefetched); i++)
        {
            await Task.Delay(100);
        }

        Assert.Equal(
            File.ReadAllText(Path.Combine(_fixture.TempRoot, "periodic-server", "Client", AppServerStandIn.ClientDataFile)),
            File.ReadAllText(prefetched));
    }

    [Fact]
    public void ProxyListenerServesCachedClientFilesToAnotherLoader()
    {
        // The file is placed straight into the shared client cache under ProxyClientVersion, which
        // is where the proxy listener is expected to find it.
        var cached = Path.Combine(ClientHelper.GetSharedFolderPathClient(true), ProxyClientVersion, "Data", "proxy.txt");
        Directory.CreateDirectory(Path.GetDirectoryName(cached)!);
        File.WriteAllText(cached, "cached for the proxy");
        // The proxy listener is reached over TCP with the loader contract, as a second loader
        // would reach it.
        var client = LoaderSharedHelpers.ConnectTcpServer(new ServerAddress { Host = "127.0.0.1", Port = _fixture.ProxyPort });
        try
        {
            var response = client.ProcessLoaderCommunicationWithResponse(new LoaderCommData
            {
                MessageType = "GetDownloadFile",
                MessageInfo = "0|0|",
                ClientVersion = ProxyClientVersion,
                ClientFileInfo = new ClientFileInfo { ContentFolder = "Data", FileName = "proxy.txt" },
            });

            Assert.Equal("DownloadFile", response.MessageType);
            var copy = Path.Combine(_fixture.TempRoot, "proxy-copy.txt");
            // The file arrives gzip-compressed in LoaderByteContent and is unpacked to a copy for
            // comparison.
            ClientHelper.DecompressGzipBytes(response.LoaderByteContent, copy);
            Assert.Equal("cached for the proxy", File.ReadAllText(copy));

            // A cached file replaced under the same name is served anew, not from its first gzip copy.
            File.WriteAllText(cached, "updated for the proxy");
            // The write time is moved a minute ahead, so the replaced file surely differs in time
            // from the one served first.
            File.SetLastWriteTimeUtc(cached, DateTime.UtcNow.AddMinutes(1));
            response = client.ProcessLoaderCommunicationWithResponse(new LoaderCommData
            {
                MessageType = "GetDownloadFile",
                MessageInfo = "0|0|",
                ClientVersion = ProxyClientVersion,
                ClientFileInfo = new ClientFileInfo { ContentFolder = "Data", FileName = "proxy.txt" },
            });
            ClientHelper.DecompressGzipBytes(response.LoaderByteContent, copy);
            Assert.Equal("updated for the proxy", File.ReadAllText(copy));

            var missing = client.ProcessLoaderCommunicationWithResponse(new LoaderCommData
            {
                MessageType = "GetDownloadFile",
                ClientVersion = ProxyClientVersion,
                ClientFileInfo = new ClientFileInfo { ContentFolder = "../..", FileName = "passwd" },
            });
            Assert.Equal("FileNotFound", missing.MessageType);
        }
        finally
        {
            // Disconnecting in finally ends the proxy session even when an assertion fails.
            client.DisconnectContract();
        }
    }
}

using System.IO.Compression;
using SyviRo.Loader.CommunicationCore.LoaderCore;
using SyviRo.Loader.CommunicationCore.Tcp.Shared;

namespace SyviRo.Loader.CommunicationCore.Tests;

/// <summary> LoaderCommunicationTcpClient against the stand-in application server, one test per loader message. </summary>
public class LoaderTcpJobsTests : IClassFixture<AppServerFixture>
{
    /// <summary>
    /// Made once for the whole class. Files one test rewrites under fx.Files stay rewritten for
    /// later tests, so expected bytes are read from disk at assert time.
    /// </summary>
    private readonly AppServerFixture fx;

    public LoaderTcpJobsTests(AppServerFixture fx) => this.fx = fx;

    private LoaderCommData Send(LoaderCommData request)
    {
        var client = AppServerFixture.Connect(fx.Server);
        try
        {
            return client.ProcessLoaderCommunicationWithResponse(request);
        }
        finally
        {
            // Disconnects even when the request throws.
            client.DisconnectContract();
        }
    }

    private static byte[] Download(LoaderCommunicationTcpClient client, ClientFileInfo file, string clientVersion)
    {
        var ms = new MemoryStream();
        // int.MaxValue makes the loop run at least once. After that, total is the length the
        // server reports in MessageInfo.
        int total = int.MaxValue;
        while (ms.Length < total)
        {
            // MessageInfo starts with the bytes received so far, so each request picks up where
            // the last one stopped.
            var r = client.ProcessLoaderCommunicationWithResponse(new LoaderCommData
            {
                MessageType = "GetDownloadFile", MessageInfo = ms.Length + "|300000|", ClientFileInfo = file, ClientVersion = clientVersion,
            });
            Assert.Equal("DownloadFile", r.MessageType);
            total = int.Parse(r.MessageInfo);
            ms.Write(r.LoaderByteContent);
        }
        // Chunks are gzip data; they are unpacked only once all of them are joined.
        return AppServerFixture.Gunzip(ms.ToArray());
    }

    /// <summary>
    /// MessageInfo is signed for "net10.0" and "test-host". The server's answer is checked against
    /// it in the theory.
    /// </summary>
    private static LoaderCommData LoaderClientInfoRequest() => new LoaderCommData
    {
        MessageType = "LoaderClientInfo",
        MessageInfo = LoaderClientHandshakeSecurity.BuildSignedClientMessageInfo("net10.0", "test-host"),
        ClientInfo = new ClientLoaderInfo(),
    };

    [Theory]
    [InlineData(TaltatiaEncryptionLevel.Plain)]
    [InlineData(TaltatiaEncryptionLevel.GZip)]
    [InlineData(TaltatiaEncryptionLevel.SymmetricFast)]
    [InlineData(TaltatiaEncryptionLevel.Symmetric)]
    [InlineData(TaltatiaEncryptionLevel.Asymmetric)]
    public void ClientInfoDownloadInfoAndFileAtEveryEncryptionLevel(TaltatiaEncryptionLevel level)
    {
        // A server of its own at this level, disposed when the test ends.
        using var server = fx.Start(level);
        var client = AppServerFixture.Connect(server);
        Assert.Equal(level, client.DebugClient.MyEncryptionLevels[6]);

        var request = LoaderClientInfoRequest();
        var info = client.ProcessLoaderCommunicationWithResponse(request);
        Assert.Equal("ClientInfoAccepted", info.MessageType);
        // Both the return value and the verified out value must be true.
        Assert.True(LoaderClientHandshakeSecurity.TryValidateServerResponse(request.MessageInfo, info.MessageInfo, out _, out _, out var verified) && verified);
        Assert.Equal(File.ReadAllBytes(Path.Combine(fx.Files, "VisLoader", "SyviRo.Loader.Visual.dll")), AppServerFixture.Gunzip(info.LoaderByteContent));

        var list = client.ProcessLoaderCommunicationWithResponse(new LoaderCommData { MessageType = "GetDownloadInfo" });
        Assert.Equal("DownloadInfo", list.MessageType);
        var big = Assert.Single(list.ClientDownloadInfo.FilesToClient, f => f.FileName == "big.bin");
        var bytes = Download(client, big, list.ClientVersion);
        // FileTag is the MD5 of the unpacked file.
        Assert.Equal(big.FileTag, AppServerFixture.Md5(bytes));
        Assert.Equal(File.ReadAllBytes(Path.Combine(fx.Files, "Client", "big.bin")), bytes);

        // A file changed under the same name is served anew, not from its first gzip copy.
        var changed = Enumerable.Reverse(bytes).ToArray();
        File.WriteAllBytes(Path.Combine(fx.Files, "Client", "big.bin"), changed);
        // A new write time offset by the level's number, so successive cases of the theory stamp
        // different times on the same file.
        File.SetLastWriteTimeUtc(Path.Combine(fx.Files, "Client", "big.bin"), DateTime.UtcNow.AddMinutes(1 + (int)level));
        // The old list entry is reused, so the server must look up the file by name, not by the
        // earlier tag.
        Assert.Equal(changed, Download(client, big, list.ClientVersion));
        client.DisconnectContract();
    }

    [Fact]
    public void LoaderClientInfoServesAVisualLoaderPublishedInPlace()
    {
        var visLoader = Path.Combine(fx.Files, "VisLoader", "SyviRo.Loader.Visual.dll");
        // The first request is served from the original file. The file is then overwritten with
        // another assembly and a later time, and the second answer must carry the new bytes.
        Send(LoaderClientInfoRequest());
        File.Copy(typeof(ClientHelper).Assembly.Location, visLoader, true);
        File.SetLastWriteTimeUtc(visLoader, DateTime.UtcNow.AddHours(1));
        Assert.Equal(File.ReadAllBytes(visLoader), AppServerFixture.Gunzip(Send(LoaderClientInfoRequest()).LoaderByteContent));
    }

    [Fact]
    public void DownloadInfo2ListsTheSameFilesAsDownloadInfo()
    {
        var v1 = Send(new LoaderCommData { MessageType = "GetDownloadInfo" });
        var v2 = Send(new LoaderCommData { MessageType = "GetDownloadInfo2" });
        Assert.Equal("DownloadInfo2", v2.MessageType);
        // Same entries in the same order, compared as folder|name|tag strings.
        Assert.Equal(v1.ClientDownloadInfo.FilesToClient.Select(f => f.ContentFolder + "|" + f.FileName + "|" + f.FileTag),
            v2.ClientDownloadInfo.FilesToClient.Select(f => f.ContentFolder + "|" + f.FileName + "|" + f.FileTag));
        Assert.Contains(v1.ClientDownloadInfo.FilesToClient, f => f.ContentFolder == "Docs" && f.FileName == "readme.txt");
        // ClientVersion is the version of the assembly that holds ClientHelper.
        Assert.Equal(typeof(ClientHelper).Assembly.GetName().Version.ToString(), v1.ClientVersion);
        // TotalSize is the sum of the listed sizes.
        Assert.Equal(v1.ClientDownloadInfo.FilesToClient.Sum(f => f.FileSize), v1.ClientDownloadInfo.TotalSize);
    }

    /// <summary> The server's own layout under the ClientChecksum.md5 marker: the catalog beside the Client folder, its keys prefixed with Client. </summary>
    private sealed class MarkedServer : LoaderCommunicationTcpServer
    {
        private readonly string root;

        public MarkedServer(string root)
        {
            this.root = root;
            checkHashMsi = true;
        }

        protected override string GetPublishedClientProgramRoot() => Path.Combine(root, "Client");
        protected override string GetPublishedClientDataRoot() => Path.Combine(root, "data");
    }

    [Fact]
    public void DownloadInfoUnderTheChecksumMarkerListsTheClientVersionFolder()
    {
        var root = Path.Combine(fx.Root, "marked");
        var version = typeof(ClientHelper).Assembly.GetName().Version.ToString();
        // Four files: a top-level dll, a file in the current version's folder, a copy nested in
        // version/version, and a file under another version, 1.0.0.0.
        var files = new[] { "SyviRo.Client.Window.dll", Path.Combine(version, "extra.txt"), Path.Combine(version, version, "copy.txt"), Path.Combine("1.0.0.0", "old.txt") };
        foreach (var file in files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(root, "Client", file)));
            File.Copy(typeof(ClientHelper).Assembly.Location, Path.Combine(root, "Client", file));
        }
        // One "hash *path" line per file, each path starting with Client, as the server's own
        // catalog does.
        File.WriteAllLines(Path.Combine(root, "ClientChecksum.md5"),
            files.Select(f => ClientHelper.GetFilesMD5Hash(Path.Combine(root, "Client", f)) + " *" + Path.Combine("Client", f)));

        // Called on the server object directly, so no connection is involved.
        var info = new MarkedServer(root).ProcessLoaderCommunicationWithResponse(new LoaderCommData { MessageType = "GetDownloadInfo" });
        Assert.Equal("DownloadInfo", info.MessageType);
        // Client\<client version> is the client's own folder; another version and the nested copy stay out.
        Assert.Equal(new[] { "Client|SyviRo.Client.Window.dll", Path.Combine("Client", version) + "|extra.txt" },
            info.ClientDownloadInfo.FilesToClient.Select(f => f.ContentFolder + "|" + f.FileName));
    }

    [Fact]
    public void WinLoaderInfoAndWinLoaderFile()
    {
        // For example, "net10.0" on .NET 10.
        var label = "net" + Environment.Version.Major + ".0";
        var info = Send(new LoaderCommData { MessageType = "WinLoaderInfo", MessageInfo = label, ClientInfo = new ClientLoaderInfo() });
        Assert.Equal("WinLoaderInfoAccepted", info.MessageType);
        Assert.Equal(fx.WinLoaderVersion, info.ClientDownloadInfo.Version);
        var exe = Assert.Single(info.ClientDownloadInfo.FilesToClient, f => f.FileName == "SyviRo.Loader.Win.exe");
        // The folder uses a backslash whatever the OS.
        Assert.Equal(@"Loader\" + fx.WinLoaderVersion, exe.ContentFolder);
        Assert.Contains(info.ClientDownloadInfo.FilesToClient, f => f.FileName == "PrivateRuntimeInfo.xml");
        Assert.Contains(info.ClientDownloadInfo.FilesToClient, f => f.ContentFolder.StartsWith(@"Vendors\Runtime\") && f.FileName == "System.Runtime.dll");

        var file = Send(new LoaderCommData { MessageType = "GetWinLoaderFile", MessageInfo = label + "|0|524288|", ClientFileInfo = exe });
        Assert.Equal("WinLoaderFile", file.MessageType);
        Assert.Equal("win loader", System.Text.Encoding.UTF8.GetString(AppServerFixture.Gunzip(file.LoaderByteContent)));

        var known = new LoaderCommData { MessageType = "WinLoaderInfo", MessageInfo = label, ClientInfo = new ClientLoaderInfo() };
        known.ClientInfo.VersionVisLoader.Add(fx.WinLoaderVersion);
        // A client that already reports the loader version gets a null file list.
        Assert.Null(Send(known).ClientDownloadInfo.FilesToClient);
    }

    [Fact]
    public void CommunicationClientInfoSendsTheLibraryToAnOlderClient()
    {
        var request = new LoaderCommData { MessageType = "CommunicationClientInfo", MessageInfo = "2|", ClientInfo = new ClientLoaderInfo() };
        request.ClientInfo.VersionVisLoader.Add("1.0.0.0");
        var response = Send(request);
        Assert.Equal("CommInfoAccepted", response.MessageType);
        Assert.Equal(File.ReadAllBytes(Path.Combine(fx.Files, "Communication", "SyviRo.Loader.CommunicationCore.dll")), AppServerFixture.Gunzip(response.LoaderByteContent));
    }

    [Fact]
    public void GetServerRuntimeReportsTheRuntime()
    {
        var response = Send(new LoaderCommData { MessageType = "GetServerRuntime" });
        Assert.Equal("ServerRuntimeInfo", response.MessageType);
        Assert.Equal("net" + Environment.Version.Major + ".0", response.MessageInfo);
    }

    [Fact]
    public void CommunicationServiceInfoSendsThePackage()
    {
        var response = Send(new LoaderCommData { MessageType = "CommunicationServiceInfo", MessageInfo = CommunicationServiceUpdatePackage.RequestMessageInfo, ClientInfo = new ClientLoaderInfo() });
        Assert.Equal("CommunicationServiceInfoAccepted", response.MessageType);
        // The package's version comes in ClientInfo.VersionVisLoader. Its content is a zip holding
        // exactly the required file names.
        Assert.Equal("3.2.1.0", Assert.Single(response.ClientInfo.VersionVisLoader));
        using var zip = new ZipArchive(new MemoryStream(response.LoaderByteContent));
        Assert.Equal(CommunicationServiceUpdatePackage.GetRequiredFileNames().OrderBy(n => n), zip.Entries.Select(e => e.Name).OrderBy(n => n));
    }

    [Fact]
    public void UnknownMessageAndMissingFileAreAnswered()
    {
        // An unknown message type is answered NotFound rather than dropped.
        Assert.Equal("NotFound", Send(new LoaderCommData { MessageType = "Bogus" }).MessageType);
        Assert.Equal("FileNotFound", Send(new LoaderCommData { MessageType = "GetDownloadFile", MessageInfo = "0|0|", ClientFileInfo = new ClientFileInfo { ContentFolder = "Client", FileName = "missing.bin" } }).MessageType);
        // A ContentFolder of ".." reaching above the served folders gets the same answer as a
        // missing file.
        Assert.Equal("FileNotFound", Send(new LoaderCommData { MessageType = "GetDownloadFile", MessageInfo = "0|0|", ClientFileInfo = new ClientFileInfo { ContentFolder = "..", FileName = "LoaderVersions.xml" } }).MessageType);
    }

    [Fact]
    public void HttpClientForAnAddressWithAUri()
    {
        // An address with a Uri gives an HTTP client, which has no DebugClient.
        var client = LoaderSharedHelpers.ConnectTcpServer(new ServerAddress { Uri = new Uri($"http://127.0.0.1:{fx.HttpPort}/") });
        Assert.Null(client.DebugClient);
        var response = client.ProcessLoaderCommunicationWithResponse(new LoaderCommData { MessageType = "GetServerRuntime" });
        Assert.Equal("ServerRuntimeInfo", response.MessageType);
        // The client reports back the Uri it was given.
        Assert.Equal($"http://127.0.0.1:{fx.HttpPort}/", client.GetServerAddress().Uri.ToString());
    }
}

namespace SyviRo.Loader.CommunicationCore.Tests;

/// <summary> Transfer guards, the client handshake proof, and vendor detection of downloaded files. </summary>
public class SecurityTests
{
    /// <summary>
    /// An empty folder and a nested vendor folder are accepted. A file name that is ".." or holds a
    /// separator is refused, as are a folder that climbs out with ".." and an empty name.
    /// </summary>
    [Theory]
    [InlineData("a.dll", "Client", true)]
    [InlineData("a.dll", "", true)]
    [InlineData("a.dll", @"Vendors\DevExpress\23.1", true)]
    [InlineData("..", "Client", false)]
    [InlineData("sub/a.dll", "Client", false)]
    [InlineData("a.dll", @"Client\..\..", false)]
    [InlineData("", "Client", false)]
    public void DownloadDescriptorGuard(string fileName, string folder, bool safe)
    {
        Assert.Equal(safe, LoaderTransferSecurityGuards.TryValidateFileDescriptor(new ClientFileInfo { FileName = fileName, ContentFolder = folder }, out _));
    }

    [Fact]
    public void ManifestGuard()
    {
        var ok = new ClientDownloadInfo { FilesToClient = [new ClientFileInfo { FileName = "a.dll", ContentFolder = "Client", FileSize = 10 }], TotalSize = 10 };
        Assert.True(LoaderTransferSecurityGuards.TryValidateManifest(ok, out _));
        // One null entry is enough to make an otherwise valid manifest invalid.
        ok.FilesToClient.Add(null);
        Assert.False(LoaderTransferSecurityGuards.TryValidateManifest(ok, out var error));
        Assert.Contains("empty file entry", error);
        // A single file above MaxSingleFileSizeBytes is refused on its own size, without a
        // TotalSize being set.
        var tooBig = new ClientDownloadInfo { FilesToClient = [new ClientFileInfo { FileName = "a.dll", FileSize = LoaderTransferSecurityGuards.MaxSingleFileSizeBytes + 1 }] };
        Assert.False(LoaderTransferSecurityGuards.TryValidateManifest(tooBig, out _));
        Assert.False(LoaderTransferSecurityGuards.TryValidateManifest(null, out _));
    }

    [Fact]
    public void HandshakeProof()
    {
        var request = LoaderClientHandshakeSecurity.BuildSignedClientMessageInfo("net10.0", "host-a");
        Assert.True(LoaderClientHandshakeSecurity.TryValidateClientRequest(request, out var runtime, out _, out var verified));
        Assert.True(verified);
        Assert.Equal("net10.0", runtime);

        // The proof covers the host name, so changing it alone breaks the signature.
        var tampered = request.Replace("host-a", "host-b");
        Assert.False(LoaderClientHandshakeSecurity.TryValidateClientRequest(tampered, out _, out var error, out _));
        Assert.Contains("signature is invalid", error);

        var response = LoaderClientHandshakeSecurity.BuildServerResponseMessageInfo("net10.0", request);
        Assert.True(LoaderClientHandshakeSecurity.TryValidateServerResponse(request, response, out _, out _, out verified) && verified);
        // A response is valid only for the request it answers, and it does not match the altered
        // request.
        Assert.False(LoaderClientHandshakeSecurity.TryValidateServerResponse(tampered, response, out _, out _, out _));

        // Old clients without a proof are accepted unverified.
        Assert.True(LoaderClientHandshakeSecurity.TryValidateClientRequest("1|net48|", out _, out _, out verified));
        Assert.False(verified);
    }

    [Theory]
    [InlineData("DevExpress.Data.v23.1.dll", "23.1.3.0", "DevExpress")]
    [InlineData("Stimulsoft.Report.dll", null, "Stimulsoft")]
    [InlineData("SyviRo.Client.dll", null, "Taltatia")]
    [InlineData("Newtonsoft.Json.dll", null, "Taltatia")]
    public void VendorOfAFile(string fileName, string version, string vendor)
    {
        Assert.Equal(vendor, VendorDetection.GetVendorName(fileName));
        var folder = VendorDetection.GetVendorFolder(fileName, version);
        // Files of no known vendor, third-party ones included, count as "Taltatia" and get an
        // empty folder.
        if (vendor == "Taltatia")
        {
            Assert.Equal("", folder);
            return;
        }
        Assert.True(VendorRegistry.TryParseVendorVersionIdentifier(folder, out var info, out var parsedVersion));
        Assert.Equal(vendor, info.Name);
        Assert.False(string.IsNullOrEmpty(parsedVersion));
        // An identifier of the form Vendors\<name>_<version> parses back to its version, here
        // "5.0".
        Assert.True(VendorRegistry.TryParseVendorVersionIdentifier(@"Vendors\" + vendor + "_5.0", out _, out parsedVersion));
        Assert.Equal("5.0", parsedVersion);
    }
}

namespace SyviRo.Loader.CommunicationCore.Tests;

/// <summary> ChecksumFile over Md5ChecksumFile: the catalog builds itself in build mode and only verifies in the verification modes. </summary>
public sealed class ChecksumTests : IDisposable
{
    private readonly string dir = Directory.CreateTempSubdirectory("cc-checksum-").FullName;

    public void Dispose() => Directory.Delete(dir, true);

    [Fact]
    public void BuildModeRecordsTheFileHashAndPersistsIt()
    {
        Directory.CreateDirectory(Path.Combine(dir, "Sub"));
        File.WriteAllText(Path.Combine(dir, "Sub", "a.txt"), "alpha");
        var expected = ClientHelper.GetFilesMD5Hash(Path.Combine(dir, "Sub", "a.txt"));

        using (var cf = new ChecksumFile(dir, dir, false, false, ""))
        {
            Assert.Equal(expected, cf.GetFileCrc(Path.Combine("Sub", "a.txt")));
            Assert.True(cf.CheckFileCrc(Path.Combine("Sub", "a.txt"), expected.ToLowerInvariant(), false));
            Assert.False(cf.CheckFileCrc(Path.Combine("Sub", "a.txt"), "00000000000000000000000000000000", false));
            // SetFileCrc tells whether the stored hash changed.
            Assert.False(cf.SetFileCrc(Path.Combine("Sub", "a.txt"), expected));
            Assert.True(cf.SetFileCrc(Path.Combine("Sub", "a.txt"), "00000000000000000000000000000000"));
            Assert.True(cf.SetFileCrc(Path.Combine("Sub", "a.txt"), expected));
            Assert.Null(cf.GetFileCrc("missing.txt"));
        }

        var line = File.ReadAllText(Path.Combine(dir, "ClientChecksum.md5")).Trim();
        Assert.Equal(expected + " *" + Path.Combine("Sub", "a.txt").ToLowerInvariant(), line);

        // Build mode follows the file: a change gives the new hash, a deleted file drops its entry.
        File.WriteAllText(Path.Combine(dir, "Sub", "a.txt"), "beta");
        using (var cf = new ChecksumFile(dir, dir, false, false, ""))
            Assert.Equal(ClientHelper.GetFilesMD5Hash(Path.Combine(dir, "Sub", "a.txt")), cf.GetFileCrc(Path.Combine("Sub", "a.txt")));
        File.Delete(Path.Combine(dir, "Sub", "a.txt"));
        using (var cf = new ChecksumFile(dir, dir, false, false, ""))
            Assert.Null(cf.GetFileCrc(Path.Combine("Sub", "a.txt")));
        Assert.Equal("", File.ReadAllText(Path.Combine(dir, "ClientChecksum.md5")));
    }

    [Fact]
    public void VerificationModeNeverWrites()
    {
        File.WriteAllText(Path.Combine(dir, "b.txt"), "bravo");
        var catalog = "0123456789ABCDEF0123456789ABCDEF *b.txt\r\nshort line\r\nFEDCBA9876543210FEDCBA9876543210 *c.txt\r\n";
        File.WriteAllText(Path.Combine(dir, "ClientChecksum.md5"), catalog);
        using (var cf = ChecksumFile.CreateServerMsiVerification(dir, dir, false))
        {
            // The stored (reference) hash counts, not the file's; an entry whose file is gone does not.
            Assert.Equal("0123456789ABCDEF0123456789ABCDEF", cf.GetFileCrc("b.txt"));
            Assert.Null(cf.GetFileCrc("c.txt"));
            Assert.False(cf.SetFileCrc("b.txt", "11111111111111111111111111111111"));
        }
        Assert.Equal(catalog, File.ReadAllText(Path.Combine(dir, "ClientChecksum.md5")));
    }
}

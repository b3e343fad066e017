using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace SoltaVo.Standard.Tests;

public class SecurityJobsTests
{
    static SecurityJobsTests() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    [Fact]
    public void CryptographyHashesAndEncryptDecryptPairs()
    {
        // FIPS 202 / FIPS 180 test vectors for "abc"
        Assert.Equal("B751850B1A57168A5693CD924B6B096E08F621827444F70D884F5D0240D2712E10E116E9192AF3C91A7EC57647E3934057340B4CF408D5A56592F8274EEC53F0",
            MyCryptography.GetSHA3_512Hash("a", "b", null, "c", ""));
        Assert.Equal("A9993E364706816ABA3E25717850C26C9CD0D89D", MyCryptography.GetStringHashSHA1("abc"));

        string error = string.Empty;
        string cipher = MyCryptography.EncryptTextByRijndaelAlg("tajné heslo", "pwd", ref error);
        Assert.NotEqual("tajné heslo", cipher);
        Assert.Equal("tajné heslo", MyCryptography.DecryptTextByRijndaelAlg(cipher, "pwd", ref error));
        Assert.Equal("", error);

        cipher = MyUtilitySpecial.Encrypt("text", "pwd", ref error);
        Assert.Equal("text", MyUtilitySpecial.Decrypt(cipher, "pwd", ref error));

        string stored = MyCryptography.DecodeMeltetixPassword("Heslo123");
        Assert.StartsWith("!enc:!", stored);
        Assert.Equal(stored, MyCryptography.DecodeMeltetixPassword(stored));
        Assert.Equal("Heslo123", MyCryptography.EncodeMeltetixPassword(stored));
        Assert.Equal("plain", MyCryptography.EncodeMeltetixPassword("plain"));

        using var aes = Aes.Create();
        aes.Key = Encoding.ASCII.GetBytes("0123456789abcdef");
        string ecb = Convert.ToBase64String(aes.EncryptEcb(Encoding.ASCII.GetBytes("login"), PaddingMode.PKCS7));
        Assert.Equal("login", MyCryptography.DecryptAES_ECB(ecb, "0123456789abcdef"));
    }

    [Fact]
    public void Sha3AndShakeMatchKnownVectors()
    {
        byte[] abc = Encoding.ASCII.GetBytes("abc");
        Assert.Equal("E642824C3F8CF24AD09234EE7D3C766FC9A3A5168D0C94AD73B46FDF", Convert.ToHexString(new SHA3_224().ComputeVariable(abc)));
        Assert.Equal("3A985DA74FE225B2045C172D6BD390BD855F086E3E9D525B46BFE24511431532", Convert.ToHexString(new SHA3_256().ComputeVariable(abc)));
        Assert.Equal("A7FFC6F8BF1ED76651C14756A061D662F580FF4DE43B49FA82D80A4B80F8434A", Convert.ToHexString(new SHA3_256().ComputeVariable(Array.Empty<byte>())));
        Assert.Equal("7F9C2BA4E88F827D616045507605853ED73B8093F6EFBC88EB1A6EACFA66EF26", Convert.ToHexString(new SHAKE128(256).ComputeVariable(Array.Empty<byte>())));
        // inputs across the rate boundary and outputs longer than one block agree with the platform
        foreach (int length in new[] { 71, 72, 135, 136, 137, 300 })
        {
            byte[] data = Enumerable.Range(0, length).Select(i => (byte)(i * 31)).ToArray();
            Assert.Equal(System.Security.Cryptography.SHA3_512.HashData(data), new SHA3_512().ComputeVariable(data));
            Assert.Equal(System.Security.Cryptography.SHA3_384.HashData(data), new SHA3_384().ComputeVariable(data));
            Assert.Equal(Shake128.HashData(data, 400), new SHAKE128(3200).ComputeVariable(data));
            Assert.Equal(Shake256.HashData(data, 64), new SHAKE256(512).ComputeVariable(data));
        }
        Assert.NotEqual(new SHAKE128(256).ComputeVariable(abc), new RawSHAKE128(256).ComputeVariable(abc));
    }

    [Fact]
    public void SecureStorageSavesLoadsEditsAndDeletes()
    {
        string dir = Directory.CreateTempSubdirectory("svstore").FullName;
        try
        {
            var (key, iv) = SecureStorageHelper.GenerateKeyAndIV();
            SecureStorageHelper.Initialize(dir, key, iv);
            SecureStorageHelper.Save("login", new { User = "joe", Password = "pw" });
            SecureStorageHelper.Edit("login", "Password", "new");
            Assert.DoesNotContain("joe", File.ReadAllText(Path.Combine(dir, "securestorage.dat"), Encoding.Latin1));

            SecureStorageHelper.Initialize(dir, key, iv);
            Assert.True(SecureStorageHelper.TryLoad("login", out JObject login));
            Assert.Equal("joe", (string)login["User"]);
            Assert.Equal("new", (string)login["Password"]);
            Assert.Throws<ArgumentException>(() => SecureStorageHelper.Edit("login", "Missing", 1));
            Assert.Throws<KeyNotFoundException>(() => SecureStorageHelper.Edit("other", "User", 1));

            SecureStorageHelper.Delete("login");
            Assert.False(SecureStorageHelper.Exists("login"));
            SecureStorageHelper.Initialize(dir, key, iv);
            Assert.False(SecureStorageHelper.TryLoad("login", out JObject _));
            SecureStorageHelper.DeleteAll();
            Assert.False(File.Exists(Path.Combine(dir, "securestorage.dat")));
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void PinIsSixDigitsAndDependsOnInputAndKey()
    {
        string pin = PinHelper.MakePin("user@2024", "key-1");
        Assert.Matches("^[0-9]{6}$", pin);
        Assert.Equal(pin, PinHelper.MakePin("user@2024", "key-1"));
        Assert.NotEqual(pin, PinHelper.MakePin("user@2024", "key-2"));
        Assert.NotEqual(pin, PinHelper.MakePin("user@2025", "key-1"));
        Assert.Equal(PinHelper.MakePin("user@2024", "CHANGE_ME_PIN_SECRET_KEY"), PinHelper.MakePin("user@2024", ""));
    }

    [Fact]
    public void CertificateHelperListsAndFindsCertificateWithPrivateKey()
    {
        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest("CN=SoltaVo Test " + Guid.NewGuid().ToString("N"), rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var created = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
        using var cert = X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pkcs12), null, X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        store.Add(cert);
        try
        {
            var info = Assert.Single(CertificateHelper.GetAvailableCertificates(StoreLocation.CurrentUser), c => c.Id == cert.Thumbprint);
            Assert.Equal(cert.Subject, info.Name);
            Assert.Equal("CurrentUser", info.Storage);
            Assert.Equal(cert.NotAfter, info.NotAfter);
            Assert.Equal(cert.Thumbprint, CertificateHelper.GetCertificateById(StoreLocation.CurrentUser, info.Id).Thumbprint);
            Assert.Null(CertificateHelper.GetCertificateById(StoreLocation.CurrentUser, "00"));
        }
        finally { store.Remove(cert); }
    }

    [Fact]
    public void LicenceWithWrongChecksumIsRefused()
    {
        string dir = Directory.CreateTempSubdirectory("svlic").FullName;
        try
        {
            string file = Path.Combine(dir, "licence.xml");
            File.WriteAllText(file, "<root><lang>CZ</lang><checksum>0011AABB</checksum></root>");
            var licence = new MyLicenceUtility();
            Assert.False(licence.CheckLicence(file));
            // the languages are read even though the licence is not valid
            Assert.Equal("<langs><lang>CS</lang></langs>", licence.GetLangs(file, true).OuterXml);
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void EvaluatorRunsExpressionsThroughSyviRo()
    {
        Assert.True(MyEvaluator.Evaluate("2 + 3 = 5"));
        Assert.False(MyEvaluator.Evaluate("2 + 3 = 6"));
        Assert.True(MyEvaluator.Evaluate("!2 + 3 = 6"));
        Assert.Equal("5", MyEvaluator.GetStringByEvaluate("2 + 3"));
    }
}

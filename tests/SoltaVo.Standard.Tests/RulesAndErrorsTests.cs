/*
 * Checks that MeltetixHttpClient rejects bad directives before sending anything. It also checks
 * that a failed token fetch stops the main call, that a form body is HMAC-signed, and that secrets
 * are redacted for logs. The remaining tests cover stand-alone helpers: currency codes, MIME types
 * by file name, the hardware fingerprint and licence refusal. The static constructor registers
 * code-page encodings before any test in the class runs.
 */
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace SoltaVo.Standard.Tests;

public class RulesAndErrorsTests
{
    /// <summary>
    /// Makes code-page encodings available to the code under test, which plain .NET does not
    /// provide by default.
    /// </summary>
    static RulesAndErrorsTests() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    /// <summary>
    /// Each case breaks one rule: a non-http URL, an unknown HTTP_HANDLER, an HS256 JWT, a TTL
    /// outside 1..3600, or a plain JWT_KEY. The others are a token AUTH without AUTH_DIRS, and an
    /// md5 signature. The error text must match exactly.
    /// </summary>
    [Theory]
    [InlineData("#URL=ftp-nothing;", "Wrong Url address!")]
    [InlineData("#URL=http://127.0.0.1:9/;#HTTP_HANDLER=CURL;", "HTTP_HANDLER must be WINHTTP or omitted.")]
    [InlineData("#URL=http://127.0.0.1:9/;#JWT_ALG=HS256;#JWT_ISS=i;#JWT_TTL_SEC=60;#HEADERS_BEGIN;A: #JWT_RESULT;#HEADERS_END;", "JWT_ALG must be ES256 or RS256.")]
    [InlineData("#URL=http://127.0.0.1:9/;#JWT_ALG=ES256;#JWT_ISS=i;#JWT_TTL_SEC=7200;#HEADERS_BEGIN;A: #JWT_RESULT;#HEADERS_END;", "JWT_TTL_SEC must be between 1 and 3600.")]
    [InlineData("#URL=http://127.0.0.1:9/;#JWT_ALG=ES256;#JWT_ISS=i;#JWT_TTL_SEC=60;#JWT_KEY=plain;#HEADERS_BEGIN;A: #JWT_RESULT;#HEADERS_END;", "JWT_KEY requires a paired directive containing a MELTETIX !enc:! encoded PEM private key.")]
    [InlineData("#URL=http://127.0.0.1:9/;#AUTH=TOKEN;#AUTH_URL=http://127.0.0.1:9/t;#AUTH_TOKEN=t;", "Chybí AUTH_DIRS pro získání tokenu. Pokud token předáváte přímo v hlavičce, použijte #AUTH=NONE;.")]
    [InlineData("#URL=http://127.0.0.1:9/;#REQUEST_SIGNATURE=md5;#REQUEST_SIGNATURE_SECRET=s;#REQUEST_SIGNATURE_HEADER_KEY=X-Sig;", "Unsupported REQUEST_SIGNATURE; use sha256, sha384 or sha512.")]
    public void HttpClient_RefusesBadDirectivesWithoutSending(string directives, string error)
    {
        using var client = new MeltetixHttpClient(directives: directives);
        Assert.False(client.Send());
        Assert.Equal(error, client.Error);
        // A null StatusCode shows the request never went out.
        Assert.Null(client.StatusCode);
    }

    [Fact]
    public void HttpClient_FailedTokenFetchStopsTheMainRequest()
    {
        using var server = new LocalHttpServer(r => r.Path == "/token" ? (401, "text/plain", "no", 0) : (200, "text/plain", "data", 0));
        using var client = new MeltetixHttpClient(directives:
            $"#URL={server.BaseUrl}data;#AUTH=BearerToken;#AUTH_URL={server.BaseUrl}token;#AUTH_TOKEN=access_token;#AUTH_TYPE=Bearer;" +
            "#AUTH_DIRS_BEGIN;#AUTH_METHOD=POST;#AUTH_DIRS_END;");

        Assert.False(client.Send());
        // Only the token request reached the server, and the main request was never sent.
        Assert.Equal("/token", Assert.Single(server.Requests).Path);
        // The error message includes the HTTP status of the failed token call.
        Assert.Contains("HTTP 401", client.Error);
    }

    [Fact]
    public void HttpClient_SignsBodyWithHmacHeaderAndFormEncodesBodyItems()
    {
        using var server = new LocalHttpServer(_ => (201, "text/plain", "", 0));
        // The secret passes through DecodeMeltetixPassword before going into the directive. The
        // HMAC below uses the plain "s3cret", so the client must recover it.
        string secret = MyCryptography.DecodeMeltetixPassword("s3cret");
        using var client = new MeltetixHttpClient(directives:
            $"#URL={server.BaseUrl}form;#REQUEST_SIGNATURE=sha256;#REQUEST_SIGNATURE_SECRET={secret};#REQUEST_SIGNATURE_HEADER_KEY=X-Sig;" +
            "#BODY_ITEMS_BEGIN;a|1\nb|x y#BODY_ITEMS_END;");

        Assert.True(client.Send(), client.Error);

        var seen = Assert.Single(server.Requests);
        // BODY_ITEMS lines "a|1" and "b|x y" are form-encoded, with the space written as '+'.
        Assert.Equal("a=1&b=x+y", seen.Body);
        Assert.StartsWith("application/x-www-form-urlencoded", seen.Headers["Content-Type"]);
        // The header holds the lowercase hex of HMAC-SHA256 over the exact body bytes that were
        // sent.
        Assert.Equal(Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes("s3cret"), Encoding.UTF8.GetBytes(seen.Body))).ToLowerInvariant(), seen.Headers["X-Sig"]);
        Assert.Equal(201, client.StatusCode);
        // An empty 201 reply counts as success, and Result is an empty string rather than null.
        Assert.Equal(string.Empty, client.Result);
    }

    [Fact]
    public void RedactSecretsHidesTokensKeysAndAuthorization()
    {
        // A real base64 JWT header with its padding trimmed, so the token has the dotted
        // three-part shape of a JWT.
        string header = Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"alg\":\"ES256\",\"typ\":\"JWT\"}")).TrimEnd('=');
        string jwt = header + ".eyJpc3MiOiJ0ZXN0ZXIifQ.c2lnbmF0dXJlc2ln";
        string text = $"#AUTH_ACT_TOKEN=abc;#JWT_KEY_BEGIN;KEY#JWT_KEY_END; token {jwt}\nAuthorization: Basic xyz";

        // Without the opt-out, the #AUTH_ACT_TOKEN value, the JWT_KEY block content, the
        // JWT-shaped token and the Authorization value are all hidden.
        string redacted = MeltetixHttpClient.RedactSecrets(text);

        Assert.DoesNotContain("abc", redacted);
        Assert.DoesNotContain("KEY#", redacted);
        Assert.DoesNotContain(jwt, redacted);
        Assert.DoesNotContain("xyz", redacted);
        // Passing "#LOG_WITH_SECRET;" as the second argument returns the text unchanged.
        Assert.Equal(text, MeltetixHttpClient.RedactSecrets(text, "#LOG_WITH_SECRET;"));
        // The header name is matched regardless of case, and the whole value is replaced.
        Assert.Equal("[REDACTED]", MeltetixHttpClient.RedactHeader("authorization", "Bearer t"));
    }

    /// <summary>
    /// A lowercase code still maps, an unknown code gives an empty string, and codes keep their
    /// leading zeros as text.
    /// </summary>
    [Theory]
    [InlineData("Kč", "203")]
    [InlineData("aud", "036")]
    [InlineData("XYZ", "")]
    public void CurrencyIsoCode(string currency, string expected)
    {
        Assert.Equal(expected, MyUtilitySpecial.GetCurrencyIsoCode(currency));
    }

    /// <summary>
    /// The type comes from the extension even with a directory in the path. An empty name gives an
    /// empty string.
    /// </summary>
    [Theory]
    [InlineData("report.pdf", "application/pdf")]
    [InlineData("C:/logs/app.log", "text/plain")]
    [InlineData("", "")]
    public void MimeMappingByFileName(string fileName, string expected)
    {
        Assert.Equal(expected, MyUtility.GetMimeMapping(fileName));
    }

    /// <summary>
    /// The raw fingerprint has three fields joined by two '|'. The hex form is the lowercase
    /// SHA-256 of its UTF-8 bytes. The default hashed form is base64 of 32 bytes, which is 44
    /// characters.
    /// </summary>
    [Fact]
    public void HardwareFingerprintKeepsPlacesAndHashesToBase64OrHex()
    {
        string raw = HardwareIdProvider.GetHardwareFingerprint();
        Assert.Equal(2, raw.Count(c => c == '|'));
        string hex = HardwareIdProvider.GetHardwareFingerprint(returnHashed: true, useHex: true);
        Assert.Equal(Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw))).ToLowerInvariant(), hex);
        Assert.Equal(44, HardwareIdProvider.GetHardwareFingerprint(returnHashed: true).Length);
    }

    /// <summary>
    /// A licence is refused when the file is missing, when the companion licenceComp.xml is
    /// missing, and when the companion's checksum "00" is wrong for this machine. Writing with a
    /// wrong password fails and leaves the file unchanged. The temp directory is removed in finally
    /// even when an assert fails.
    /// </summary>
    [Fact]
    public void LicenceIsRefusedWhenFileOrChecksumIsMissingOrPasswordWrong()
    {
        string dir = Directory.CreateTempSubdirectory("svlic").FullName;
        try
        {
            var licence = new MyLicenceUtility();
            string file = Path.Combine(dir, "licence.xml");
            Assert.False(licence.CheckLicence(file));
            File.WriteAllText(file, "<root><lang>CZ</lang></root>");
            Assert.False(licence.CheckLicence(file));
            File.WriteAllText(Path.Combine(dir, "licenceComp.xml"), $"<root><computerName>{Environment.MachineName}</computerName><checksum>00</checksum></root>");
            Assert.False(licence.CheckLicence(file));

            Assert.False(licence.WriteLicence(file, "guess", out string error));
            Assert.Equal("Wrong password!", error);
            Assert.False(licence.WriteLicenceForComputer(file, "guess", "PC", out error));
            Assert.Equal("<root><lang>CZ</lang></root>", File.ReadAllText(file));
        }
        finally { Directory.Delete(dir, true); }
    }
}

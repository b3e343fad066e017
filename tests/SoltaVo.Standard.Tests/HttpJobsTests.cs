/*
 * Runs MeltetixHttpClient and MeltetixRestApi against a LocalHttpServer on loopback. Each call is
 * configured only through directive strings and checked against the requests the server recorded
 * and the client's properties afterwards. The tests cover URL joining, headers in "name|value" and
 * "name: value" form, Basic credentials and repeated sends on one instance. They also cover a
 * token fetched from an auth URL and sent as Bearer, an ES256 JWT signed with an encoded PEM key,
 * and a timeout. The last tests cover the REST wrapper's default POST, XML-to-JSON conversion and
 * error bodies returned as results.
 */
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace SoltaVo.Standard.Tests;

public class HttpJobsTests
{
    [Fact]
    public void HttpClient_SendsUrlMethodHeadersBodyAndBasicAuth()
    {
        // The handler ignores the request and answers at once with 200 and a small JSON body.
        using var server = new LocalHttpServer(_ => (200, "application/json", "{\"ok\":true}", 0));
        // #URL ends in "api" and #URL_PATH begins with "/". The recorded path "/api/items" shows
        // they are joined with a single slash.
        using var client = new MeltetixHttpClient(directives:
            $"#URL={server.BaseUrl}api;#URL_PATH=/items;#METHOD=PUT;#USER=joe;#PASSWORD=secret;" +
            "#HEADERS_BEGIN;X-Trace|abc\nX-Other: 42#HEADERS_END;" +
            "#BODY_DATA_BEGIN;\n{\"name\":\"x\"}\n#BODY_DATA_END;");

        // Error is passed as the failure message, so a failed send shows the client's own reason.
        Assert.True(client.Send(), client.Error);

        var seen = Assert.Single(server.Requests);
        Assert.Equal("PUT", seen.Method);
        Assert.Equal("/api/items", seen.Path);
        Assert.Equal("abc", seen.Headers["X-Trace"]);
        Assert.Equal("42", seen.Headers["X-Other"]);
        // Basic credentials are the base64 of "user:password" in UTF-8.
        Assert.Equal("Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("joe:secret")), seen.Headers["Authorization"]);
        // StartsWith allows a charset parameter after the media type.
        Assert.StartsWith("application/json", seen.Headers["Content-Type"]);
        // The newlines just inside the BODY_DATA block are trimmed, and only the JSON text is
        // sent.
        Assert.Equal("{\"name\":\"x\"}", seen.Body);
        Assert.Equal(200, client.StatusCode);
        Assert.Equal("{\"ok\":true}", client.Result);
        // the Authorization value never reaches the log
        Assert.DoesNotContain(Convert.ToBase64String(Encoding.UTF8.GetBytes("joe:secret")), client.GetLogAsString());

        // the same instance sends again to the same address with the same headers
        Assert.True(client.Send(), client.Error);
        // The path must not grow on a second Send, so #URL_PATH is not appended again to an
        // already joined address.
        Assert.Equal("/api/items", server.Requests[1].Path);
        Assert.Equal(seen.Headers["Authorization"], server.Requests[1].Headers["Authorization"]);
    }

    [Fact]
    public void HttpClient_FetchesTokenFromAuthUrlAndSendsItAsBearer()
    {
        // The handler dispatches by path: "/token" returns a token JSON, and any other path
        // returns plain data.
        using var server = new LocalHttpServer(r => r.Path == "/token"
            ? (200, "application/json", "{\"access_token\":\"tok-123\",\"expires_in\":600}", 0)
            : (200, "text/plain", "data", 0));
        using var client = new MeltetixHttpClient(directives:
            $"#URL={server.BaseUrl}data;#METHOD=GET;#AUTH=BearerToken;#AUTH_URL={server.BaseUrl}token;" +
            "#AUTH_TOKEN=access_token;#AUTH_TYPE=Bearer;#AUTH_TOKEN_EXPIRES_IN=expires_in;" +
            "#AUTH_DIRS_BEGIN;#AUTH_METHOD=POST;#AUTH_BODY_DATA_BEGIN;{\"client_id\":\"c1\"}#AUTH_BODY_DATA_END;#AUTH_DIRS_END;");

        Assert.True(client.Send(), client.Error);

        // Two requests arrive in order, first the token fetch, then the main call that carries the
        // token.
        Assert.Equal(2, server.Requests.Count);
        Assert.Equal("POST", server.Requests[0].Method);
        // The method and body of the token request come from AUTH_METHOD and AUTH_BODY_DATA inside
        // the AUTH_DIRS block.
        Assert.Equal("{\"client_id\":\"c1\"}", server.Requests[0].Body);
        Assert.Equal("GET", server.Requests[1].Method);
        // The value is AUTH_TYPE, a space, and the JSON field named by AUTH_TOKEN.
        Assert.Equal("Bearer tok-123", server.Requests[1].Headers["Authorization"]);
        Assert.Equal("tok-123", client.AuthToken);
        // expires_in is 600 seconds, so the validity must end more than 9 minutes from now. The
        // margin allows for time spent during the call.
        Assert.True(client.AuthTokenValidTo > DateTime.Now.AddMinutes(9));
        Assert.Equal("data", client.Result);
    }

    [Fact]
    public void HttpClient_SignsJwtWithEncodedPemKey()
    {
        // A fresh P-256 key is made for each run, so nothing depends on a fixed key.
        using var ec = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // The PEM passes through DecodeMeltetixPassword before going into the JWT_KEY block. The
        // signature check below only succeeds if the client recovers the same key from it.
        string encodedKey = MyCryptography.DecodeMeltetixPassword(ec.ExportECPrivateKeyPem());
        using var server = new LocalHttpServer(_ => (200, "text/plain", "ok", 0));
        using var client = new MeltetixHttpClient(directives:
            $"#URL={server.BaseUrl}jwt;#METHOD=GET;#JWT_ALG=ES256;#JWT_ISS=tester;#JWT_TTL_SEC=120;" +
            "#JWT_CLAIMS_BEGIN;{\"sub\":\"s1\"}#JWT_CLAIMS_END;" +
            $"#JWT_KEY_BEGIN;{encodedKey}#JWT_KEY_END;#HEADERS_BEGIN;Authorization: Bearer #JWT_RESULT;#HEADERS_END;");

        Assert.True(client.Send(), client.Error);

        // The #JWT_RESULT; marker in the header template is replaced by the signed token.
        string jwt = Assert.Single(server.Requests).Headers["Authorization"].Substring("Bearer ".Length);
        string[] parts = jwt.Split('.');
        Assert.Equal(3, parts.Length);
        // The signature covers the ASCII text "header.payload" with SHA-256. ECDsa.VerifyData
        // expects the fixed-width r‖s form by default, which is the form JWTs use.
        Assert.True(ec.VerifyData(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]), FromBase64Url(parts[2]), HashAlgorithmName.SHA256));
        var header = JObject.Parse(Encoding.UTF8.GetString(FromBase64Url(parts[0])));
        var claims = JObject.Parse(Encoding.UTF8.GetString(FromBase64Url(parts[1])));
        Assert.Equal("ES256", (string)header["alg"]);
        Assert.Equal("tester", (string)claims["iss"]);
        Assert.Equal("s1", (string)claims["sub"]);
        // exp minus iat equals JWT_TTL_SEC, here 120 seconds.
        Assert.Equal(120, (long)claims["exp"] - (long)claims["iat"]);
        Assert.Equal(jwt, client.AuthToken);
    }

    [Fact]
    public void HttpClient_TimeoutEndsTheCallWithError()
    {
        // The server waits 3000 ms before answering, well past the 300 ms TIMEOUT_MS.
        using var server = new LocalHttpServer(_ => (200, "text/plain", "late", 3000));
        using var client = new MeltetixHttpClient(directives: $"#URL={server.BaseUrl}slow;#METHOD=GET;#TIMEOUT_MS=300;");

        var watch = System.Diagnostics.Stopwatch.StartNew();
        Assert.False(client.Send());
        // Anything under 2500 ms shows the call was cut off by the timeout rather than waited out.
        Assert.True(watch.ElapsedMilliseconds < 2500);
        Assert.False(string.IsNullOrEmpty(client.Error));
        // A null StatusCode shows that no response was taken as received.
        Assert.Null(client.StatusCode);
    }

    [Fact]
    public void RestApi_SendPostsBodyWithBasicAuthAndReturnsResponse()
    {
        // The reply reports the received body length. "<order><id>7</id></order>" is 25
        // characters, hence "<r>25</r>".
        using var server = new LocalHttpServer(r => (200, "application/xml", "<r>" + r.Body.Length + "</r>", 0));
        // The user name, password and "basic" argument produce the Basic header checked below,
        // here built from ASCII bytes.
        using var api = new MeltetixRestApi(server.BaseUrl, "joe", "pw", "", "basic", null, "application/xml");
        // There is no #METHOD directive, and the recorded method is POST, the default of this
        // wrapper.
        api.directives = "#URL=orders;#BODY_DATA_BEGIN;<order><id>7</id></order>#BODY_DATA_END;";

        string result = api.Send();

        var seen = Assert.Single(server.Requests);
        Assert.Equal("POST", seen.Method);
        Assert.Equal("/orders", seen.Path);
        Assert.Equal("<order><id>7</id></order>", seen.Body);
        Assert.Equal("Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes("joe:pw")), seen.Headers["Authorization"]);
        Assert.Equal("<r>25</r>", result);
        // XmlBody exposes the sent body as XML that can be queried by path.
        Assert.Equal("7", MyUtility.GetStringXmlValue(api.XmlBody, "order/id"));

        // A second Send on the same instance goes to the same path, so the relative #URL is not
        // joined twice.
        api.Send();
        Assert.Equal("/orders", server.Requests[1].Path);
    }

    [Fact]
    public void RestApi_RestXmlToJsonSendsJsonAndGetReturnsErrorBody()
    {
        // GET gets 404 with "missing". Any other method gets its own body echoed back as JSON.
        using var server = new LocalHttpServer(r => r.Method == "GET" ? (404, "text/plain", "missing", 0) : (200, "application/json", r.Body, 0));
        using var api = new MeltetixRestApi(server.BaseUrl, null);
        // REST_XML_TO_JSON turns <root><a>1</a></root> into JSON where root.a is "1".
        api.directives = "#REST_XML_TO_JSON;#BODY_DATA_BEGIN;<root><a>1</a></root>#BODY_DATA_END;";
        Assert.Equal("1", (string)JObject.Parse(api.Send())["root"]["a"]);

        using var get = new MeltetixRestApi(server.BaseUrl, null);
        get.directives = "#METHOD=GET;#URL=nothing;";
        // "POST" is passed in, yet the server answered with its GET reply, so the #METHOD
        // directive wins. The 404 body is returned as the result instead of raising.
        Assert.Equal("missing", get.Send(Array.Empty<byte>(), "POST"));
        Assert.Equal(System.Net.HttpStatusCode.NotFound, get.webClient.StatusCode);
    }

    /// <summary>
    /// Converts base64url to standard base64 by mapping '-' and '_' back and padding to a multiple
    /// of 4. A 22-character part becomes (22+3)/4*4 = 24 with two '='.
    /// </summary>
    private static byte[] FromBase64Url(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(s.PadRight((s.Length + 3) / 4 * 4, '='));
    }
}

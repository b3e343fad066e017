/*
 * Sends one HTTP request whose address, method, headers, body, authentication, TLS, timeout and
 * transport are driven by a directive string with entries such as '#NAME=value;' or
 * '#NAME_BEGIN;…#NAME_END;'. SendAsync reads the directives into instance state: URL, method,
 * handler settings, RequestHeaders, ContentType and body. It then runs authentication, which may
 * first use a second instance to fetch a token, and hands over to SendRequestAsync.
 * SendRequestAsync builds the HttpRequestMessage, adds headers and an optional HMAC signature,
 * logs the request as a curl line and sends it. HandleResponse stores the status, body text and
 * response headers on the same instance, and a failure ends as false with its message in Error.
 * Every log line goes through LogStep into a queue, where secrets are redacted unless
 * #LOG_WITH_SECRET; is set.
 */
using SyviRo.Loader.CommunicationCore;
using SyviRo.Utils;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Text.RegularExpressions;

namespace SoltaVo.Standard
{
    /// <summary>
    /// One instance carries one request and its response. SendAsync reads the caller-set properties
    /// (Url, Directives, ContentType, RequestHeaders) and partly rewrites them, so after a send
    /// they can differ from what the caller set.
    /// </summary>
    public class MeltetixHttpClient : IDisposable
    {
        /// <summary>
        /// Queue of log entries. It can be shared through the constructor, which is how the
        /// token-fetching client in Authentization writes into this same log under its own prefix.
        /// </summary>
        public ConcurrentQueue<LogItem> Log { get; } = new();

        /// <summary>
        /// Replaced by a new HttpClient on every SendAsync after authentication, so a client passed
        /// to the constructor is used only until the first send; Dispose releases whichever one is
        /// current.
        /// </summary>
        public HttpClient _client;
        /// <summary>
        /// Headers that AddHeaders puts on each request. PrepareHeaders and Authentization write
        /// into it and nothing clears it between sends, so an entry stays for later sends unless
        /// the same key is written again; keys use the default case-sensitive comparer.
        /// </summary>
        public Dictionary<string, string> RequestHeaders = new();
        /// <summary>
        /// Passed to HeaderBodyValues.TryResolve for every header value in AddHeaders; Dispose
        /// drops it.
        /// </summary>
        public Func<string, string> HeaderValueEvaluator { get; set; }
        /// <summary>
        /// Snapshot of the headers actually placed on the last request, filled by
        /// CaptureRequestHeaders just before sending. The case-insensitive comparer lets a later
        /// source overwrite an earlier one whatever the casing.
        /// </summary>
        private readonly Dictionary<string, string> realRequestHeaders = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The directive string that configures the whole send. SendAsync turns null into empty,
        /// and PrepareJwtDirectives and Authentization may rewrite it, either by substituting the
        /// JWT placeholder or by appending #AUTH=basic;.
        /// </summary>
        public string Directives { get; set; }
        /// <summary>
        /// Null until a response arrives; ResetState clears it together with the other response
        /// fields at the start of each request and on an authentication failure.
        /// </summary>
        public int? StatusCode { get; private set; }
        public string StatusDescription { get; private set; }
        /// <summary>
        /// Message of the last failure, set by HandleError or AuthenticationFailure.
        /// </summary>
        public string Error { get; private set; }
        /// <summary>
        /// Response body as text, chosen by HandleResponse from the response content type and the
        /// RESPONSE_* directives.
        /// </summary>
        public string Result { get; private set; }
        /// <summary>
        /// Overwritten with the resolved address on each send. urlBase keeps the caller's base and
        /// urlResolved the last value written, so a repeated send can tell whether the caller
        /// changed Url in between.
        /// </summary>
        public string Url { get; set; }
        private string urlBase;
        private string urlResolved;
        public HttpMethod Method { get; set; }
        public IReadOnlyDictionary<string, string> RealRequestHeaders => realRequestHeaders;
        public HttpContent Content { get; set; }
        /// <summary>
        /// Body text prepared from BODY_ITEMS or BODY_DATA; AddHeaders passes it to header value
        /// resolution, so a header value can depend on the body.
        /// </summary>
        public string RealBody { get; set; }
        /// <summary>
        /// XML form of the body (the body itself, or JSON converted to XML); SendAsync uses it to
        /// fill $in references in the URL.
        /// </summary>
        public string BodyXml { get; set; }
        /// <summary>
        /// Media type used for the body when no Content-Type header is given. PrepareHeaders and
        /// AddHeaders overwrite it from headers, and PrepareContent sets a default only while it is
        /// still empty.
        /// </summary>
        public string ContentType { get; set; }
        /// <summary>
        /// When true, a non-text response body is returned base64-encoded inside a small XML
        /// wrapper instead of as raw bytes turned into text.
        /// </summary>
        public bool BinaryToXml;
        /// <summary>
        /// Overall time limit for the request. SendAsync resets it to one minute on each call
        /// before reading the TIMEOUT directives, so a value the caller set beforehand is not kept.
        /// </summary>
        public TimeSpan? Timeout;
        /// <summary>
        /// Certificate presented to the server. If it is null, SendAsync may load one from
        /// CERT_FILE, and that certificate then stays on the instance for later sends.
        /// </summary>
        public X509Certificate2 ClientCertificate;
        /// <summary>
        /// Renders the response headers in directive block form. E.g. Server=a and Date=b give
        /// '#HEADERS_BEGIN;', 'Server|a', 'Date|b' and '#HEADERS_END;', each on its own line; an
        /// empty list gives an empty string.
        /// </summary>
        public string ResponseHeadersDirs
        {
            get
            {
                if (ResponseHeaders == null || !ResponseHeaders.Any()) return string.Empty;
                var sb = new StringBuilder();
                sb.AppendLine("#HEADERS_BEGIN;");
                foreach (var header in ResponseHeaders)
                    sb.AppendLine($"{header.Key}|{header.Value}");
                sb.AppendLine("#HEADERS_END;");
                return sb.ToString();
            }
        }
        /// <summary>
        /// One pair per header value, so a header received twice yields two pairs with the same
        /// key.
        /// </summary>
        public List<KeyValuePair<string, string>> ResponseHeaders { get; private set; } = new();
        /// <summary>
        /// Token obtained or generated for the current send. The two validity bounds stay
        /// DateTime.MinValue unless the token response or JWT generation supplies them.
        /// </summary>
        public string AuthToken;
        public DateTime AuthTokenValidFrom = DateTime.MinValue;
        public DateTime AuthTokenValidTo = DateTime.MinValue;
        /// <summary>
        /// Inserted after the timestamp of each log line, e.g. 'AUTH:' for the nested token client.
        /// </summary>
        private string LogPrefix = null;

        /// <summary>
        /// Every argument is optional; a null argument leaves the matching default in place, such
        /// as the instance's own log queue.
        /// </summary>
        public MeltetixHttpClient(
           X509Certificate2 clientCertificate = null,
           HttpClient client = null,
            ConcurrentQueue<LogItem> log = null,
           string directives = null,
            string logPrefix = null)
        {
            LogStep(LogItem.LogType.DBG, "Začátek inicializace MeltetixHttpClient");

            if (log != null) Log = log;
            if (directives != null) Directives = directives;
            if (client != null) _client = client;
            if (clientCertificate != null) ClientCertificate = clientCertificate;
            if (logPrefix != null) LogPrefix = logPrefix;

            LogStep(LogItem.LogType.DBG, "Konec inicializace MeltetixHttpClient");
        }

        /// <summary>
        /// Runs the whole send in this order: directive checks and JWT substitution, handler setup
        /// (TLS, certificate, redirects), timeout, URL and method, headers, authentication,
        /// transport choice, body, then SendRequestAsync. Any exception on this path is recorded by
        /// HandleError and becomes false. True means a response was received, whatever its status
        /// code.
        /// </summary>
        public async Task<bool> SendAsync()
        {
            // Cleared first, so a send that fails before CaptureRequestHeaders does not leave an
            // earlier request's headers visible.
            realRequestHeaders.Clear();
            try
            {
                LogStep(LogItem.LogType.DBG, "Příprava HttpClient ...");
                LogStep(LogItem.LogType.DBG, "Prostředí: " + RuntimeInformation.FrameworkDescription);

                Directives ??= string.Empty;
                // Transport checks and JWT substitution run before any other directive is read,
                // because the JWT placeholder may sit inside URL, header or AUTH_DIRS values that
                // are read later.
                ValidateTransportDirectives();
                PrepareJwtDirectives();

                var handler = new HttpClientHandler();

                if (Directives.Contains("#IGNORE_SSL_ERRORS;"))
                {
                    // With #IGNORE_SSL_ERRORS; the callback accepts every server certificate
                    // regardless of policy errors; SelectTransport copies the same callback to
                    // WinHttpHandler.
                    handler.ServerCertificateCustomValidationCallback = (sender, cert, chain, sslPolicyErrors) => { return true; };
                }
                // Without #TSL_DEFAULT; the managed handler is limited to TLS 1.2 and 1.3; with
                // it, the handler keeps its default protocol selection.
                if (!Directives.Contains("#TSL_DEFAULT;"))
                {
                    handler.SslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13;
                }
                if (Directives.Contains("#ALLOW_AUTO_REDIRECT;"))
                {
                    handler.AllowAutoRedirect = true;
                }
                 
                // A certificate file is read only if no certificate was passed in. The password
                // directive goes through MyCryptography.EncodeMeltetixPassword before use, and the
                // key is placed in the machine key set. A missing file or a rejected password
                // throws, which ends the send through the outer catch.
                if (this.ClientCertificate == null && Directives.Contains("#CERT_FILE"))
                {
                    // Načítání klientského certifikátu ze souboru
                    string certFile = Directives.GetDirective("CERT_FILE");
                    LogStep(LogItem.LogType.DBG, "Načítání certifikátu ze souboru: " + certFile);
                    string certPassword = MyCryptography.EncodeMeltetixPassword(Directives.GetDirective("CERT_PASSWORD"));

                    var certificate = new X509Certificate2(File.ReadAllBytes(certFile), certPassword, X509KeyStorageFlags.MachineKeySet);
                    if (certificate != null)
                    {
                        this.ClientCertificate = certificate;
                        LogStep(LogItem.LogType.DBG, "Načítání certifikátu ze souboru: " + certFile + " ... OK");
                    }
                }

                if (this.ClientCertificate != null)
                {
                    LogStep(LogItem.LogType.DBG, "Použití certifikátu: " + ClientCertificate.SerialNumber + " - " + ClientCertificate.Subject);
                    handler.ClientCertificates.Add(this.ClientCertificate);
                    handler.ClientCertificateOptions = ClientCertificateOption.Manual;
                }
                // The managed handler's protocols are logged here only when it is the handler that
                // will be used; SelectTransport logs the WinHttp setting itself.
                if (!UseWinHttp) LogStep(LogItem.LogType.INF, $"Použité SSL protokoly: {handler.SslProtocols}");

                LogStep(LogItem.LogType.DBG, "Zahájení odesílání zprávy ...");

                // Timeout directives apply in the order TIMEOUT (minutes), TIMEOUT_SEC,
                // TIMEOUT_MS, each overriding the previous when its value is positive. E.g.
                // '#TIMEOUT=2;#TIMEOUT_SEC=30;' ends at 30 seconds. A non-positive value keeps the
                // earlier limit, and a parse error is only logged.
                this.Timeout = TimeSpan.FromMinutes(1);

                if (Directives.Contains("#TIMEOUT"))
                {
                    try
                    {
                        int timeoutMinutes = MyUtility.StringToInt(Directives.GetDirective("TIMEOUT"));
                        if (timeoutMinutes > 0)
                        {
                            this.Timeout = TimeSpan.FromMinutes(timeoutMinutes);
                        }
                        LogStep(LogItem.LogType.INF, "Úprava timeoutu: " + this.Timeout.Value.TotalSeconds.ToString() + " sec");
                    }
                    catch (Exception ex)
                    {
                        LogStep(LogItem.LogType.ERR, "Úprava timeoutu: " + ex.ToString().ToString());
                    }
                }
                if (Directives.Contains("#TIMEOUT_SEC"))
                {
                    try
                    {
                        int timeoutSeconds = MyUtility.StringToInt(Directives.GetDirective("TIMEOUT_SEC"));
                        if (timeoutSeconds > 0)
                        {
                            this.Timeout = TimeSpan.FromSeconds(timeoutSeconds);
                        }
                        LogStep(LogItem.LogType.INF, "Úprava timeoutu: " + this.Timeout.Value.TotalSeconds.ToString() + " sec");
                    }
                    catch (Exception ex)
                    {
                        LogStep(LogItem.LogType.ERR, "Úprava timeoutu: " + ex.ToString().ToString());
                    }

                }
                if (Directives.Contains("#TIMEOUT_MS"))
                {
                    try
                    {
                        int timeoutMinutes = MyUtility.StringToInt(Directives.GetDirective("TIMEOUT_MS"));
                        if (timeoutMinutes > 0)
                        {
                            this.Timeout = TimeSpan.FromMilliseconds(timeoutMinutes);
                        }
                        LogStep(LogItem.LogType.INF, "Úprava timeoutu: " + this.Timeout.Value.TotalSeconds.ToString() + " sec");
                    }
                    catch (Exception ex)
                    {
                        LogStep(LogItem.LogType.ERR, "Úprava timeoutu: " + ex.ToString().ToString());
                    }

                }
                // A zero limit is replaced by 100 seconds, so the cancellation source cannot fire
                // at once.
                if (this.Timeout == TimeSpan.Zero)
                {
                    this.Timeout = TimeSpan.FromSeconds(100);
                }
                //Direktivy
                string method = string.Empty;
                if (!string.IsNullOrEmpty(Directives))
                {
                    // Přidání URL a cesty 
                    // #URL=....;#URL_PATH=...;
                    if (Url != urlResolved) urlBase = Url;
                    Url = urlResolved = urlBase + Directives.GetDirective("URL") + Directives.GetDirective("URL_PATH");

                    // Metoda
                    // #METHOD=POST;
                    method = Directives.GetDirective("METHOD");
                    // Without a METHOD directive the request is a POST.
                    if (string.IsNullOrEmpty(method))
                    {
                        method = "POST";
                    }
                    // A #DNES directive in the URL is replaced by the current local date. Its
                    // value is the format, with dd.MM.yyyy as the default, and an invalid format
                    // falls back to that default through the empty catch. E.g. '#DNES=yyyy;'
                    // becomes the four-digit current year.
                    if (Url.Contains("#DNES"))
                    {
                        string dnes_format = Url.GetDirective("DNES");
                        // The block form and the '=value;' form are both first collapsed to the
                        // #DNES# marker, so one Replace can insert the date.
                        Url = Url.Replace("#DNES_BEGIN;" + dnes_format + "#DNES_END;", "#DNES#");
                        Url = Url.Replace("#DNES=" + dnes_format + ";", "#DNES#"); 
                        string dnes = DateTime.Now.ToString("dd.MM.yyyy");
                        try
                        {
                            if (!string.IsNullOrEmpty(dnes_format))
                            {
                                dnes = DateTime.Now.ToString(dnes_format);
                            }
                        }
                        catch { }
                        Url = urlResolved = Url.Replace("#DNES#", dnes);
                    }
                    // Rough shape check only; SendRequestAsync validates the URL again with
                    // Uri.TryCreate and an http or https scheme.
                    if (!Url.Contains("http") || !Url.Contains("//") || Url.MySplit("/").Length < 3)
                    {
                        throw new Exception("Wrong Url address!");
                    }

                    // Known names map to the shared HttpMethod instances; any other text, e.g.
                    // PATCH, becomes a custom method with that exact text.
                    switch (method.ToUpperInvariant())
                    {
                        case "GET": this.Method = HttpMethod.Get; break;
                        case "POST": this.Method = HttpMethod.Post; break;
                        case "PUT": this.Method = HttpMethod.Put; break;
                        case "DELETE": this.Method = HttpMethod.Delete; break;
                        case "HEAD": this.Method = HttpMethod.Head; break;
                        case "OPTIONS": this.Method = HttpMethod.Options; break;
                        default: this.Method = new HttpMethod(method); break;
                    }
                }

                LogStep(LogItem.LogType.DBG, "Dokončení zpracování direktiv.");

                // HEADERS is read before authentication, so an Authorization or token header that
                // Authentization writes afterwards replaces a same-named header from HEADERS.
                PrepareHeaders();
                LogStep(LogItem.LogType.DBG, "Dokončení přípravy hlavičky zprávy.");

                // Authentication must run before the HttpClient is built, because it sets
                // credentials on the handler and SelectTransport copies them into WinHttpHandler.
                // On a false result Error has already been recorded.
                if (!await Authentization(handler)) { return false; }
                _client = new HttpClient(SelectTransport(handler));
                // HttpClient's own timeout is disabled; the Timeout value is enforced through the
                // cancellation token that SendRequestAsync creates.
                _client.Timeout = System.Threading.Timeout.InfiniteTimeSpan;
                LogStep(LogItem.LogType.DBG, "Dokončení přípravy pro ověření.");

                // The body is built after the headers, so a Content-Type from HEADERS is already
                // in ContentType when StringContent is created.
                Content = PrepareContent();
                LogStep(LogItem.LogType.DBG, "Dokončení přípravy těla zprávy.");

                // If the URL contains $in after its first character and the body has an XML form,
                // the URL is passed through MyUtility.EvalXml with the parsed body. A parse or
                // evaluation error is logged and the URL is kept unchanged.
                if (!string.IsNullOrEmpty(this.BodyXml) && this.Url.IndexOf("$in", StringComparison.OrdinalIgnoreCase) > 0)
                {
                    try
                    {
                        XmlDocument xmlDoc = new();
                        xmlDoc.LoadXml(this.BodyXml);
                        if (this.Url.IndexOf("$in", StringComparison.OrdinalIgnoreCase) > 0 && xmlDoc != null)
                            if (xmlDoc?.DocumentElement != null)
                            {
                                Url = urlResolved = MyUtility.EvalXml(xmlDoc, Url);
                            }
                    }
                    catch (Exception ex)
                    {
                        LogStep(LogItem.LogType.ERR, "(SendAsync) Chyba při úpravě Url dle XML: " + ex.ToString());
                    }
                }

                return await SendRequestAsync();
            }
            catch (Exception ex)
            {
                HandleError(ex);
                return false;
            }
        }
        /// <summary>
        /// Blocking wrapper over SendAsync for synchronous callers; it waits for the task on the
        /// calling thread.
        /// </summary>
        public bool Send() => SendAsync().ConfigureAwait(false).GetAwaiter().GetResult();
        /// <summary>
        /// Builds and sends one HttpRequestMessage from the prepared state. The steps run in this
        /// order: content, HTTP version, headers, then the signature, which must see the final body
        /// and headers, then logging, header capture and the send. Returns false after recording
        /// Error on an invalid URL, a header resolution failure or any exception.
        /// </summary>
        private async Task<bool> SendRequestAsync()
        {
            // Response fields from an earlier send are cleared, so a failure here cannot be
            // mistaken for the previous result.
            ResetState();

            if (Method == null) Method = HttpMethod.Post;
            if (!Uri.TryCreate(Url, UriKind.Absolute, out var requestUri) ||
                (requestUri.Scheme != Uri.UriSchemeHttp && requestUri.Scheme != Uri.UriSchemeHttps))
                return AuthenticationFailure("Chybí nebo je neplatná URL požadavku. Požadavek nebyl odeslán.");

            LogStep(LogItem.LogType.INF, $"{Method.Method} {Url} with Content-Type {ContentType}");
            try
            {
                // The timeout counts from here. It covers signing, logging and the send, which
                // with the default completion option also buffers the response body.
                using var cts = CreateCancellationToken();
                using var request = new HttpRequestMessage(Method, Url);

                if (Content != null)
                {
                    request.Content = Content;
                }
                ApplyHttpVersion(request);

                // A header value that cannot be resolved stops the request before anything is
                // sent.
                if (!AddHeaders(request)) return false;
                await ApplyRequestSignatureAsync(request, cts.Token);
                
                try
                {
                    await LogRequestAsync(request);
                }
                catch (Exception e)
                {
                    LogStep(LogItem.LogType.ERR, "(SendRequestAsync) LogRequest: " + e.ToString());
                }

                // Captured just before the send, so RealRequestHeaders includes the signature
                // header and the final content headers.
                CaptureRequestHeaders(request);
                var response = await _client.SendAsync(request, cts.Token);
                ResponseHttpVersion = response.Version;
                // When HTTP/2 is demanded, a response over any other version is discarded and
                // turned into an error by the catch below, leaving StatusCode null.
                if (HasExactDirective(Directives, "HTTP_VERSION") && response.Version.Major != 2)
                {
                    response.Dispose();
                    throw new InvalidOperationException("Server did not negotiate the required HTTP/2 protocol.");
                }
                await HandleResponse(response);
                return true;

            }
            catch (Exception ex)
            {
                HandleError(ex);
                return false;
            }
        }


        /// <summary>
        /// Picks the body source by the first present directive in the order BODY_ITEMS, BODY_DATA,
        /// BODY_FILE; with none of them the request has no content. It also fills RealBody and
        /// BodyXml, and sets ContentType only while it is still empty.
        /// </summary>
        private HttpContent PrepareContent()
        {

            RealBody = string.Empty;

            // 1️⃣ #BODY_ITEMS
            if (this.Directives.Contains("#BODY_ITEMS"))
            {
                // BODY_ITEMS lines of the form name|value become a form-encoded body; e.g. lines
                // 'a|1' and 'b|x y' give 'a=1&b=x+y'. Lines without '|' are skipped, and a
                // repeated name makes Dictionary.Add throw, which fails the send. A value with
                // neither a line break nor '|' yields no content at all.
                LogStep(LogItem.LogType.DBG, "Vytváření těla zprávy z #BODY_ITEMS.");

                RealBody = Directives.GetDirective("BODY_ITEMS");
                if (RealBody.ContainsAny(new[] { Environment.NewLine, "\r", "\n", "|" }))
                {
                    if (string.IsNullOrEmpty(this.ContentType))
                    {
                        this.ContentType = "application/x-www-form-urlencoded";
                    }

                    var dict = new Dictionary<string, string>();
                    foreach (var line in RealBody.Split(["\r\n", "\n", "\r"], StringSplitOptions.None))
                        if (line.Contains("|")) dict.Add(line.MySplit("|")[0], line.MySplit("|")[1]);
                    var formContent = new FormUrlEncodedContent(dict);
                    // The encoded text is read here only for the log; FormUrlEncodedContent is
                    // buffered, so it can still be sent afterwards.
                    LogStep(LogItem.LogType.DBG, "Vytváření těla zprávy z BODY_ITEMS: " + formContent.ReadAsStringAsync().Result);
                    return formContent;
                }
                else
                {
                    return null;
                }
            }
            // 2️⃣ #BODY_DATA
            else if (this.Directives.Contains("#BODY_DATA"))
            {
                LogStep(LogItem.LogType.DBG, "Vytváření těla zprávy z #BODY_DATA.");

                // Leading and trailing line breaks and spaces are removed by loops that each run
                // once, in the order shown, so a character is removed only while it matches the
                // current loop. E.g. ' \r x' loses the first space and the carriage return but
                // keeps the second space, giving ' x'.
                RealBody = Directives.GetDirective("BODY_DATA");
                while (RealBody.StartsWith(Environment.NewLine)) RealBody = RealBody[Environment.NewLine.Length..];
                while (RealBody.StartsWith(" ")) RealBody = RealBody[1..];
                while (RealBody.StartsWith("\n")) RealBody = RealBody[1..];
                while (RealBody.StartsWith("\r")) RealBody = RealBody[1..];
                while (RealBody.EndsWith(Environment.NewLine)) RealBody = RealBody[..^Environment.NewLine.Length];
                while (RealBody.EndsWith("\n")) RealBody = RealBody[..^1];
                while (RealBody.EndsWith("\r")) RealBody = RealBody[..^1];
                while (RealBody.EndsWith(" ")) RealBody = RealBody[..^1];

                // A body that is empty after trimming produces no content.
                if (string.IsNullOrEmpty(RealBody))
                {
                    return null;
                }

                // XML is kept as BodyXml directly. JSON, tested both as is and trimmed, is
                // converted to XML, so the $in URL evaluation in SendAsync works with either
                // format.
                if (RealBody.IsXml())
                {
                    LogStep(LogItem.LogType.DBG, "Tělo zprávy je XML.");
                    BodyXml = RealBody;
                    // Definice hlavičky
                    if (string.IsNullOrEmpty(this.ContentType))
                    {
                        this.ContentType = "application/xml";
                    }
                }
                else if (RealBody.IsJson() || RealBody.Trim().IsJson())
                {
                    LogStep(LogItem.LogType.DBG, "Tělo zprávy je JSON.");
                    BodyXml = MyUtility.JsonToXml(RealBody);
                    // Definice hlavičky
                    if (string.IsNullOrEmpty(this.ContentType))
                    {
                        this.ContentType = "application/json";
                    }

                }

                // With #REST_XML_TO_JSON; an XML body is sent as JSON, with #WITHOUT_ROOT; passed
                // on to the conversion; BodyXml keeps the original XML.
                if (this.Directives.Contains("#REST_XML_TO_JSON;") && RealBody.IsXml())
                {
                    LogStep(LogItem.LogType.DBG, "Konverze XML do JSON.");
                    RealBody = MyUtility.XmlToJson(RealBody, false, this.Directives.Contains("#WITHOUT_ROOT;"), Directives);
                    // Definice hlavičky
                    if (string.IsNullOrEmpty(this.ContentType))
                    {
                        this.ContentType = "application/json";
                    }
                }
                if (!string.IsNullOrEmpty(RealBody))
                {
                    // StringContent sends the text as UTF-8; when ContentType is still empty here,
                    // StringContent uses text/plain.
                    return new StringContent(RealBody, Encoding.UTF8, this.ContentType);
                }
                else
                {
                    return null;
                }

            }
            // 3️⃣ #BODY_FILE
            else if (this.Directives.Contains("#BODY_FILE"))
            {
                // BODY_FILE names a file path whose bytes are sent unchanged, with ContentType as
                // the media type when it is set. A missing file throws FileNotFoundException,
                // which SendAsync turns into a failed send.
                LogStep(LogItem.LogType.DBG, "Tělo zprávy je soubor (byte[]).");

                string fileUrl = Directives.GetDirective("BODY_FILE");
                if (File.Exists(fileUrl))
                {
                    var fileContent = new ByteArrayContent(File.ReadAllBytes(fileUrl));
                    if (!string.IsNullOrEmpty(this.ContentType))
                    {
                        fileContent.Headers.ContentType = new MediaTypeHeaderValue(this.ContentType);
                    }
                    return fileContent;
                }
                throw new FileNotFoundException("Soubor pro tělo zprávy nebyl nalezen.", fileUrl);
            }
            else
            {
                LogStep(LogItem.LogType.DBG, "Tělo zprávy není definováno.");
                return null;
            }

            return null;
        }

        /// <summary>
        /// HEADERS holds one header per line, each parsed by HeaderBodyValues.SplitHeader; a
        /// repeated name keeps its last value. A Content-Type header also sets ContentType without
        /// its parameters, e.g. 'application/json; charset=utf-8' gives 'application/json', while
        /// the full value stays in RequestHeaders for AddHeaders.
        /// </summary>
        private void PrepareHeaders()
        {
            var headersDir = Directives.GetDirective("HEADERS");
            if (!string.IsNullOrEmpty(headersDir))
            {
                foreach (var header in headersDir.Split(["\r\n", "\n", "\r"], StringSplitOptions.None))
                {
                    if (HeaderBodyValues.SplitHeader(header, out var name, out var value))
                    {
                        LogStep(LogItem.LogType.DBG, "Preparing header " + name + ": " + RedactHeader(name, value, Directives));
                        if (name.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
                        {
                            this.ContentType = value.Contains(";") ? value.Split(';')[0].Trim() : value.Trim();
                        }
                        this.RequestHeaders[name] = value;
                    }
                }
            }
        }

        /// <summary>
        /// Merges client defaults, then request headers, then content headers, so a later source
        /// wins. A default header is skipped when the request already carries it, and multiple
        /// values are joined with ', '.
        /// </summary>
        private void CaptureRequestHeaders(HttpRequestMessage request)
        {
            realRequestHeaders.Clear();
            foreach (var header in _client.DefaultRequestHeaders)
                if (!request.Headers.Contains(header.Key)) realRequestHeaders[header.Key] = string.Join(", ", header.Value);
            foreach (var header in request.Headers) realRequestHeaders[header.Key] = string.Join(", ", header.Value);
            if (request.Content != null)
                foreach (var header in request.Content.Headers) realRequestHeaders[header.Key] = string.Join(", ", header.Value);
        }

        /// <summary>
        /// Resolves each stored value through HeaderBodyValues.TryResolve, which gets the body text
        /// and HeaderValueEvaluator, and attaches the result. The first value that cannot be
        /// resolved returns false through AuthenticationFailure, and the remaining headers are not
        /// added. No stored headers means true.
        /// </summary>
        private bool AddHeaders(HttpRequestMessage request)
        {
            bool hasContentType = false;
            if (RequestHeaders == null) return true;
            foreach (var kvp in RequestHeaders)
            {
                string key = kvp.Key.Trim();
                if (!HeaderBodyValues.TryResolve(kvp.Value.Trim(), RealBody, HeaderValueEvaluator, out var headerValue, out var resolutionError))
                    return AuthenticationFailure(resolutionError + " Požadavek nebyl odeslán.");
                LogStep(LogItem.LogType.DBG, "Adding header " + key + ": " + RedactHeader(key, headerValue, Directives));
                // Content-Type cannot go on the request headers, so it is parsed onto the content
                // headers. Only the first parameter is read, and only when it is a charset; e.g.
                // 'text/xml; charset=windows-1250' gives media type text/xml with CharSet
                // windows-1250. Without content, the value is only kept in ContentType.
                if (key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
                {
                    hasContentType = true;
                    ContentType = headerValue;
                    if (request.Content != null)
                    {
                        var parts = headerValue.Split(';');
                        string mediaType = parts[0].Trim();
                        string charset = parts.Length > 1 ? parts[1].Trim() : null;

                        var mediaTypeValue = new MediaTypeHeaderValue(mediaType);
                        if (!string.IsNullOrEmpty(charset) && charset.StartsWith("charset=", StringComparison.OrdinalIgnoreCase))
                        {
                            mediaTypeValue.CharSet = charset.Substring("charset=".Length);
                        }
                        request.Content.Headers.ContentType = mediaTypeValue;
                    }
                    continue;
                }
                // Other headers are added without validation, so values the typed headers would
                // reject are still sent; trailing CR/LF left from the line-based directive is
                // removed first.
                request.Headers.TryAddWithoutValidation(key, headerValue.TrimEnd('\r', '\n'));
            }

            // With no explicit Content-Type header, ContentType, which PrepareContent or
            // PrepareHeaders may have set, becomes the content's media type.
            if (!hasContentType)
            {
                if (!string.IsNullOrEmpty(ContentType?.TrimEnd('\r', '\n')))
                {
                    if (request?.Content != null)
                    {
                        request.Content.Headers.ContentType = new MediaTypeHeaderValue(ContentType);
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Provádí autentizaci na základě přítomnosti direktivy #USER obsahující login a případně
        /// #DOMAIN	Doménové jméno uživatelského účtu (NTLM autentizace)	#DOMAIN=ServerName; nebo $USER$= ...\login;
        /// #PASSWORD	Heslo k uživatelskému účtu	#PASSWORD=MojeTajneHeslo;
        /// Lookup table 
        /// Typ autentizace	Směr	Přítomné klíče	Poznámka
        /// Basic	OUT	USER, PASSWORD	Hlavička Authorization: Basic
        /// NTLM / Windows	OUT	USER, PASSWORD, DOMAIN(nepovinná)	Používá Credentials
        /// Token v hlavičce	OUT	AUTH_ACT_TYPE, AUTH_ACT_TOKEN	Token se přímo posílá
        /// Získání tokenu (AUTH_TOKEN)	OUT	AUTH_TOKEN, AUTH_URL	Get token z respnonse po REST volání
        /// Získání tokenu a jeho následné poslání (např. Bearer)	OUT	AUTH_TOKEN, AUTH_URL, AUTH_ACT_TYPE	Token se získá a pak se přidá do hlavičky, např. Authorization: Bearer"
        /// OAuth2 client_credentials	OUT	AUTH_TOKEN, AUTH_URL, AUTH_DIR	Klasický OAuth POST
        /// Client certifikáty	OUT	CERT_FILE, CERT_PASSWORD	Certifikát na straně clienta
        /// Použít výchozí systémové přihlašovací údaje (např. NTLM/Negotiate)	OUT	definování hodnoty #USE_DEFAULT_CREDENTIALS=true;	
        /// </summary>
        /// <param name="handler"></param>
        /// <returns></returns>
        private async Task<bool> Authentization(HttpClientHandler handler)
        {
            //. JEDNODUCHÉ SPECIFIKACE 
            // ---------------------------------------------------------------------------
            // Pokud se explicitně zadá #AUTH, vezme systém toto zadání, pokud se zadá User a password a není #AUTH, 
            // systém doplní #AUTH=basic;
            // Na základě AUTH=BASIC|NTLM|TOKEN|NONE se rozlišují parametry
            if (!Directives.Contains("#AUTH") && Directives.Contains("#USER") && Directives.Contains("#PASSWORD"))
            {
                // The AUTH directive picks the authentication. USER and PASSWORD without AUTH
                // imply Basic by appending #AUTH=basic; to Directives, which stays on the instance
                // for later sends. AUTH=NONE, or no AUTH, leaves the request unchanged. Results go
                // into RequestHeaders or onto the handler, and false is returned only on the
                // token-fetch path, after AuthenticationFailure has recorded Error.
                Directives += "#AUTH=basic;";
            }
            if (this.Directives.Contains("#AUTH"))
            {
                var auth = Directives.GetDirective("AUTH");
                if (!auth.Equals("NONE", StringComparison.OrdinalIgnoreCase))
                {
                    // USE_DEFAULT_CREDENTIALS=true lets the handler use the process's Windows
                    // credentials; it does not depend on the mode chosen below and can be combined
                    // with it.
                    if (this.Directives.Contains("USE_DEFAULT_CREDENTIALS"))
                    {
                        var useDefaultCreds = Directives.GetDirective("USE_DEFAULT_CREDENTIALS");
                        if (!string.IsNullOrEmpty(useDefaultCreds) && useDefaultCreds.Equals("true", StringComparison.OrdinalIgnoreCase))
                        {
                            handler.UseDefaultCredentials = true;  // Použije výchozí Windows přihlašovací údaje
                            LogStep(LogItem.LogType.DBG, "Používám výchozí systémové přihlašovací údaje (UseDefaultCredentials = true).");
                        }
                    }

                    var user = Directives.GetDirective("USER");
                    var password = Directives.GetDirective("PASSWORD");
                    var domain = Directives.GetDirective("DOMAIN");

                    var tokenName = Directives.GetDirective("AUTH_ACT_TYPE"); // pokud je z komunikace
                    var token = Directives.GetDirective("AUTH_ACT_TOKEN"); // pokud je z komunikace

                    // With a ready token but no AUTH_ACT_TYPE, AUTH_TYPE names the header instead.
                    if (string.IsNullOrEmpty(tokenName) && !string.IsNullOrEmpty(token))
                    {
                        // #AUTH_TYPE=ApiKey; obsahuje API klíč // Ten vše bere z #AUTH_ACT_TOKEN=...;
                        tokenName = Directives.GetDirective("AUTH_TYPE");
                    }

                    if (auth.Equals("BASIC", StringComparison.OrdinalIgnoreCase))
                    {
                        // Basic sends base64 of 'user:password' in UTF-8; e.g. user a and password
                        // b give 'Basic YTpi'. An empty user or a null password only logs an
                        // error, and the request is still sent without the header.
                        if (!string.IsNullOrEmpty(user) && password != null)
                        {
                            string authString = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{user}:{password}"));
                            RequestHeaders["Authorization"] = $"Basic {authString}";
                            LogStep(LogItem.LogType.DBG, $"Použita BASIC autentizace pro uživatele {user}.");
                        }
                        else
                        {
                            LogStep(LogItem.LogType.ERR, "(Authentization) Pro basic autentizaci nesmí být login nebo heslo prázdné.");
                        }
                    }
                    else if (auth.Equals("NTLM", StringComparison.OrdinalIgnoreCase))
                    {
                        // Pokud je nastavena specifická NTLM autentizace (např. uživatel + heslo)
                        handler.Credentials = new NetworkCredential(user, password, domain);
                        // NTLM hands the credentials to the handler, and through SelectTransport
                        // to WinHttp, instead of writing a header; PreAuthenticate lets later
                        // requests carry them without waiting for a challenge.
                        handler.PreAuthenticate = true;
                        LogStep(LogItem.LogType.DBG, $"Použita NTLM autentizace pro uživatele {user} v doméně {domain}.");
                    }
                    else if (auth.IndexOf("TOKEN", StringComparison.OrdinalIgnoreCase) >= 0 && !string.IsNullOrEmpty(tokenName) && !string.IsNullOrEmpty(token))
                    {
                        // A ready token is used when AUTH contains TOKEN and both a name and a
                        // token are present. With BEARERTOKEN or the name Bearer the header is
                        // 'Authorization: <name> <token>', e.g. 'Bearer abc'. Any other name
                        // becomes the header itself, e.g. AUTH_TYPE=ApiKey sends 'ApiKey:
                        // <token>'.
                        AuthToken = token;
                        if (auth.Equals("BEARERTOKEN", StringComparison.OrdinalIgnoreCase) || tokenName.Equals("Bearer", StringComparison.OrdinalIgnoreCase))
                        {
                            RequestHeaders["Authorization"] = tokenName + " " + token;
                            LogStep(LogItem.LogType.DBG, $"Použita autentizace přidáním BearerTokenu.");
                        }
                        else
                        {
                            RequestHeaders[tokenName] = token;
                            LogStep(LogItem.LogType.DBG, $"Použita autentizace přidáním tokenu.");
                        }
                    }
                    else if (auth.IndexOf("TOKEN", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        // ODESÍLÁ SE POŽADAVEK NA ZÍSKÁNÍ TOKENU
                        string dirAuthToken = Directives.GetDirective("AUTH_TOKEN");
                        // Otherwise the token is fetched. A nested client that shares this log
                        // under the prefix 'AUTH:' calls AUTH_URL plus AUTH_URL_PATH with the
                        // directives from AUTH_DIRS, in which every '#AUTH_' becomes '#'; e.g.
                        // '#AUTH_METHOD=POST;' reaches it as '#METHOD=POST;'. That client runs the
                        // full SendAsync, including its own authentication.
                        string dirAuthType = Directives.GetDirective("AUTH_TYPE");
                        string dirAuthTokenExpiresIn = Directives.GetDirective("AUTH_TOKEN_EXPIRES_IN");
                        string dirAuthTokenValidFrom = Directives.GetDirective("AUTH_TOKEN_VALID_FROM");
                        string dirAuthTokenValidTo = Directives.GetDirective("AUTH_TOKEN_VALID_TO");
                        using var autHttpClient = new MeltetixHttpClient(null, null, Log, null, "AUTH:");
                        string MainDirs = Directives;
                        autHttpClient.Url = MainDirs.GetDirective("AUTH_URL") + MainDirs.GetDirective("AUTH_URL_PATH");
                        autHttpClient.Directives = MainDirs.GetDirective("AUTH_DIRS").Replace("#AUTH_", "#");
                        // LOG_WITH_SECRET is passed on, so the nested client redacts its log the
                        // same way as this one.
                        if (LogWithSecretEnabled(MainDirs)) autHttpClient.Directives += "#LOG_WITH_SECRET;";
                        // AUTH_DIRS, a valid http or https AUTH_URL and the AUTH_TOKEN path are
                        // checked before sending, so a missing setting fails without network
                        // traffic.
                        if (string.IsNullOrWhiteSpace(MainDirs.GetDirective("AUTH_DIRS")))
                            return AuthenticationFailure("Chybí AUTH_DIRS pro získání tokenu. Pokud token předáváte přímo v hlavičce, použijte #AUTH=NONE;.");
                        if (!Uri.TryCreate(autHttpClient.Url, UriKind.Absolute, out var authUri) ||
                            (authUri.Scheme != Uri.UriSchemeHttp && authUri.Scheme != Uri.UriSchemeHttps))
                            return AuthenticationFailure("Chybí nebo je neplatná AUTH_URL pro získání tokenu.");
                        if (string.IsNullOrWhiteSpace(dirAuthToken))
                            return AuthenticationFailure("Chybí AUTH_TOKEN: cesta k tokenu v odpovědi přihlašovacího serveru.");
                        bool authSent = await autHttpClient.SendAsync();
                        // Anything other than a completed send with status 200–299 stops the main
                        // request. E.g. a 401 from the login server gives an Error naming HTTP
                        // 401, while a transport failure with no status gives the generic message.
                        if (authSent == false || !(autHttpClient.StatusCode >= 200 && autHttpClient.StatusCode < 300))
                            return AuthenticationFailure(autHttpClient.StatusCode.HasValue
                                ? $"Získání tokenu selhalo: přihlašovací server vrátil HTTP {autHttpClient.StatusCode}. Hlavní požadavek nebyl odeslán."
                                : "Získání tokenu selhalo. Zkontrolujte nastavení AUTH_URL a AUTH_DIRS a zprávy s prefixem AUTH:. Hlavní požadavek nebyl odeslán.");
                        if (authSent)
                        {
                            // Získaná data sem
                            var authResponse = autHttpClient.Result;
                            // A JSON response is converted to XML, so the AUTH_TOKEN, AUTH_TYPE
                            // and validity paths are looked up the same way for both formats; a
                            // response that is neither leaves the document empty.
                            XmlDocument doc = new();
                            // pokud je Json /nebo Xml
                            if (authResponse.IsJson()) doc.LoadXml(MyUtility.JsonToXml(authResponse));
                            else if (authResponse.IsXml()) doc.LoadXml(authResponse);
                            // With AUTH exactly 'token' and AUTH_TYPE not Bearer, the token goes
                            // into a header named by the last non-empty of: 'token', AUTH_TYPE,
                            // AUTH_TOKEN_NAME, AUTH_ACT_TYPE. E.g. AUTH_TYPE=X and
                            // AUTH_TOKEN_NAME=Y give header Y.
                            if (MainDirs.GetDirective("AUTH").ToLower() == "token" && !dirAuthType.Equals("Bearer", StringComparison.OrdinalIgnoreCase))
                            {
                                AuthToken = MyUtility.GetStringXmlValue(doc, dirAuthToken);
                                string nameOfHeader = "token";
                                if (!string.IsNullOrEmpty(dirAuthType)) nameOfHeader = dirAuthType;
                                if (!string.IsNullOrEmpty(MainDirs.GetDirective("AUTH_TOKEN_NAME"))) nameOfHeader = MainDirs.GetDirective("AUTH_TOKEN_NAME");
                                if (!string.IsNullOrEmpty(tokenName)) nameOfHeader = tokenName;
                                LogStep(LogItem.LogType.DBG, $"Použita autentizace přidáním tokenu(1). name={nameOfHeader}, token={(LogWithSecretEnabled(Directives) ? AuthToken : "[REDACTED]")}");
                                RequestHeaders[nameOfHeader] = AuthToken;
                            }
                            else
                            if (string.IsNullOrEmpty(MyUtility.GetStringXmlValue(doc.DocumentElement, dirAuthType)))
                            {
                                // Otherwise an Authorization header is built. When AUTH_TYPE does
                                // not resolve as a path in the response, it is used literally as
                                // the scheme, e.g. 'Bearer' gives 'Authorization: Bearer <token>'.
                                // The token path is tried on the document first and then on its
                                // root element.
                                if (!string.IsNullOrEmpty(MyUtility.GetStringXmlValue(doc, dirAuthToken)))
                                {
                                    AuthToken = MyUtility.GetStringXmlValue(doc, dirAuthToken);
                                    LogStep(LogItem.LogType.DBG, $"Použita autentizace přidáním tokenu(2). dirAuthType={dirAuthType}, token={(LogWithSecretEnabled(Directives) ? AuthToken : "[REDACTED]")}");
                                    RequestHeaders["Authorization"] = dirAuthType + " " + AuthToken;
                                }
                                else
                                {
                                    AuthToken = MyUtility.GetStringXmlValue(doc.DocumentElement, dirAuthToken);
                                    LogStep(LogItem.LogType.DBG, $"Použita autentizace přidáním tokenu(3). dirAuthType={dirAuthType}, token={(LogWithSecretEnabled(Directives) ? AuthToken : "[REDACTED]")}");
                                    RequestHeaders["Authorization"] = dirAuthType + " " + AuthToken;
                                }

                            }
                            else
                            {
                                // When AUTH_TYPE resolves as a path in the response, the scheme
                                // text is read from that node.
                                AuthToken = MyUtility.GetStringXmlValue(doc.DocumentElement, dirAuthToken);
                                LogStep(LogItem.LogType.DBG, $"Použita autentizace přidáním tokenu(4). dirAuthType={MyUtility.GetStringXmlValue(doc.DocumentElement, dirAuthType)}, token={(LogWithSecretEnabled(Directives) ? AuthToken : "[REDACTED]")}");

                                RequestHeaders["Authorization"] = MyUtility.GetStringXmlValue(doc.DocumentElement, dirAuthType) + " " + AuthToken;
                            }
                            // An empty token after any branch stops the main request.
                            if (string.IsNullOrWhiteSpace(AuthToken))
                                return AuthenticationFailure("Odpověď přihlašovacího serveru neobsahuje token na cestě AUTH_TOKEN. Hlavní požadavek nebyl odeslán.");
                            try
                            {
                                // A numeric AUTH_TOKEN_EXPIRES_IN value counts seconds from now,
                                // e.g. 3600 makes the token valid for one hour. Otherwise the
                                // VALID_FROM and VALID_TO values are used only when both are
                                // present, parsed as dates. Errors here are swallowed and never
                                // fail the request.
                                var tmpAuthTokenValidFrom = MyUtility.GetStringXmlValue(doc?.DocumentElement, dirAuthTokenValidFrom);
                                var tmpAuthTokenValidTo = MyUtility.GetStringXmlValue(doc?.DocumentElement, dirAuthTokenValidTo);
                                var dirAuthTokenExpiresInValue = MyUtility.GetStringXmlValue(doc?.DocumentElement, dirAuthTokenExpiresIn);
                                if (
                                    !string.IsNullOrEmpty(dirAuthTokenExpiresInValue)
                                    &&
                                    dirAuthTokenExpiresInValue.IsNumeric())
                                {
                                    AuthTokenValidFrom = DateTime.Now;
                                    AuthTokenValidTo = DateTime.Now.AddSeconds(MyUtility.StringToInt(dirAuthTokenExpiresInValue));
                                }
                                else
                                if (
                                    !string.IsNullOrEmpty(tmpAuthTokenValidFrom)
                                    &&
                                    !string.IsNullOrEmpty(tmpAuthTokenValidTo)
                                    )
                                {
                                    AuthTokenValidFrom = MyUtility.StringToDateTime(tmpAuthTokenValidFrom);
                                    AuthTokenValidTo = MyUtility.StringToDateTime(tmpAuthTokenValidTo);
                                }
                                LogStep(LogItem.LogType.DBG, $"Auth.token is valid: AuthTokenValidFrom={AuthTokenValidFrom}, AuthTokenValidTo={AuthTokenValidTo}");
                            }
                            catch
                            {
                            }
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Clears the response fields before setting Error, so the caller sees only this message;
        /// it is also used outside authentication, for URL and header errors.
        /// </summary>
        private bool AuthenticationFailure(string message)
        {
            ResetState();
            Error = message;
            LogStep(LogItem.LogType.ERR, message);
            return false;
        }

        /// <summary>
        /// Writes the request as a curl-style command line for diagnostics. Header values go
        /// through RedactHeader, and the whole line through LogStep's RedactSecrets. The body is
        /// read as a string and each double quote is escaped as \", so the -d argument stays one
        /// quoted string.
        /// </summary>
        private async Task LogRequestAsync(HttpRequestMessage request)
        {
            try
            {
                var builder = new System.Text.StringBuilder();

                builder.Append($"curl");

                // HTTP metoda
                builder.Append($" -X {request.Method.Method}");

                // URL
                builder.Append($" \"{request.RequestUri}\"");

                bool hasContentType = false;

                // Hlavičky z požadavku
                foreach (var header in request.Headers)
                {
                    foreach (var value in header.Value)
                    {
                        builder.Append($" -H \"{header.Key.Trim()}: {RedactHeader(header.Key, value, Directives)}\"");
                        // Content-Type normally sits on the content headers, so this flag usually
                        // stays false. Then the content's media type is appended below, and
                        // ContentType as well when it is set.
                        if (header.Key.Trim() == "Content-Type")
                            hasContentType = true;
                    }
                }
                // Přidání vlastní hlavičky, pokud nebyla v hlavičkách nalezena a je dostupná v content.headers:               
                if (!hasContentType && request.Content != null)
                {
                    if (request.Content.Headers?.ContentType != null)
                    {
                        var contentTypeHeader = request.Content.Headers.ContentType.ToString(); // Získání Content-Type hlavičky
                        if (!string.IsNullOrEmpty(contentTypeHeader))
                        {
                            builder.Append($" -H \"Content-Type: {contentTypeHeader}\"");
                        }
                    }

                }
                if (!hasContentType && !string.IsNullOrEmpty(this.ContentType))
                {
                    builder.Append($" -H \"Content-Type: {this.ContentType}\"");
                }
                // Obsah těla požadavku
                if (request.Content != null)
                {
                    // Body
                    string bodyContent = await request.Content.ReadAsStringAsync();
                    // Escapujeme uvozovky v těle požadavku
                    bodyContent = bodyContent.Replace("\"", "\\\"");
                    builder.Append($" -d \"{bodyContent}\"");
                }
                // Finální výstup
                LogStep(LogItem.LogType.INF, builder.ToString());
            }
            catch (Exception ex)
            {
                LogStep(LogItem.LogType.ERR, "Error(LogRequestAsync): " + ex.Message);
            }
        }

        /// <summary>
        /// Stamps each message with UTC time to the millisecond, then the prefix, then the text
        /// after RedactSecrets with this instance's Directives. So #LOG_WITH_SECRET; on the
        /// instance turns redaction off for all its messages.
        /// </summary>
        private void LogStep(LogItem.LogType type, string message)
        {
            Log.Enqueue(new LogItem
            {
                Type = type,
                Text = DateTime.UtcNow.ToString("dd.MM.yyyy HH:mm:ss.fff") + " - " + LogPrefix + RedactSecrets(message, Directives)
            });
        }
        /// <summary>
        /// Clears everything HandleResponse fills, so the fields never mix values from two
        /// responses.
        /// </summary>
        private void ResetState()
        {
            ResponseHttpVersion = null;
            StatusCode = null;
            StatusDescription = null;
            Error = null;
            Result = null;
            ResponseHeaders.Clear();
        }
        /// <summary>
        /// Protocol version of the last response, set as soon as headers arrive and before the
        /// HTTP/2 check.
        /// </summary>
        public Version ResponseHttpVersion { get; private set; }
        /// <summary>
        /// WinHttpHandler is chosen only on Windows, either by HTTP_HANDLER=WINHTTP or by any
        /// HTTP_VERSION directive; elsewhere the managed handler is used, even for HTTP/2.
        /// </summary>
        private bool UseWinHttp => OperatingSystem.IsWindows() &&
            (Directives.GetDirective("HTTP_HANDLER").Trim().Equals("WINHTTP", StringComparison.OrdinalIgnoreCase) || HasExactDirective(Directives, "HTTP_VERSION"));
        /// <summary>
        /// Accepts only HTTP_HANDLER=WINHTTP and HTTP_VERSION=2.0, and throws on any other value,
        /// failing the send before a connection is opened. It runs in SendAsync and again in
        /// ApplyHttpVersion.
        /// </summary>
        private void ValidateTransportDirectives()
        {
            var handler = Directives.GetDirective("HTTP_HANDLER").Trim();
            if (HasExactDirective(Directives, "HTTP_HANDLER") && !handler.Equals("WINHTTP", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("HTTP_HANDLER must be WINHTTP or omitted.");
            if (HasExactDirective(Directives, "HTTP_VERSION") && Directives.GetDirective("HTTP_VERSION").Trim() != "2.0")
                throw new InvalidOperationException("HTTP_VERSION must be 2.0 or omitted.");
        }
        /// <summary>
        /// Returns the configured managed handler unchanged, or moves its settings into a new
        /// WinHttpHandler: redirects, credentials, pre-authentication, client certificates and
        /// certificate validation. The HttpClient built from the result owns and disposes it.
        /// </summary>
        private HttpMessageHandler SelectTransport(HttpClientHandler original)
        {
            if (!UseWinHttp)
            {
                if (HasExactDirective(Directives, "HTTP_VERSION")) LogStep(LogItem.LogType.INF, "HTTP/2: použit nativní HTTP transport .NET.");
                return original;
            }
            // For WinHttp, #TSL_DEFAULT; leaves the protocol choice to the system
            // (SslProtocols.None), and otherwise only TLS 1.2 is allowed. Every WinHttp timeout
            // takes the Timeout value, or one minute when it is unset.
            var winHttp = new WinHttpHandler
            {
                SslProtocols = Directives.Contains("#TSL_DEFAULT;") ? SslProtocols.None : SslProtocols.Tls12,
                AutomaticRedirection = original.AllowAutoRedirect,
                ServerCredentials = original.UseDefaultCredentials ? CredentialCache.DefaultCredentials : original.Credentials,
                PreAuthenticate = original.PreAuthenticate,
                SendTimeout = Timeout ?? TimeSpan.FromMinutes(1),
                ReceiveHeadersTimeout = Timeout ?? TimeSpan.FromMinutes(1),
                ReceiveDataTimeout = Timeout ?? TimeSpan.FromMinutes(1),
                ServerCertificateValidationCallback = original.ServerCertificateCustomValidationCallback
            };
            foreach (var certificate in original.ClientCertificates) winHttp.ClientCertificates.Add(certificate);
            if (original.ClientCertificates.Count > 0) winHttp.ClientCertificateOption = ClientCertificateOption.Manual;
            LogStep(LogItem.LogType.INF, "Použit HTTP handler WINHTTP; SSL protokoly: " + winHttp.SslProtocols);
            // The managed handler is disposed because only its settings were needed.
            original.Dispose();
            return winHttp;
        }
        /// <summary>
        /// With an HTTP_VERSION directive the request asks for exactly 2.0, and RequestVersionExact
        /// forbids falling back to HTTP/1.1; SendRequestAsync also checks the response version.
        /// </summary>
        private void ApplyHttpVersion(HttpRequestMessage request)
        {
            if (!HasExactDirective(Directives, "HTTP_VERSION")) return;
            ValidateTransportDirectives();
            request.Version = new Version(2, 0);
            request.VersionPolicy = HttpVersionPolicy.RequestVersionExact;
        }

        /// <summary>
        /// Fills StatusCode, StatusDescription, Result and ResponseHeaders. Every status, 4xx and
        /// 5xx included, is stored as a normal response. The body bytes are read once and reused by
        /// the binary branches.
        /// </summary>
        private async Task HandleResponse(HttpResponseMessage response)
        {
            StatusCode = (int)response.StatusCode;
            StatusDescription = response.ReasonPhrase;
            Result = null;

            var bodyBytes = await response.Content.ReadAsByteArrayAsync();

            // Když je tělo odpovědi prázdné
            if (bodyBytes.Length == 0)
            {
                // An empty body gives an empty Result unless a branch below replaces it; the
                // binary-to-XML branch still wraps an empty payload.
                Result = string.Empty;
            }

            bool isTextResponse = IsTextResponse(response);

            // Textová data
            if (isTextResponse && !Directives.Contains("#RESPONSE_BODY_IS_FILE;"))
            {
                // Text responses are decoded with the charset from the response headers.
                // #RESPONSE_BODY_IS_FILE; sends a text response to the raw-byte branch below
                // instead.
                Result = await response.Content.ReadAsStringAsync();
            }
            // Binární data
            else if (!isTextResponse && BinaryToXml)
            {
                // With BinaryToXml, a non-text body becomes
                // '<root><data_base64>…</data_base64></root>'; e.g. bytes 01 02 give AQI= inside
                // the element.
                var base64 = Convert.ToBase64String(bodyBytes);
                Result = "<root><data_base64>" + base64 + "</data_base64></root>";
            }
            // Raw bytes
            else if (bodyBytes.Length > 0)
            {
                try
                {
                    // Otherwise the raw bytes become hex with #RESPONSE_FILE_TO_HEX;, base64 with
                    // #RESPONSE_FILE_TO_BASE64;, or else UTF-8 text; hex wins when both are given.
                    if (Directives.Contains("#RESPONSE_FILE_TO_HEX;"))
                        Result = MyUtility.ByteToHex(bodyBytes);
                    else if (Directives.Contains("#RESPONSE_FILE_TO_BASE64;"))
                        Result = Convert.ToBase64String(bodyBytes);
                    else
                        Result = Encoding.UTF8.GetString(bodyBytes);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex);
                    throw;
                }
            }

            // HTTP hlavičky odpovědi
            ResponseHeaders = response.Headers
                .SelectMany(h => h.Value.Select(v => new KeyValuePair<string, string>(h.Key, v))).ToList();

            // ResponseHeaders was filled from response.Headers only, so content headers such as
            // Content-Type are not in it or in ResponseHeadersDirs.
            LogStep(LogItem.LogType.INF, $"Received {StatusCode} {StatusDescription}");
        }

        /// <summary>
        /// Error keeps only the message, while the log gets the full exception text with its stack
        /// trace.
        /// </summary>
        private void HandleError(Exception ex)
        {
            Error = ex.Message;
            LogStep(LogItem.LogType.ERR, "Error(HandleError): " + ex.ToString());
        }


        /// <summary>
        /// Creates the source that enforces Timeout; the source without a limit is used only when
        /// Timeout is null.
        /// </summary>
        private CancellationTokenSource CreateCancellationToken()
        {
            if (Timeout.HasValue)
                return new CancellationTokenSource(Timeout.Value);

            return new CancellationTokenSource();
        }

        private bool IsTextResponse(HttpResponseMessage response)
        {
            if (response.Content?.Headers?.ContentType?.MediaType == null)
                return false;

            var mediaType = response.Content.Headers.ContentType.MediaType.ToLowerInvariant();

            return mediaType.StartsWith("text/")
                || mediaType.Contains("json")
                || mediaType.Contains("xml")
                || mediaType.Contains("html");
        }

        /// <summary>
        /// Formats each entry as '[Type] Text' on its own line. Enumerating a ConcurrentQueue works
        /// on a snapshot, so entries added during the call are not included.
        /// </summary>
        public string GetLogAsString()
        {
            if (Log == null || Log.IsEmpty) return string.Empty;

            var sb = new StringBuilder();
            foreach (var entry in Log)
            {
                sb.AppendLine($"[{entry.Type}] {entry.Text}");
            }
            return sb.ToString();
        }
        /// <summary>
        /// Releases the current HttpClient, which disposes its handler, and drops the evaluator and
        /// the captured headers; the log queue is left to its owner.
        /// </summary>
        public void Dispose()
        {
            HeaderValueEvaluator = null;
            realRequestHeaders.Clear();
            _client?.Dispose();
        }
        /// <summary>
        /// Matches a directive only in the exact forms '#NAME=', '#NAME_BEGIN;' or '#NAME;', so
        /// '#HTTP_VERSION_X=' does not count as HTTP_VERSION. A plain Contains("#TIMEOUT"), by
        /// contrast, also matches '#TIMEOUT_SEC'.
        /// </summary>
        private static bool HasExactDirective(string directives, string name) =>
            (directives ?? "").Contains("#" + name + "=") ||
            (directives ?? "").Contains("#" + name + "_BEGIN;") ||
            (directives ?? "").Contains("#" + name + ";");
        /// <summary>
        /// True when the AUTH value contains TOKEN anywhere, e.g. TOKEN or BEARERTOKEN.
        /// </summary>
        private bool UsesTokenAuthentication =>
            Directives.GetDirective("AUTH").IndexOf("TOKEN", StringComparison.OrdinalIgnoreCase) >= 0;
        /// <summary>
        /// Replaces each #JWT_RESULT; placeholder in Directives with a JWT. With token
        /// authentication the placeholder may appear only inside AUTH_DIRS, so the JWT reaches the
        /// token request, and nothing is generated when AUTH_ACT_TOKEN already holds a token.
        /// Without token authentication a ready AUTH_ACT_TOKEN is inserted as is; otherwise a new
        /// JWT is created and also stored in AuthToken, with its validity in local time.
        /// </summary>
        private void PrepareJwtDirectives()
        {
            if (!(Directives ?? "").Contains("#JWT_RESULT;")) return;
            var ready = Directives.GetDirective("AUTH_ACT_TOKEN");
            string jwt;
            if (UsesTokenAuthentication)
            {
                var authDirs = Directives.GetDirective("AUTH_DIRS");
                // Removes the AUTH_DIRS text from Directives and looks for a remaining
                // placeholder, so a #JWT_RESULT; placed in HEADERS outside AUTH_DIRS throws.
                if (string.IsNullOrEmpty(authDirs) || Directives.Replace(authDirs, "").Contains("#JWT_RESULT;"))
                    throw new InvalidOperationException("JWT_RESULT with cached OAuth must be inside AUTH_DIRS only.");
                // With a ready AUTH_ACT_TOKEN the placeholder is left as it is, because
                // Authentization then uses that token directly and sends no token request.
                if (!string.IsNullOrEmpty(ready)) return;
            }
            if (!UsesTokenAuthentication && !string.IsNullOrEmpty(ready)) jwt = ready;
            else
            {
                jwt = CreateJwt(Directives, DateTimeOffset.UtcNow, out var from, out var to);
                if (!UsesTokenAuthentication) { AuthToken = jwt; AuthTokenValidFrom = from.LocalDateTime; AuthTokenValidTo = to.LocalDateTime; }
            }
            Directives = Directives.Replace("#JWT_RESULT;", jwt);
        }
        /// <summary>
        /// Builds a compact JWS from the JWT_* directives: a header with alg, typ and an optional
        /// kid; claims from JWT_CLAIMS plus iss, iat and exp; each part base64url-encoded, and the
        /// signing input signed with the PEM key. E.g. JWT_TTL_SEC=300 at Unix time 1000 gives iat
        /// 1000 and exp 1300, and validFrom/validTo span the same interval.
        /// </summary>
        private static string CreateJwt(string directives, DateTimeOffset now,
            out DateTimeOffset validFrom, out DateTimeOffset validTo)
        {
            var alg = directives.GetDirective("JWT_ALG").Trim().ToUpperInvariant();
            var iss = directives.GetDirective("JWT_ISS");
            var kid = directives.GetDirective("JWT_KID");
            if (alg != "RS256" && alg != "ES256") throw new InvalidOperationException("JWT_ALG must be ES256 or RS256.");
            if (string.IsNullOrWhiteSpace(iss)) throw new InvalidOperationException("JWT_ISS is required.");
            // The TTL must be plain digits, since NumberStyles.None rejects signs, spaces and
            // separators, and must lie between 1 and 3600 seconds.
            if (!int.TryParse(directives.GetDirective("JWT_TTL_SEC"), System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var ttl) || ttl < 1 || ttl > 3600)
                throw new InvalidOperationException("JWT_TTL_SEC must be between 1 and 3600.");
            validFrom = now;
            validTo = now.AddSeconds(ttl);
            JObject claims;
            try { var c = directives.GetDirective("JWT_CLAIMS"); claims = string.IsNullOrWhiteSpace(c) ? new JObject() : JObject.Parse(c); }
            catch { throw new InvalidOperationException("JWT_CLAIMS must be a JSON object."); }
            // iss, iat and exp overwrite entries of the same name from JWT_CLAIMS.
            claims["iss"] = iss; claims["iat"] = now.ToUnixTimeSeconds(); claims["exp"] = validTo.ToUnixTimeSeconds();
            var header = new JObject { ["alg"] = alg, ["typ"] = "JWT" };
            if (!string.IsNullOrWhiteSpace(kid)) header["kid"] = kid;
            var signingInput = Base64Url(Encoding.UTF8.GetBytes(header.ToString(Newtonsoft.Json.Formatting.None))) + "." +
                               Base64Url(Encoding.UTF8.GetBytes(claims.ToString(Newtonsoft.Json.Formatting.None)));
            var key = directives.GetDirective("JWT_KEY").Trim();
            // The key must come from a JWT_KEY_BEGIN/END block and start with '!enc:!'; it is
            // passed through MyCryptography.EncodeMeltetixPassword, and the result is read as PEM.
            if (!directives.Contains("#JWT_KEY_BEGIN;") || !directives.Contains("#JWT_KEY_END;") || !key.StartsWith("!enc:!", StringComparison.Ordinal))
                throw new InvalidOperationException("JWT_KEY requires a paired directive containing a MELTETIX !enc:! encoded PEM private key.");
            // Any failure while reading, checking or signing, including the bare
            // InvalidOperationException checks, is reported as one generic signing error.
            try
            {
                object obj;
                using (var reader = new StringReader(MyCryptography.EncodeMeltetixPassword(key))) obj = new PemReader(reader).ReadObject();
                // PemReader may return a key pair or a single key; only a private key passes.
                var parameters = (obj as AsymmetricCipherKeyPair)?.Private ?? obj as AsymmetricKeyParameter;
                if (parameters == null || !parameters.IsPrivate) throw new InvalidOperationException();
                if (alg == "RS256" && (parameters as RsaKeyParameters)?.Modulus.BitLength < 2048) throw new InvalidOperationException();
                // ES256 accepts only a key on secp256r1 (P-256), compared by curve, generator and
                // order.
                if (alg == "ES256")
                {
                    var ec = parameters as ECPrivateKeyParameters;
                    var p256 = SecNamedCurves.GetByName("secp256r1");
                    if (ec == null || !ec.Parameters.Curve.Equals(p256.Curve) || !ec.Parameters.G.Equals(p256.G) || !ec.Parameters.N.Equals(p256.N))
                        throw new InvalidOperationException();
                }
                // PLAIN-ECDSA gives the fixed-length r||s signature that JWS ES256 expects, rather
                // than the DER encoding that SHA256withECDSA produces.
                var signer = SignerUtilities.GetSigner(alg == "RS256" ? "SHA256withRSA" : "SHA256withPLAIN-ECDSA");
                signer.Init(true, parameters);
                var input = Encoding.ASCII.GetBytes(signingInput);
                signer.BlockUpdate(input, 0, input.Length);
                return signingInput + "." + Base64Url(signer.GenerateSignature());
            }
            catch { throw new InvalidOperationException("Cannot sign JWT: check encoded PEM key and algorithm (ES256 P-256 / RS256 RSA >= 2048 bits)."); }
        }
        /// <summary>
        /// Base64url without padding, as JWS requires: '+' becomes '-', '/' becomes '_' and
        /// trailing '=' are dropped, so 'ab+/cd==' becomes 'ab-_cd'.
        /// </summary>
        private static string Base64Url(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        /// <summary>
        /// #LOG_WITH_SECRET; in the given directives turns off all redaction; a null string counts
        /// as empty.
        /// </summary>
        public static bool LogWithSecretEnabled(string directives) => (directives ?? string.Empty).Contains("#LOG_WITH_SECRET;");
        public static string RedactHeader(string name, string value) => RedactHeader(name, value, null);
        /// <summary>
        /// Hides an Authorization value completely; any other value goes through RedactSecrets,
        /// which hides embedded JWTs and key or token directives.
        /// </summary>
        public static string RedactHeader(string name, string value, string directives)
        {
            if (LogWithSecretEnabled(directives)) return value;
            if (name.Trim().Equals("Authorization", StringComparison.OrdinalIgnoreCase)) return "[REDACTED]";
            return RedactSecrets(value);
        }
        public static string RedactSecrets(string text) => RedactSecrets(text, null);
        /// <summary>
        /// Hides, in order: JWT_KEY blocks; AUTH_ACT_TOKEN values up to the next ';' or end marker;
        /// JWT-shaped tokens; and the rest of any line after 'authorization:' or 'authorization|'.
        /// Null or empty text is returned unchanged.
        /// </summary>
        public static string RedactSecrets(string text, string directives)
        {
            if (LogWithSecretEnabled(directives) || string.IsNullOrEmpty(text)) return text;
            text = Regex.Replace(text, @"(#JWT_KEY_BEGIN;).*?(#JWT_KEY_END;|$)", "$1[REDACTED]$2", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            text = Regex.Replace(text, @"(#AUTH_ACT_TOKEN(?:=|_BEGIN;)).*?(;|#AUTH_ACT_TOKEN_END;|$)", "$1[REDACTED];", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            // Three dot-separated base64url segments of at least eight characters each are
            // replaced only if the first segment decodes to a JSON object with a string alg, so
            // ordinary dotted names such as host names stay. Padding is restored first, e.g. a
            // 10-character segment is padded to 12 with two '='.
            text = Regex.Replace(text, @"\b[A-Za-z0-9_-]{8,}\.[A-Za-z0-9_-]{8,}\.[A-Za-z0-9_-]{8,}\b",
                m => { try { var s = m.Value.Split('.')[0].Replace('-', '+').Replace('_', '/'); s = s.PadRight((s.Length + 3) / 4 * 4, '='); return JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(s)))["alg"]?.Type == JTokenType.String ? "[REDACTED JWT]" : m.Value; } catch { return m.Value; } });
            // (?im) makes the match case-insensitive and per line, covering both 'Authorization:
            // x' headers and 'Authorization|x' lines of the HEADERS directive.
            return Regex.Replace(text, @"(?im)(authorization\s*[:|]\s*)[^\r\n]*", "$1[REDACTED]");
        }
        /// <summary>
        /// Adds an HMAC of the exact body bytes as a request header. Any one of REQUEST_SIGNATURE,
        /// REQUEST_SIGNATURE_SECRET or REQUEST_SIGNATURE_HEADER_KEY turns signing on, after which
        /// all three are required; a missing one throws and fails the send.
        /// </summary>
        private async Task ApplyRequestSignatureAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var directives = Directives ?? string.Empty;
            bool HasDirective(string name) => directives.Contains("#" + name + "=") || directives.Contains("#" + name + ";") || directives.Contains("#" + name + "_BEGIN;");
            if (!HasDirective("REQUEST_SIGNATURE") && !HasDirective("REQUEST_SIGNATURE_SECRET") && !HasDirective("REQUEST_SIGNATURE_HEADER_KEY")) return;
            var algorithm = directives.GetDirective("REQUEST_SIGNATURE");
            var secret = directives.GetDirective("REQUEST_SIGNATURE_SECRET");
            var header = directives.GetDirective("REQUEST_SIGNATURE_HEADER_KEY");
            if (string.IsNullOrWhiteSpace(algorithm) || string.IsNullOrEmpty(secret) || string.IsNullOrWhiteSpace(header))
                throw new InvalidOperationException("REQUEST_SIGNATURE requires algorithm, secret and header key.");
            header = header.Trim();
            // The header name is checked by adding it to a throwaway request: an invalid name
            // throws FormatException, and a content header name such as Content-Type throws
            // InvalidOperationException.
            try { using var validationRequest = new HttpRequestMessage(); validationRequest.Headers.Add(header, "signature"); }
            catch (Exception ex) when (ex is FormatException || ex is InvalidOperationException) { throw new InvalidOperationException("Invalid REQUEST_SIGNATURE_HEADER_KEY."); }
            // A secret that starts with '!enc:' must use the '!enc:!' form. After
            // EncodeMeltetixPassword the result must be non-empty and must no longer start with
            // '!enc:'.
            if (secret.StartsWith("!enc:", StringComparison.Ordinal) && !secret.StartsWith("!enc:!", StringComparison.Ordinal))
                throw new InvalidOperationException("REQUEST_SIGNATURE_SECRET must use the MELTETIX !enc:! format.");
            try { secret = MyCryptography.EncodeMeltetixPassword(secret); } catch { throw new InvalidOperationException("Cannot decode REQUEST_SIGNATURE_SECRET."); }
            if (string.IsNullOrEmpty(secret) || secret.StartsWith("!enc:", StringComparison.Ordinal)) throw new InvalidOperationException("Cannot decode REQUEST_SIGNATURE_SECRET.");
            // The key bytes are zeroed in the finally block once the HMAC has been created and
            // used.
            var key = Encoding.UTF8.GetBytes(secret);
            try
            {
                using var hmac = CreateRequestHmac(algorithm, key);
                // The body is buffered, and the content is replaced by a ByteArrayContent carrying
                // the same headers, so the bytes sent are exactly the bytes hashed. Content is
                // updated to the replacement and the old content is disposed. Without content, the
                // HMAC covers zero bytes.
                var content = request.Content == null ? Array.Empty<byte>() : await request.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
                if (request.Content != null)
                {
                    var old = request.Content;
                    var replacement = new ByteArrayContent(content);
                    foreach (var h in old.Headers) replacement.Headers.TryAddWithoutValidation(h.Key, h.Value);
                    request.Content = replacement;
                    Content = replacement;
                    old.Dispose();
                }
                // The signature is lowercase hex, e.g. 64 characters for sha256. Remove before Add
                // makes a same-named header from RequestHeaders get replaced rather than doubled.
                var hash = Convert.ToHexString(hmac.ComputeHash(content)).ToLowerInvariant();
                request.Headers.Remove(header);
                request.Headers.Add(header, hash);
            }
            finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(key); }
        }
        /// <summary>
        /// Accepts sha256, sha384 or sha512 regardless of case and surrounding spaces; any other
        /// name throws.
        /// </summary>
        private static System.Security.Cryptography.HMAC CreateRequestHmac(string algorithm, byte[] key) => algorithm.Trim().ToLowerInvariant() switch
        {
            "sha256" => new System.Security.Cryptography.HMACSHA256(key),
            "sha384" => new System.Security.Cryptography.HMACSHA384(key),
            "sha512" => new System.Security.Cryptography.HMACSHA512(key),
            _ => throw new InvalidOperationException("Unsupported REQUEST_SIGNATURE; use sha256, sha384 or sha512.")
        };
    }
}

/*
 * Sends HTTP requests through a WebClient subclass, with the method, URL, authentication, headers,
 * timeout and response format driven by "#NAME" directives held in the directives string.
 * Constructors validate the URL and create the client. Init also sets credentials and marks the
 * instance as authenticated. Send(ref body) builds the payload from directives and loads it into
 * XmlBody, then takes the form-values path or the byte path. Both paths call AddAuthentications,
 * which may rewrite Method, Url, the certificate and auth headers, and then AddHeaders before the
 * upload or GET. Headers, Url and Timeout persist on the instance between calls. HTTP failures
 * usually come back as returned strings rather than exceptions.
 */
using System.Collections.Specialized;
using System.Net;
using System.Net.Security;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Web;
using System.Xml;
using System.Xml.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SyviRo.Utils;

namespace SoltaVo.Standard;
public class MeltetixRestApi : IDisposable
{
    #region helper

    /// <summary>
    /// WebClient that attaches a client certificate and overrides timeout.
    /// </summary>
    public class CertificateWebClient : WebClient
    {
        /// <summary>
        /// Added to each request built by GetWebRequest when not null. AddAuthentications can fill
        /// it from the #CERT_FILE directive.
        /// </summary>
        public X509Certificate2 certificate;
        /// <summary>
        /// Response captured by GetWebResponse, read by StatusCode as its second choice.
        /// </summary>
        private WebResponse m_Resp = null;
        /// <summary>
        /// -1 means unset. The Send methods store the code of an error response here, and
        /// StatusCode gives it priority over m_Resp.
        /// </summary>
        public int _statusCode = -1;
        public string StatusCodeDescription = "OK";
        /// <summary>
        /// Seconds. A value of zero or less leaves the request's own default timeouts in place.
        /// </summary>
        public int Timeout { get; set; } = 100; // seconds

        public CertificateWebClient()
            : base() { }

        public CertificateWebClient(X509Certificate2 cert)
            : base()
        {
            certificate = cert;
        }

        /// <summary>
        /// Sets process-wide ServicePointManager values on every request, then copies the timeout
        /// and the client certificate onto it. The cast assumes the address yields an
        /// HttpWebRequest.
        /// </summary>
        protected override WebRequest GetWebRequest(Uri address)
        {
            // enable all security patterns on server
            ServicePointManager.Expect100Continue = true;
            ServicePointManager.DefaultConnectionLimit = 9999;

            // timeout write
            HttpWebRequest request = (HttpWebRequest)base.GetWebRequest(address);
            if (Timeout > 0)
            {
                // Converts seconds to milliseconds, e.g. 100 becomes 100000, for the connect,
                // read/write and 100-continue waits.
                request.Timeout = Timeout * 1000;
                request.ReadWriteTimeout = Timeout * 1000;
                request.ContinueTimeout = Timeout * 1000;
            }

            // client certificate
            if (certificate != null)
                request.ClientCertificates.Add(certificate);

            return request;
        }

        protected override WebResponse GetWebResponse(WebRequest Req, IAsyncResult ar)
        {
            // Keeps the response so StatusCode can read its HTTP status later.
            return m_Resp = base.GetWebResponse(Req, ar);
        }

        /// <summary>
        /// Returns the HTTP status code of the last response, or OK if
        /// no response has been received yet.
        /// </summary>
        /// <returns></returns>
        public new HttpStatusCode StatusCode
        {
            get
            {
                // Precedence: an explicitly stored code, then the last captured HttpWebResponse,
                // otherwise OK.
                if (_statusCode >= 0)
                {
                    return (HttpStatusCode)_statusCode;
                }

                if (m_Resp != null && m_Resp is HttpWebResponse)
                {
                    return (m_Resp as HttpWebResponse).StatusCode;
                }

                return HttpStatusCode.OK;
            }
        }
    }
    /// <summary>
    /// Target address. AddAuthentications may overwrite it with the expanded form built from #URL,
    /// #DNES and $in.
    /// </summary>
    public string Url; //adresa
    public string UsedUserName;
    public string UsedPassword;
    public string UsedDomain;
    /// <summary>
    /// URL before directive expansion. The #URL directive text is appended to this value.
    /// </summary>
    private string urlBase;
    private string urlResolved;

    #endregion helper
    /// <summary>
    /// authtoken for every detail
    /// </summary>
    public string AuthToken = string.Empty;

    /// <summary>
    /// start validity of token
    /// </summary>
    public DateTime AuthTokenValidFrom = DateTime.MinValue;
    /// <summary>
    /// end validity of token
    /// </summary>
    public DateTime AuthTokenValidTo = DateTime.MinValue;

    /// <summary>
    /// authenticated / was required
    /// </summary>
    public bool IsAuthenticated;
    /// <summary>
    /// test directive only
    /// </summary>
    public bool TestActionOnly;
    /// <summary>
    /// last webClient
    /// </summary>
    public CertificateWebClient webClient;
    /// <summary>
    /// timeout webClient in seconds
    /// </summary>
    public int Timeout { get; set; } = 100;
    /// <summary>
    /// last xmlBody
    /// </summary>
    public XmlDocument XmlBody = new XmlDocument();
    /// <summary>
    /// optional directives (e.g. #METHOD, #URL, #HEADERS, #RESPONSE_BODY_IS_FILE;)
    /// </summary>
    public string directives = string.Empty;

    /// <summary>
    /// Optional hook passed to HeaderBodyValues.TryResolve to evaluate
    /// header value expressions.
    /// </summary>
    public Func<string, string> HeaderValueEvaluator { get; set; }

    /// <summary>
    /// Sets up no credentials and leaves IsAuthenticated false, so AddAuthentications applies the
    /// #AUTH directives on each send. The token fetch in AddAuthentications uses this constructor
    /// with a null certificate.
    /// </summary>
    public MeltetixRestApi(string URL, X509Certificate2 certificate)
    {
        this.Url = URL;
        // Rejects addresses that lack "http" or "//", or that split on "/" into fewer than three
        // parts. The check throws a plain Exception.
        if (!this.Url.Contains("http") || !this.Url.Contains("//") || this.Url.MySplit("/").Length < 3)
            throw new Exception("Wrong Url address!");

        this.webClient = new CertificateWebClient(certificate);
        // Copies the current Timeout (default 100 seconds). AddHeaders re-applies it before each
        // send.
        this.webClient.Timeout = Timeout;
    }

    public MeltetixRestApi(string URL, string user, string password, string domain, string auth, X509Certificate2 certificate)
    {
        Init(URL, user, password, domain, auth, certificate, "application/x-www-form-urlencoded");
    }

    public MeltetixRestApi(string URL, string user, string password, string domain, string auth, X509Certificate2 certificate, string ContentType)
    {
        Init(URL, user, password, domain, auth, certificate, ContentType);
    }

    /// <summary>
    /// Sets credentials from the arguments, an optional Basic header and a Content-Type, then marks
    /// the instance authenticated. After that, the #AUTH branch in AddAuthentications is skipped.
    /// </summary>
    public void Init(string URL, string user, string password, string domain, string auth, X509Certificate2 certificate, string ContentType)
    {
        ServicePointManager.Expect100Continue = true;
        ServicePointManager.DefaultConnectionLimit = 9999;

        #region helper - old SSL/TLS protocols
        // The legacy protocol set is applied only on Windows with .NET Framework. It reads
        // directives as they are at the moment Init runs.
        if (this.directives.Contains("#OLD_TSL;") && RuntimeInformation.IsOSPlatform(OSPlatform.Windows) && RuntimeInformation.FrameworkDescription.StartsWith(".NET Framework"))
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
        }
        #endregion helper - old SSL/TLS protocols

        this.Url = URL;
        if (!this.Url.Contains("http") || !this.Url.Contains("//") || this.Url.MySplit("/").Length < 3)
            throw new Exception("Wrong Url address!");

        #region helper
        this.webClient = new CertificateWebClient(certificate);
        this.webClient.Timeout = Timeout;
        this.webClient.UseDefaultCredentials = false;
        this.webClient.Credentials = new NetworkCredential(user, password, domain);
        this.UsedUserName = user;
        this.UsedPassword = password;
        this.UsedDomain = domain;
        //procedura pro environment basic
        if (auth.ToLower() == "basic" & (!string.IsNullOrEmpty(user) || !string.IsNullOrEmpty(password)))
        {
            string credentials = Convert.ToBase64String(Encoding.ASCII.GetBytes(user + ":" + password));
            this.webClient.Headers[HttpRequestHeader.Authorization] = string.Format("Basic {0}", credentials);
        }
        // The header is added to the client's persistent header collection, so it travels with
        // every later request.
        if (!string.IsNullOrEmpty(ContentType))
            webClient.Headers.Add(HttpRequestHeader.ContentType, ContentType);
        #endregion


        // Set to true so AddAuthentications keeps the credentials given here rather than those
        // from directives.
        IsAuthenticated = true;
    }

    /// <summary>
    /// prepared body
    /// </summary>
    /// <returns></returns>
    public string Send()
    {
        // Sends with no caller body. The content then comes only from directives, and the call
        // returns empty when there are none.
        string body = string.Empty;
        return this.Send(ref body);
    }

    /// <summary>
    /// sends the body or the items given by directives
    /// </summary>
    public string Send(ref string body)
    {
        // Nothing to send: returns an empty string without touching the network.
        if (string.IsNullOrEmpty(this.directives) && string.IsNullOrEmpty(body))
            return string.Empty;

        string Method = "POST";
        NameValueCollection postItems = new();
        // #BODY_ITEMS takes precedence over #BODY_DATA. Each line "name|value" becomes a form
        // field, and lines without "|" are skipped.
        if (this.directives.Contains("#BODY_ITEMS"))
        {
            foreach (string item in MyStringExtensions.GetDirective(this.directives, "BODY_ITEMS").MySplit(Environment.NewLine))
            {
                if (item.Contains("|"))
                    postItems.Add(item.MySplit("|")[0], item.MySplit("|")[1]);
            }
        }
        else if (this.directives.Contains("#BODY_DATA"))
        {
            // Appends to the caller's body. Because body is passed by ref, the caller sees the
            // combined text.
            body += MyStringExtensions.GetDirective(this.directives, "BODY_DATA");

            // With #BODY_DATA_BEGIN; leading line breaks are stripped, e.g. "\r\n<a/>" becomes
            // "<a/>". The three loops remove NewLine pairs first, then lone "\n", then lone "\r".
            if (this.directives.Contains("#BODY_DATA_BEGIN;"))
            {
                while (body.StartsWith(Environment.NewLine)) { body = body.Substring(Environment.NewLine.Length); }
                while (body.StartsWith("\n")) { body = body.Substring(1); }
                while (body.StartsWith("\r")) { body = body.Substring(1); }
            }
        }

        // Form fields go through UploadValues. On that path the body is neither parsed into
        // XmlBody nor converted.
        if (postItems.Count > 0)
            return this.Send(postItems, Method);

        try
        {
            // XmlBody supplies the values for $in URL expressions in AddAuthentications. A parse
            // failure is swallowed so that non-XML bodies can still be sent.
            this.XmlBody.LoadXml(body);
        }
        catch
        {
            // ignore
        }
        if (this.directives.Contains("#REST_XML_TO_JSON;") && body.IsXml())
        {
            // Runs only when #REST_XML_TO_JSON; is present and the body is XML. #WITHOUT_ROOT; and
            // the full directives are passed to the converter.
            body = MyUtility.XmlToJson(body, false, this.directives.Contains("#WITHOUT_ROOT;"), this.directives);
        }

        // Starts as POST. AddAuthentications may replace it through #METHOD.
        return this.Send(Encoding.UTF8.GetBytes(body), Method);
    }

    /// <summary>
    /// Called before every send. It resolves the method, then the URL, then the certificate. It
    /// applies #AUTH handling only while IsAuthenticated is false. All changes stay on the
    /// instance.
    /// </summary>
    private void AddAuthentications(ref string Method)
    {
        #region helper

        // zmena typu post
        if (this.directives.Contains("#METHOD"))
            Method = MyStringExtensions.GetDirective(this.directives, "METHOD");

        // url
        if (this.Url != this.urlResolved)
            this.urlBase = this.Url;
        if (this.directives.Contains("#URL"))
        {
            this.Url = this.urlBase + MyStringExtensions.GetDirective(this.directives, "URL");
        }

        // #DNES = {DataFormat} url format
        if (this.Url.Contains("#DNES"))
        {
            // Accepts both "#DNES_BEGIN;fmt#DNES_END;" and "#DNES=fmt;". Each is first reduced to
            // the marker "#DNES#", which is then replaced with the current local date. The format
            // defaults to dd.MM.yyyy; an invalid custom format leaves that default in place.
            string inter = MyStringExtensions.GetDirective(this.Url, "DNES");
            this.Url = this.Url.Replace("#DNES_BEGIN;" + inter + "#DNES_END;", "#DNES#");
            this.Url = this.Url.Replace("#DNES=" + inter + ";", "#DNES#");
            string dnes = DateTime.Now.ToString("dd.MM.yyyy");
            try { if (!string.IsNullOrEmpty(inter)) dnes = DateTime.Now.ToString(inter); } catch { }
            this.Url = this.Url.Replace("#DNES#", dnes);
        }

        // #URL=$in/XMLname/text()
        if (this.Url.ToLower().Contains("$in") && this.XmlBody != null)
        {
            if (this.XmlBody?.DocumentElement != null)
            {
                this.Url = MyUtility.EvalXml(this.XmlBody, Url);
            }
        }
        // Recorded so the next call can tell whether Url was replaced from outside.
        this.urlResolved = this.Url;

        // cert from file...
        if (this.webClient.certificate == null && this.directives.Contains("#CERT_FILE"))
        {
            string path = MyStringExtensions.GetDirective(this.directives, "CERT_FILE");
            string pass = MyCryptography.EncodeMeltetixPassword(MyStringExtensions.GetDirective(this.directives, "CERT_PASSWORD"));
            X509Certificate2 cert = new X509Certificate2(File.ReadAllBytes(path), pass, X509KeyStorageFlags.MachineKeySet);
            if (cert != null)
                this.webClient.certificate = cert;
        }


        #endregion helper





        // #AUTH;
        if (!this.IsAuthenticated)
        {
            // Token flows apply when AUTH contains "BearerToken" or "Token". Because "BearerToken"
            // also contains "Token", the exact comparisons below decide which header form is used.
            if (MyStringExtensions.GetDirective(this.directives, "AUTH").ContainsAny(new[] { "BearerToken", "Token" }))
            {
                //AUTH_ACT_TOKEN
                //AUTH_ACT_TYPE
                //AUTH_URL 
                //AUTH_TYPE
                try
                {
                    string authActToken = MyStringExtensions.GetDirective(this.directives, "AUTH_ACT_TOKEN");
                    string authActPTYPE = MyStringExtensions.GetDirective(this.directives, "AUTH_ACT_TYPE");
                    string authUrl = MyStringExtensions.GetDirective(this.directives, "AUTH_URL");
                    string authToken = MyStringExtensions.GetDirective(this.directives, "AUTH_TYPE");
                    string tokenExpiresIn = MyStringExtensions.GetDirective(this.directives, "AUTH_TOKEN_EXPIRES_IN");
                    string tokenValidFrom = MyStringExtensions.GetDirective(this.directives, "AUTH_TOKEN_VALID_FROM");
                    string tokenValidTo = MyStringExtensions.GetDirective(this.directives, "AUTH_TOKEN_VALID_TO");
                    string responseTokenPass = MyStringExtensions.GetDirective(this.directives, "AUTH_TOKEN");

                    // if token is known
                    if (!string.IsNullOrEmpty(authActToken) && !string.IsNullOrEmpty(authActPTYPE) && MyStringExtensions.GetDirective(this.directives, "AUTH") == "BearerToken")
                    {
                        this.webClient.Headers["Authorization"] = $"{authActPTYPE} {authActToken}";
                    }
                    // token act key 
                    else if (!string.IsNullOrEmpty(authActToken) && !string.IsNullOrEmpty(authActPTYPE) && MyStringExtensions.GetDirective(this.directives, "AUTH") == "Token")
                    {
                        this.webClient.Headers[authActPTYPE] = authActToken;
                    }
                    else // get token from URL
                    {
                        // set direct for new rest
                        using (MeltetixRestApi Auth = new MeltetixRestApi(authUrl, null))
                        {
                            Auth.directives = MyStringExtensions.GetDirective(this.directives, "AUTH_DIRS").Replace("#AUTH_", "#");
                            string resAuth = Auth.Send();

                            // The token response is normalised to XML. JSON is converted first;
                            // text that is neither JSON nor XML leaves an empty document, and the
                            // lookups below then fail or return nothing.
                            XmlDocument xmlResponse = new XmlDocument();
                            if (resAuth.IsJson())
                                xmlResponse.LoadXml(MyUtility.JsonToXml(resAuth));
                            else if (resAuth.IsXml())
                                xmlResponse.LoadXml(resAuth);
                            // Token mode header name: the later assignment wins. The priority is
                            // AUTH_ACT_TYPE, then AUTH_TOKEN_NAME, then AUTH_TYPE, then "token".
                            if (MyStringExtensions.GetDirective(this.directives, "AUTH") == "Token")
                            {
                                this.AuthToken = MyUtility.GetStringXmlValue(xmlResponse, responseTokenPass);
                                string tokeName = "token";
                                if (!string.IsNullOrEmpty(authToken)) tokeName = authToken;
                                if (!string.IsNullOrEmpty(MyStringExtensions.GetDirective(this.directives, "AUTH_TOKEN_NAME"))) tokeName = MyStringExtensions.GetDirective(this.directives, "AUTH_TOKEN_NAME");
                                if (!string.IsNullOrEmpty(authActPTYPE)) tokeName = authActPTYPE;
                                this.webClient.Headers[tokeName] = this.AuthToken;
                            }
                            else
                            {
                                // Bearer mode: if the AUTH_TYPE path finds nothing in the
                                // response, the AUTH_TYPE text itself becomes the scheme, e.g.
                                // "Bearer <token>". The token is read via the AUTH_TOKEN path from
                                // the document, falling back to the root element. Otherwise, the
                                // scheme is the value found at that path.
                                if (string.IsNullOrEmpty(MyUtility.GetStringXmlValue(xmlResponse.DocumentElement, authToken)))
                                {
                                    if (!string.IsNullOrEmpty(MyUtility.GetStringXmlValue(xmlResponse, responseTokenPass)))
                                    {
                                        this.AuthToken = MyUtility.GetStringXmlValue(xmlResponse, responseTokenPass);
                                        this.webClient.Headers["Authorization"] = $"{authToken} {this.AuthToken}";
                                    }
                                    else
                                    {
                                        this.AuthToken = MyUtility.GetStringXmlValue(xmlResponse.DocumentElement, responseTokenPass);
                                        this.webClient.Headers["Authorization"] = $"{authToken} {this.AuthToken}";
                                    }
                                }
                                else
                                {
                                    this.AuthToken = MyUtility.GetStringXmlValue(xmlResponse.DocumentElement, responseTokenPass);
                                    this.webClient.Headers["Authorization"] = $"{MyUtility.GetStringXmlValue(xmlResponse.DocumentElement, authToken)} {this.AuthToken}";

                                }
                            }

                            // zjisti platnost tokenu a štítek
                            try
                            {
                                string val = MyUtility.GetStringXmlValue(xmlResponse.DocumentElement, tokenValidFrom);
                                string import = MyUtility.GetStringXmlValue(xmlResponse.DocumentElement, tokenValidTo);
                                string expiry = MyUtility.GetStringXmlValue(xmlResponse.DocumentElement, tokenExpiresIn);
                                if (!string.IsNullOrEmpty(expiry) && expiry.IsNumeric())
                                {
                                    this.AuthTokenValidFrom = DateTime.Now;
                                    this.AuthTokenValidTo = DateTime.Now.AddSeconds(MyUtility.StringToInt(expiry));
                                }
                                else if (!string.IsNullOrEmpty(val) && !string.IsNullOrEmpty(import))
                                {
                                    this.AuthTokenValidFrom = MyUtility.StringToDateTime(val);
                                    this.AuthTokenValidTo = MyUtility.StringToDateTime(import);
                                }
                            }
                            catch { }
                        }
                    }
                }
                catch
                {
                    // ignore
                }
            }
            else if (MyStringExtensions.GetDirective(this.directives, "AUTH").ToUpper() != "NONE")
            {
                this.webClient.UseDefaultCredentials = MyStringExtensions.GetDirective(this.directives, "USE_DEFAULT_CREDENTIALS") == "true";
                this.UsedUserName = MyStringExtensions.GetDirective(this.directives, "USER");
                this.UsedPassword = MyCryptography.EncodeMeltetixPassword(MyStringExtensions.GetDirective(this.directives, "PASSWORD"));
                this.UsedDomain = MyStringExtensions.GetDirective(this.directives, "DOMAIN");
                if (MyStringExtensions.GetDirective(this.directives, "NETWORK_CREDENTIALS").ToLower() != "false" && !string.IsNullOrEmpty(this.UsedUserName) && !string.IsNullOrEmpty(this.UsedPassword))
                    this.webClient.Credentials = new NetworkCredential(this.UsedUserName, this.UsedPassword, this.UsedDomain);

                // procedura pro environment basic (+ je i závaznej pro kerberos)
                if (MyStringExtensions.GetDirective(this.directives, "AUTH").ToLower() == "basic")
                {
                    string credentials = Convert.ToBase64String(Encoding.ASCII.GetBytes(this.UsedUserName + ":" + this.UsedPassword));
                    this.webClient.Headers[HttpRequestHeader.Authorization] = string.Format("Basic {0}", credentials);
                }
            }
        }
    }

    /// <summary>
    /// Returns false with the resolver's error when a header expression cannot be resolved, and the
    /// caller then aborts the send. body is the request text that expressions may draw from; it is
    /// null on the form path.
    /// </summary>
    private bool AddHeaders(string defaContentType, string body, out string error)
    {
        error = null;

        #region helper
        // #HEADERS
        if (this.directives.Contains("#HEADERS"))
        {
            NameValueCollection header = new();
            string combine = MyStringExtensions.GetDirective(this.directives, "HEADERS");
            if (!string.IsNullOrEmpty(combine))
            {
                // Splits on any line-break style. Lines that SplitHeader rejects are skipped
                // silently.
                foreach (string item in combine.Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.None))
                {
                    if (HeaderBodyValues.SplitHeader(item, out string headerName, out string headerExpression))
                    {
                        if (!HeaderBodyValues.TryResolve(headerExpression, body, HeaderValueEvaluator, out string headerValue, out error))
                            return false;
                        header.Add(headerName, headerValue);
                    }
                }
            }
            // Headers are added to the client's persistent collection. The Content-Type fallback
            // applies only when #HEADERS is present but yields no header.
            if (header.Count > 0)
                this.webClient.Headers.Add(header);
            else if (!string.IsNullOrEmpty(defaContentType))
                this.webClient.Headers.Add("Content-Type", defaContentType);
            else
                this.webClient.Headers.Add("Content-Type", "application/x-www-urlencoded");
        }
        // #TIMEOUT (WRITE)
        webClient.Timeout = Timeout;
        // #TIMEOUT is given in minutes and stored as seconds, e.g. 2 becomes 120. It is also
        // written back to Timeout, so it carries over to later sends. Non-numeric values are
        // ignored.
        try
        {
            if (this.directives.Contains("#TIMEOUT") && MyUtility.StringToInt(MyStringExtensions.GetDirective(this.directives, "TIMEOUT")) > 0)
            {
                Timeout = MyUtility.StringToInt(MyStringExtensions.GetDirective(this.directives, "TIMEOUT")) * 60;
                this.webClient.Timeout = Timeout;
            }
        }
        catch { }
        // fallback timeout
        if (webClient.Timeout <= 0)
        {
            this.webClient.Timeout = 60;
        }
        #endregion helper
        return true;
    }


    public string Send(byte[] byteData)
    {
        // Defaults to POST. AddAuthentications can still change it through #METHOD.
        return Send(byteData, "POST");
    }

    /// <summary>
    /// Exact call
    /// </summary>
    public string Send(byte[] byteData, string Method)
    {
        if (this.TestActionOnly)
            return "Test is completed!";

        this.AddAuthentications(ref Method);

        // multipart/form-data serves only as the #HEADERS Content-Type fallback. The bytes are
        // decoded to text so header expressions can refer to the body.
        if (!this.AddHeaders("multipart/form-data", byteData == null ? null : Encoding.UTF8.GetString(byteData), out string resultError))
            return resultError + " Požadavek nebyl odeslán.";

        #region helper
        if (!string.IsNullOrEmpty(this.Url))
        {
            // GET ignores byteData and reads the response from OpenRead.
            if (Method == "GET")
            {
                byte[] data = null;
                try
                {
                    // read response
                    Stream stream = this.webClient.OpenRead(this.Url);
                    StreamReader reader = new StreamReader(stream);
                    string responseFromServer = string.Empty;
                    // #RESPONSE_BODY_IS_FILE; returns the raw bytes as hex, as Base64 or as UTF-8
                    // text. A conversion error leaves an empty string.
                    if (this.directives.Contains("#RESPONSE_BODY_IS_FILE;"))
                    {
                        try
                        {
                            data = MyUtility.StreamToByte(stream);

                            if (this.directives.Contains("#RESPONSE_FILE_TO_HEX;"))
                                responseFromServer = MyUtility.ByteToHex(data);
                            else if (this.directives.Contains("#RESPONSE_FILE_TO_BASE64;"))
                                responseFromServer = Convert.ToBase64String(data);
                            else
                                responseFromServer = System.Text.Encoding.UTF8.GetString(data);
                        }
                        catch (Exception ex)
                        {
                            // ignore
                        }
                    }
                    else
                        responseFromServer = reader.ReadToEnd();
                    stream.Close();
                    return responseFromServer;
                }
                catch (WebException ex)
                {
                    // An error response with a body returns that body as text. Its status code and
                    // description are stored so StatusCode reports them.
                    if (ex.Response != null)
                    {
                        data = MyUtility.StreamToByte(ex.Response.GetResponseStream());
                        this.webClient._statusCode = (int)((HttpWebResponse)ex.Response).StatusCode;
                        this.webClient.StatusCodeDescription = ((HttpWebResponse)ex.Response).StatusDescription;
                        // An empty description becomes "OK" only for code 200; otherwise it stays
                        // empty.
                        if (string.IsNullOrEmpty(this.webClient.StatusCodeDescription))
                            this.webClient.StatusCodeDescription = this.webClient._statusCode == 200 ? "OK" : this.webClient.StatusCodeDescription;
                        return Encoding.UTF8.GetString(data);
                    }
                    // No response at all, e.g. a timeout or a name resolution failure: only the
                    // exception message is returned.
                    return ex.Message;
                }
                catch (Exception ex)
                {
                    return ex.Message;
                }
            }

            byte[] responseArray = null;
            try
            {
                // #FILE_UPLOADS; writes the payload to a temp file, uploads that file, then
                // deletes it. If the upload throws, the delete is not reached.
                if (this.directives.Contains("#FILE_UPLOADS;"))
                {
                    string file = Path.GetTempFileName();
                    File.WriteAllBytes(file, byteData);
                    responseArray = this.webClient.UploadFile(this.Url, Method, file);
                    File.Delete(file);
                }
                else if (this.directives.Contains("#UPLOAD_STRING;"))
                {
                    string xmlBody = Encoding.UTF8.GetString(byteData);
                    string response = this.webClient.UploadString(this.Url, Method, xmlBody);
                    responseArray = Encoding.UTF8.GetBytes(response);
                }
                else
                    responseArray = this.webClient.UploadData(this.Url, Method, byteData);

            }
            catch (WebException ex)
            {
                // The error response body falls through to the same conversion as a success. Error
                // strings are tagged 1 for no response, 2 for other exceptions and 3 for
                // conversion failures.
                if (ex.Response != null)
                {
                    responseArray = MyUtility.StreamToByte(ex.Response.GetResponseStream());
                    this.webClient._statusCode = (int)((HttpWebResponse)ex.Response).StatusCode;
                    this.webClient.StatusCodeDescription = ((HttpWebResponse)ex.Response).StatusDescription;
                    if (string.IsNullOrEmpty(this.webClient.StatusCodeDescription))
                        this.webClient.StatusCodeDescription = this.webClient._statusCode == 200 ? "OK" : this.webClient.StatusCodeDescription;
                }
                else
                    return $"Url={this.Url}, Method={Method}, error=1:{ex.ToString()}:";
            }
            catch (Exception exx)
            {
                return $"Url={this.Url}, Method={Method}, error=2:{exx.ToString()}:";
            }

            try
            {
                #region helper - hex hex hex hex hex hex
                string response = string.Empty;
                // Binary conversion runs only with the directive set and a non-empty response.
                if (this.directives.Contains("#RESPONSE_BODY_IS_FILE;") && responseArray.Length > 0)
                {
                    try
                    {
                        if (this.directives.Contains("#RESPONSE_FILE_TO_HEX;"))
                            response = MyUtility.ByteToHex(responseArray);
                        else if (this.directives.Contains("#RESPONSE_FILE_TO_BASE64;"))
                            response = Convert.ToBase64String(responseArray);
                        else
                            response = System.Text.Encoding.UTF8.GetString(responseArray);
                    }
                    catch (Exception ex)
                    {
                        // ignore
                    }
                }
                else
                    response = Encoding.UTF8.GetString(responseArray);
                #endregion helper

                return response;
            }
            catch (Exception ex)
            {
                return $"Url={this.Url}, Method={Method}, error=3:{ex.ToString()}:";
            }
        }
        else
            return "Url is empty!";
        #endregion helper
    }

    public string Send(NameValueCollection data) => Send(data, "POST");

    /// <summary>
    /// posts form values
    /// </summary>
    public string Send(NameValueCollection data, string Method)
    {
        this.AddAuthentications(ref Method);

        if (!this.AddHeaders(string.Empty, null, out string errorHeader))
            return errorHeader + " Požadavek nebyl odeslán.";

        #region helper

        Byte[] responseArray;
        string response;
        if (!string.IsNullOrEmpty(this.Url))
        {
            //provide it respects post needs
            responseArray = null;
            try
            {
                // UploadValues form-encodes the collection into the request body.
                responseArray = this.webClient.UploadValues(this.Url, Method, data);
            }
            catch (WebException ex)
            {
                // Without a response only the message is returned. Otherwise the error body is
                // decoded and the status is recorded.
                if (ex.Response == null)
                    return ex.Message;
                responseArray = MyUtility.StreamToByte(ex.Response.GetResponseStream());
                this.webClient._statusCode = (int)((HttpWebResponse)ex.Response).StatusCode;
                this.webClient.StatusCodeDescription = ((HttpWebResponse)ex.Response).StatusDescription;
            }

            try
            {
                response = Encoding.UTF8.GetString(responseArray);
            }
            catch (Exception ex)
            {
                response = ex.Message;
            }
        }
        else
            return "Url is empty!";
        #endregion helper
        return response;
    }
    /// <summary>
    /// Releases the evaluator and the client. The nested token instance in AddAuthentications is
    /// disposed by its using block.
    /// </summary>
    public void Dispose()
    {
        HeaderValueEvaluator = null;
        this.webClient.Dispose();
    }
}

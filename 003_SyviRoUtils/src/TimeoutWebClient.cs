/*
 * Offers a blocking, WebClient-style API on HttpClient with a configurable timeout. Each request
 * method builds an HttpRequestMessage and copies the Headers collection onto it via applyHeaders.
 * It routes any Content-Type entry to the body through getContentType and setRequestContentType,
 * then sends through trySend, which waits for the send task. The response is kept in lastResponse,
 * which ResponseHeaders reads and which CreateWebException uses to turn HttpRequestException
 * failures into WebException. Request methods throw ObjectDisposedException after Dispose, and
 * concurrent requests on one instance overwrite the same lastResponse.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

#nullable disable

namespace SyviRo.Utils {
    public class TimeoutWebClient : IDisposable {
        private HttpClient httpClient;
        private bool disposed;
        private HttpClientHandler handler;
        private NameValueCollection headers;
        private Encoding encoding;
        private HttpResponseMessage lastResponse;
        public TimeoutWebClient(TimeSpan timeout = default(TimeSpan)) {
            // A default or zero timeout becomes 60 seconds; any other value goes to
            // HttpClient.Timeout as given.
            if (timeout == TimeSpan.Zero)
                timeout = TimeSpan.FromSeconds(60);
            handler = new HttpClientHandler();
            httpClient = new HttpClient(handler) {
                Timeout = timeout,
            };
            headers = new NameValueCollection();
            encoding = Encoding.UTF8;
        }
        /// <summary>
        /// Sets the flag the request methods check, then disposes the client before the handler it
        /// uses.
        /// </summary>
        public void Dispose() {
            disposed = true;
            httpClient?.Dispose();
            handler?.Dispose();
        }
        public bool UseDefaultCredentials {
            get => handler.UseDefaultCredentials;
            set => handler.UseDefaultCredentials = value;
        }
        public NetworkCredential Credentials {
            get => handler.Credentials as NetworkCredential;
            set => handler.Credentials = value;
        }
        public System.Security.Cryptography.X509Certificates.X509CertificateCollection ClientCertificates {
            get {
                // Reading this property switches the handler to manual certificate selection, so
                // certificates added to the returned collection are offered.
                handler.ClientCertificateOptions = ClientCertificateOption.Manual;
                return handler.ClientCertificates;
            }
        }
        public Encoding Encoding {
            get => encoding;
            set => encoding = value;
        }
        public IWebProxy Proxy {
            get => handler.Proxy;
            set {
                // Assigning null turns proxying off rather than storing null, so the previous
                // proxy object stays on the handler.
                if (value != null) {
                    handler.Proxy = value;
                    handler.UseProxy = true;
                }
                else {
                    handler.UseProxy = false;
                }
            }
        }
        public NameValueCollection Headers => headers;
        public NameValueCollection ResponseHeaders {
            get {
                // Built fresh on every read from lastResponse, merging message and content headers
                // with one entry per value. It is empty before any request and after a transport
                // failure, which clears lastResponse.
                var nameValueCollection = new NameValueCollection();
                if (lastResponse != null) {
                    foreach (var header in lastResponse.Headers) {
                        foreach (var value in header.Value) {
                            nameValueCollection.Add(header.Key, value);
                        }
                    }
                    foreach (var header in lastResponse.Content.Headers) {
                        foreach (var value in header.Value) {
                            nameValueCollection.Add(header.Key, value);
                        }
                    }
                }
                return nameValueCollection;
            }
        }
        /// <summary>
        /// Fetches a URL as text using a temporary instance. An empty user name selects the default
        /// credentials, and a domain is passed only when given.
        /// </summary>
        public static string GetUrlText(
            string strUrl,
            string strUserName = "",
            string strUserPwd = "",
            string strUserDomain = "",
            string strCodePage = "",
            TimeSpan timeout = default(TimeSpan)) {
            TimeoutWebClient objStreamTarget = null;
            Stream urlStream = null;
            StreamReader freader = null;
            string text = "";
            try {
                objStreamTarget = new TimeoutWebClient(timeout);
                if (!string.IsNullOrEmpty(strUserName)) {
                    objStreamTarget.UseDefaultCredentials = false;
                    NetworkCredential credentials = null;
                    if (!string.IsNullOrEmpty(strUserDomain)) {
                        credentials = new NetworkCredential(strUserName, strUserPwd, strUserDomain);
                    }
                    else {
                        credentials = new NetworkCredential(strUserName, strUserPwd);
                    }
                    objStreamTarget.Credentials = credentials;
                }
                else {
                    objStreamTarget.UseDefaultCredentials = true;
                }

                urlStream = objStreamTarget.OpenRead(strUrl);
                if (urlStream == null)
                    throw new ApplicationException("urlStream is null");

                if (strCodePage.IsNotEmpty()) {
                    // "utf8" is rewritten to "utf-8" before lookup. Other names go to
                    // EncodingExtensions.GetEncoding as given, and an empty code page leaves
                    // decoding to StreamReader's default.
                    if (strCodePage.EqualsIgnoreCase("utf8"))
                        strCodePage = "utf-8";

                    freader = new StreamReader(urlStream, EncodingExtensions.GetEncoding(strCodePage));
                }
                else {
                    freader = new StreamReader(urlStream);
                }
                text = freader.ReadToEnd();
            }
            finally {
                // Closes reader, stream and client in that order even when a step throws. The
                // exception still propagates after cleanup.
                freader?.Close();
                urlStream?.Close();
                objStreamTarget?.Dispose();
            }
            return text;
        }
        public static void AddToNameValueCollection(
            NameValueCollection nameValueCollection,
            string rawHeaders) {
            var headers = ParseHeaders(rawHeaders);
            AddToNameValueCollection(nameValueCollection, headers);
        }
        public static void AddToNameValueCollection(
            NameValueCollection nameValueCollection,
            Dictionary<string, List<string>> headers) {
            foreach (var header in headers) {
                foreach (var value in header.Value) {
                    nameValueCollection.Add(header.Key, value);
                }
            }
        }
        /// <summary>
        /// Keys compare case-insensitively, and each line splits at its first colon. For example,
        /// "Accept: a\nACCEPT: b\nX: 1:2" gives Accept → [a, b] and X → ["1:2"]. Lines with no
        /// colon, or starting with one, are dropped, and null input throws.
        /// </summary>
        public static Dictionary<string, List<string>> ParseHeaders(string rawHeaders) {
            var dictionary = new Dictionary<string, List<string>>(
                StringComparer.OrdinalIgnoreCase);
            var lines = rawHeaders.Split(
                new string[] { "\r\n", "\n", "\r" },
                StringSplitOptions.RemoveEmptyEntries);

            foreach (var line in lines) {
                int separatorIndex = line.IndexOf(':');
                if (separatorIndex > 0) {
                    string key = line.Substring(0, separatorIndex).Trim();
                    string value = line.Substring(separatorIndex + 1).Trim();
                    List<string> values;
                    if (!dictionary.TryGetValue(key, out values)) {
                        values = new List<string>();
                        dictionary.Add(key, values);
                    }
                    values.Add(value);
                }
            }
            return dictionary;
        }
        private void applyHeaders(HttpRequestMessage request) {
            // Content-Type is skipped here because it belongs on the request content, where
            // setRequestContentType applies it. User-Agent goes through the typed header and
            // others are added without validation. A key added several times yields its values
            // joined by commas.
            foreach (string key in headers.AllKeys) {
                if (string.Equals(key, "Content-Type", StringComparison.OrdinalIgnoreCase))
                    continue;
                if (string.Equals(key, "User-Agent", StringComparison.OrdinalIgnoreCase))
                    request.Headers.UserAgent.ParseAdd(headers[key]);
                else
                    request.Headers.TryAddWithoutValidation(key, headers[key]);
            }
        }
        private string getContentType() {
            // Looks the key up case-insensitively, so "content-type" in Headers is found too; null
            // means the content keeps its own type.
            foreach (string key in headers.AllKeys) {
                if (string.Equals(key, "Content-Type", StringComparison.OrdinalIgnoreCase))
                    return headers[key];
            }
            return null;
        }
        private static WebExceptionStatus MapToWebExceptionStatus(HttpRequestException ex) {
            // Only the direct inner exception is examined. Anything other than a timeout or socket
            // error maps to UnknownError.
            if (ex.InnerException is TimeoutException)
                return WebExceptionStatus.Timeout;
            if (ex.InnerException is System.Net.Sockets.SocketException)
                return WebExceptionStatus.ConnectFailure;
            return WebExceptionStatus.UnknownError;
        }
        private static WebException CreateWebException(HttpRequestException ex, HttpResponseMessage response = null) {
            var status = MapToWebExceptionStatus(ex);
            // A non-success response replaces the mapped status with ProtocolError and prefixes
            // the message with code and reason, e.g. "404 Not Found: ...". The result never
            // carries a WebResponse.
            if (response != null && !response.IsSuccessStatusCode)
                status = WebExceptionStatus.ProtocolError;
            WebResponse webResponse = null;
            string message = ex.Message;
            if (response != null)
                message = $"{(int)response.StatusCode} {response.ReasonPhrase}: {ex.Message}";
            return new WebException(message, ex, status, webResponse);
        }
        private HttpResponseMessage trySend(HttpRequestMessage request, out WebException error) {
            var task = httpClient.SendAsync(request);
            // Waiting on an empty continuation blocks until the send ends without rethrowing, so
            // the canceled or faulted state can be checked first.
            task.ContinueWith(t => { }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default).Wait();
            // HttpClient reports its own timeout as a canceled task, so cancellation becomes
            // WebExceptionStatus.Timeout.
            if (task.IsCanceled) {
                lastResponse = null;
                error = new WebException("The request timed out.", null, WebExceptionStatus.Timeout, null);
                return null;
            }
            // Only a fault made of a single HttpRequestException is converted. Any other fault is
            // rethrown by GetResult below, and lastResponse keeps its earlier value.
            if (task.IsFaulted && task.Exception.InnerExceptions.Count == 1) {
                var ex = task.Exception.InnerException as HttpRequestException;
                if (ex != null) {
                    lastResponse = null;
                    error = CreateWebException(ex, null);
                    return null;
                }
            }
            error = null;
            // A completed send returns its response whatever the status code; each caller decides
            // how to treat non-success codes.
            var result = task.GetAwaiter().GetResult();
            lastResponse = result;
            return result;
        }
        /// <summary>
        /// Throwing form of trySend, used by the request methods that report failure by exception.
        /// </summary>
        private HttpResponseMessage send(HttpRequestMessage request) {
            WebException error;
            var result = trySend(request, out error);
            if (error != null)
                throw error;
            return result;
        }
        /// <summary>
        /// Null or empty names return null so callers fall back to their own default verb with ??.
        /// Other names are used verbatim, e.g. "PUT".
        /// </summary>
        private static HttpMethod GetHttpMethod(string httpMethodName) {
            if (string.IsNullOrEmpty(httpMethodName))
                return null;
            return new HttpMethod(httpMethodName);
        }
        public string DownloadString(string address, string httpMethodName = null) {
            if (disposed)
                throw new ObjectDisposedException(nameof(TimeoutWebClient));
            try {
                var method = GetHttpMethod(httpMethodName) ?? HttpMethod.Get;
                using (var request = new HttpRequestMessage(method, address)) {
                    applyHeaders(request);
                    var response = send(request);
                    // A non-success status throws HttpRequestException here. The catch turns it
                    // into a ProtocolError WebException using the response just stored in
                    // lastResponse.
                    response.EnsureSuccessStatusCode();
                    var bytes = response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
                    // The body is decoded with the Encoding property, not with a charset from the
                    // response.
                    return encoding.GetString(bytes);
                }
            }
            catch (HttpRequestException ex) {
                throw CreateWebException(ex, lastResponse);
            }
        }
        public string UploadString(string address, string data, string httpMethodName = null) {
            if (disposed)
                throw new ObjectDisposedException(nameof(TimeoutWebClient));
            try {
                var method = GetHttpMethod(httpMethodName) ?? HttpMethod.Post;
                using (var request = new HttpRequestMessage(method, address)) {
                    applyHeaders(request);
                    // The default type is form-urlencoded with the Encoding property's charset; a
                    // Content-Type entry in Headers replaces it next.
                    request.Content = new StringContent(data, Encoding, "application/x-www-form-urlencoded");
                    string contentType = getContentType();
                    setRequestContentType(request, contentType);
                    var response = send(request);
                    response.EnsureSuccessStatusCode();
                    var bytes = response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
                    return encoding.GetString(bytes);
                }
            }
            catch (HttpRequestException ex) {
                throw CreateWebException(ex, lastResponse);
            }
        }
        private static void setRequestContentType(HttpRequestMessage request, string contentType) {
            if (contentType != null) {
                // Splits on ';', so "text/plain; charset=utf-8" becomes media type text/plain with
                // parameter charset=utf-8. Segments without '=' are ignored, and request.Content
                // must already be set.
                var parts = contentType.Split(';');
                var mediaType = new MediaTypeHeaderValue(parts[0].PBTrim());
                for (int i = 1; i < parts.Length; i++) {
                    string parameter = parts[i];
                    int eqIndex = parameter.IndexOf('=');
                    if (eqIndex > -1) {
                        string name = parameter.Substring(0, eqIndex).Trim();
                        string value = parameter.Substring(eqIndex + 1).Trim();
                        mediaType.Parameters.Add(new NameValueHeaderValue(name, value));
                    }
                }

                request.Content.Headers.ContentType = mediaType;
            }
        }
        public Stream OpenRead(string address, string httpMethodName = null) {
            if (disposed)
                throw new ObjectDisposedException(nameof(TimeoutWebClient));
            try {
                var method = GetHttpMethod(httpMethodName) ?? HttpMethod.Get;
                // Disposing the request leaves the response body readable, so the returned stream
                // stays open. The caller owns it and closes it, as GetUrlText does.
                using (var request = new HttpRequestMessage(method, address)) {
                    applyHeaders(request);
                    var response = send(request);
                    response.EnsureSuccessStatusCode();
                    return response.Content.ReadAsStreamAsync().GetAwaiter().GetResult();
                }
            }
            catch (HttpRequestException ex) {
                throw CreateWebException(ex, lastResponse);
            }
        }
        public byte[] DownloadData(Uri address) {
            return DownloadData(address.ToString());
        }
        public byte[] DownloadData(string address, string httpMethodName = null) {
            if (disposed)
                throw new ObjectDisposedException(nameof(TimeoutWebClient));
            try {
                var method = GetHttpMethod(httpMethodName) ?? HttpMethod.Get;
                using (var request = new HttpRequestMessage(method, address)) {
                    applyHeaders(request);
                    var response = send(request);
                    response.EnsureSuccessStatusCode();
                    return response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
                }
            }
            catch (HttpRequestException ex) {
                throw CreateWebException(ex, lastResponse);
            }
        }
        public byte[] DownloadData(string address, out bool notModified, string httpMethodName = null) {
            if (disposed)
                throw new ObjectDisposedException(nameof(TimeoutWebClient));
            notModified = false;
            try {
                var method = GetHttpMethod(httpMethodName) ?? HttpMethod.Get;
                using (var request = new HttpRequestMessage(method, address)) {
                    applyHeaders(request);
                    var response = send(request);
                    // 304 is checked before EnsureSuccessStatusCode because it lies outside the
                    // 2xx range and would otherwise throw. notModified set to true comes with a
                    // null result.
                    if (response.StatusCode == System.Net.HttpStatusCode.NotModified) {
                        notModified = true;
                        return null;
                    }
                    response.EnsureSuccessStatusCode();
                    return response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
                }
            }
            catch (HttpRequestException ex) {
                throw CreateWebException(ex, lastResponse);
            }
        }
        /// <summary>
        /// Reports failure through the return value and error instead of throwing. Mapped transport
        /// failures and non-success statuses return false, while 304 returns true with data null.
        /// Exceptions trySend does not map, or from reading the body, still propagate.
        /// </summary>
        public bool TryDownloadData(string address, out byte[] data, out bool notModified, out WebException error, string httpMethodName = null) {
            if (disposed)
                throw new ObjectDisposedException(nameof(TimeoutWebClient));
            data = null;
            notModified = false;
            var method = GetHttpMethod(httpMethodName) ?? HttpMethod.Get;
            using (var request = new HttpRequestMessage(method, address)) {
                applyHeaders(request);
                var response = trySend(request, out error);
                if (response == null)
                    return false;
                if (response.StatusCode == System.Net.HttpStatusCode.NotModified) {
                    notModified = true;
                    return true;
                }
                if (!response.IsSuccessStatusCode) {
                    error = new WebException($"{(int)response.StatusCode} {response.ReasonPhrase}", null, WebExceptionStatus.ProtocolError, null);
                    return false;
                }
                data = response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
                return true;
            }
        }
        public void DownloadFile(string address, string fileName) {
            var data = DownloadData(address);
            // The disposed check happens inside DownloadData, and the file is written only after
            // the whole body is in memory.
            File.WriteAllBytes(fileName, data);
        }
        public byte[] UploadData(string address, byte[] data, string httpMethodName = null) {
            if (disposed)
                throw new ObjectDisposedException(nameof(TimeoutWebClient));
            try {
                var method = GetHttpMethod(httpMethodName) ?? HttpMethod.Post;
                using (var request = new HttpRequestMessage(method, address)) {
                    applyHeaders(request);
                    request.Content = new ByteArrayContent(data);
                    string contentType = getContentType();
                    setRequestContentType(request, contentType);
                    var response = send(request);
                    response.EnsureSuccessStatusCode();
                    return response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
                }
            }
            catch (HttpRequestException ex) {
                throw CreateWebException(ex, lastResponse);
            }
        }
        public byte[] UploadValues(string address, string method, NameValueCollection data, string httpMethodName = null) {
            if (disposed)
                throw new ObjectDisposedException(nameof(TimeoutWebClient));
            try {
                var httpMethod = GetHttpMethod(httpMethodName) ?? HttpMethod.Post;
                using (var request = new HttpRequestMessage(httpMethod, address)) {
                    applyHeaders(request);
                    // Each key is paired with its indexer value, so a key with several values is
                    // sent once with them comma-joined.
                    request.Content = new FormUrlEncodedContent(
                        Enumerable.Range(0, data.Count)
                        .Select(i => new System.Collections.Generic.KeyValuePair<string, string>(
                            data.Keys[i], data[i])));
                    string contentType = getContentType();
                    setRequestContentType(request, contentType);
                    var response = send(request);
                    response.EnsureSuccessStatusCode();
                    return response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
                }
            }
            catch (HttpRequestException ex) {
                throw CreateWebException(ex, lastResponse);
            }
        }
    }
}

/*
 * Rebuilds a WebRequest-style API on top of HttpClient. Create puts together a handler, a request
 * message that defaults to GET and a lazily built HttpClient; property setters write into the
 * handler or the message, and GetResponse sends the message, wrapping the reply in HttpWebResponse
 * and failures in WebException. The first use of Client builds the client and reads KeepAlive and
 * Expect100Continue once, so set those, and the client certificates, before touching Timeout or
 * sending. Request and response share one CancellationTokenSource. Inside this namespace,
 * WebRequest, WebResponse and WebException name these classes, not System.Net's.
 */
using System.Linq;
using System.Net;

namespace SyviRo.Utils.Web
{
    public class HttpWebRequest : WebRequest 
    {
        internal HttpWebRequest(System.Net.Http.HttpClientHandler handler, TaltatiaLazyWithArg<System.Net.Http.HttpClient, WebRequest> client, System.Net.Http.HttpRequestMessage requestMessage) : base(handler, client, requestMessage)
        {
        }

        /// <summary>
        /// HttpClientHandler only sends certificates from this collection in Manual mode; once the
        /// client exists it may already have sent a request and will refuse changes, hence the
        /// throw.
        /// </summary>
        public System.Security.Cryptography.X509Certificates.X509CertificateCollection ClientCertificates
        {
            get
            {
                if (this.IsClientCreated) throw new System.InvalidOperationException("ClientCertificates must be set before the first request.");
                this.Handler.ClientCertificateOptions = System.Net.Http.ClientCertificateOption.Manual;
                return this.Handler.ClientCertificates;
            }
        }
    }

    public class HttpWebResponse : WebResponse 
    {
        public HttpStatusCode StatusCode
        {
            get => (HttpStatusCode)this.Response.StatusCode;
        }

        public string StatusDescription
        {
            get => this.Response?.ReasonPhrase; 
        }

        internal HttpWebResponse(System.Net.Http.HttpResponseMessage response, System.Threading.CancellationTokenSource cts) : base(response, cts)
        {
        }
    }

    /// <summary>
    /// Status defaults to WebExceptionStatus.Success (0) and Response to null unless a constructor
    /// that takes them is used; GetResponse passes null as the response, because no reply exists
    /// when sending fails.
    /// </summary>
    public class WebException : System.Exception 
    {
        public WebResponse Response { get; }
        public WebExceptionStatus Status { get; }    
        
        public WebException() 
            : base("An error occurred while processing the web request.")
        { }
        
        public WebException(string message) 
            : base(message)
        { }

        public WebException(string message, System.Exception innerException) 
            : base(message, innerException)
        { }

        public WebException(string message, WebExceptionStatus status) 
            : base(message)
        {
            this.Status = status;
        }

        public WebException(string message, System.Exception innerException, WebExceptionStatus status, WebResponse response) 
            : base(message, innerException)
        {
            this.Response = response;
            this.Status = status;
        }
    }

    public class WebRequest : System.IDisposable 
    {
        private readonly System.Net.Http.HttpClientHandler handler;
        private readonly TaltatiaLazyWithArg<System.Net.Http.HttpClient, WebRequest> client;
        /// <summary>
        /// Created once per request and handed to each HttpWebResponse, so Abort or Dispose on the
        /// request also cancels the token used by GetResponseStream.
        /// </summary>
        private readonly System.Threading.CancellationTokenSource cts = new System.Threading.CancellationTokenSource();
        /// <summary>
        /// The client factory in Create reads this flag and keepAlive only while building the
        /// client; changes made after that have no effect.
        /// </summary>
        private bool expect100Continue = true;
        private bool keepAlive = true;

        private System.Net.Http.HttpRequestMessage requestMessage;
        
        private bool disposed;
        /// <summary>
        /// Stays null until GetRequestStream; ApplyRequestStreamContent turns its bytes into the
        /// body, and ContentLength falls back to its length.
        /// </summary>
        private TaltatiaMemoryStream requestBufferStream;

        protected System.Net.Http.HttpClientHandler Handler 
        {
            get 
            {
                if (this.disposed) throw new System.ObjectDisposedException(nameof(WebRequest));
                return this.handler; 
            } 
        }

        protected System.Net.Http.HttpRequestMessage RequestMessage 
        {
            get 
            {
                if (this.disposed) throw new System.ObjectDisposedException(nameof(WebRequest));
                return this.requestMessage; 
            } 
        }

        /// <summary>
        /// Goes through the lazy wrapper, so the first read, including one made through Timeout,
        /// builds the HttpClient and fixes the settings the factory reads.
        /// </summary>
        protected System.Net.Http.HttpClient Client 
        {
            get 
            {
                if (this.disposed) throw new System.ObjectDisposedException(nameof(WebRequest));
                return this.client.Get(this); 
            } 
        }

        protected bool IsClientCreated 
        {
            get 
            {
                if (this.disposed) throw new System.ObjectDisposedException(nameof(WebRequest));
                return this.client.IsValueCreated; 
            } 
        }

        public System.Collections.Specialized.NameValueCollection Headers 
        {
            get 
            {
                if (this.disposed) throw new System.ObjectDisposedException(nameof(WebRequest));
                // Each call returns a fresh snapshot of the current request and content headers;
                // writes through it reach the message, but an earlier snapshot does not see later
                // changes.
                return new WebRequestNameValueCollection(this); 
            } 
        }

        public string ContentType 
        {
            // Returns only the media type, without charset or any other parameter.
            get => this.RequestMessage.Content?.Headers.ContentType?.MediaType; 
            set
            {
                // Content headers need a content object, so an empty StringContent is created to
                // carry the type when no body exists yet.
                if (this.RequestMessage.Content == null)
                    this.RequestMessage.Content = new System.Net.Http.StringContent(string.Empty);
                
                // value must not be null; for text/xml; charset="utf-8", the first part becomes
                // the media type and the part matched by ContainsIgnoreCase yields utf-8 once the
                // quotes are trimmed. Other parameters are dropped, and an invalid media type
                // makes MediaTypeHeaderValue throw FormatException.
                System.Collections.Generic.IEnumerable<string> parts = value.Split(';').Select(x => x.Trim());
                
                var ct = new System.Net.Http.Headers.MediaTypeHeaderValue(parts.FirstOrDefault());
                ct.CharSet = parts.FirstOrDefault(x => x.ContainsIgnoreCase("charset"))?.Split('=')?.Skip(1).FirstOrDefault()?.Trim(' ', '"', '\'');
                
                this.RequestMessage.Content.Headers.ContentType = ct;
            } 
        }

        public long ContentLength 
        {
            // Falls back from the content header to the buffered request stream and then to 0, so
            // 0 means either no body or an unknown length.
            get => this.RequestMessage.Content?.Headers.ContentLength ?? requestBufferStream?.Length ?? 0;  
            // Does nothing until GetRequestStream has created the buffer; after that it resizes
            // the buffered stream instead of setting a header.
            set => requestBufferStream?.SetLength(value);
        }

        public string Method 
        {
            get => this.RequestMessage.Method.Method; 
            set => this.RequestMessage.Method = new System.Net.Http.HttpMethod(value);
        }

        public int Timeout 
        {
            // Reading or writing touches Client and so builds it; HttpClient also rejects a new
            // Timeout once it has sent a request.
            get => (int)this.Client.Timeout.TotalMilliseconds; 
            set => this.Client.Timeout = System.TimeSpan.FromMilliseconds(value);
        }

        public System.Net.IWebProxy Proxy 
        {
            // HttpClientHandler rejects a proxy change after its first request, so this must be
            // set before sending.
            get => this.Handler.Proxy; 
            set => this.Handler.Proxy = value;
        }

        public static System.Net.IWebProxy DefaultWebProxy 
        {
            get => null;
        }

        public bool KeepAlive 
        {
            get => this.keepAlive; 
            set => this.keepAlive = value;
        }

        public string UserAgent 
        {
            get => this.RequestMessage.Headers.UserAgent.ToString(); 
            set
            {
                // Clearing first makes the setter replace rather than append; a null or empty
                // value leaves no User-Agent, and ParseAdd throws FormatException on a value it
                // cannot parse.
                this.RequestMessage.Headers.UserAgent.Clear();
                if (!string.IsNullOrEmpty(value))
                {
                    this.RequestMessage.Headers.UserAgent.ParseAdd(value);
                }
            }
        }

        public bool Expect100Continue 
        {
            get => this.expect100Continue; 
            set => this.expect100Continue = value;
        }

        public string Accept 
        {
            get => string.Join(",", this.RequestMessage.Headers.Accept.Select(a => a.ToString())); 
            set
            {
                this.RequestMessage.Headers.Accept.Clear();
                // value must not be null; each comma-separated entry, such as text/html;q=0.9, is
                // parsed on its own, and an unparsable entry throws FormatException after the
                // earlier entries were already added.
                foreach (var mediaType in value.Split(','))
                {
                    this.RequestMessage.Headers.Accept.Add(System.Net.Http.Headers.MediaTypeWithQualityHeaderValue.Parse(mediaType.Trim()));
                }
            }
        }

        protected WebRequest(System.Net.Http.HttpClientHandler handler, TaltatiaLazyWithArg<System.Net.Http.HttpClient, WebRequest> client, System.Net.Http.HttpRequestMessage requestMessage)
        {
            this.handler = handler;
            this.client = client;
            this.requestMessage = requestMessage;
            this.disposed = false;
            requestBufferStream = null;
        }

        public static WebRequest Create(string requestUriString)
        {
            var handler = new System.Net.Http.HttpClientHandler();

            // The factory receives the request itself, so it reads the settings at build time; it
            // only touches the default headers when a setting is false and otherwise keeps
            // HttpClient's defaults.
            var client = new TaltatiaLazyWithArg<System.Net.Http.HttpClient, WebRequest>(wr => 
            {
                var cl = new System.Net.Http.HttpClient(wr.handler);
                if (!wr.Expect100Continue) cl.DefaultRequestHeaders.ExpectContinue = wr.Expect100Continue;
                if (!wr.KeepAlive) cl.DefaultRequestHeaders.ConnectionClose = !wr.KeepAlive;
                return cl;
            });
            
            var requestMessage = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get, requestUriString);

            return new HttpWebRequest(handler, client, requestMessage);
        }

        public void Abort()
        {
            // Cancelling the shared source makes a pending send end in TaskCanceledException,
            // which GetResponse reports as Timeout.
            this.cts.Cancel();
        }

        public WebResponse GetResponse()
        {
            // Must come before the send, so that bytes written to GetRequestStream become the
            // body.
            this.ApplyRequestStreamContent();

            try 
            {
                // Blocks until the send completes; SendAsync without a completion option also
                // waits for the whole body to be buffered. A 404 or 500 still comes back as a
                // normal response, and sending the same message twice makes HttpClient throw
                // InvalidOperationException, which is not wrapped.
                var response = this.Client.SendAsync(this.RequestMessage, cts.Token).GetAwaiter().GetResult();
                return new HttpWebResponse(response, this.cts);
            }
            catch (System.Net.Http.HttpRequestException ex)
            {
                // Every HttpRequestException, DNS and TLS errors included, is reported as
                // ConnectFailure, with the original kept as InnerException.
                throw new WebException(ex.Message, ex, WebExceptionStatus.ConnectFailure, null);
            }
            catch (System.Threading.Tasks.TaskCanceledException ex)
            {
                // Both an elapsed Timeout and a call to Abort or Dispose end up here, so Status
                // alone cannot tell them apart.
                throw new WebException(ex.Message, ex, WebExceptionStatus.Timeout, null);
            }
        }

        public async System.Threading.Tasks.Task<WebResponse> GetResponseAsync()
        {
            this.ApplyRequestStreamContent();

            try 
            {
                // Same steps as GetResponse, but awaits the send instead of blocking a thread.
                var response = await this.Client.SendAsync(this.RequestMessage, cts.Token);
                return new HttpWebResponse(response, this.cts);
            }
            catch (System.Net.Http.HttpRequestException ex)
            {
                throw new WebException(ex.Message, ex, WebExceptionStatus.ConnectFailure, null);
            }
            catch (System.Threading.Tasks.TaskCanceledException ex)
            {
                throw new WebException(ex.Message, ex, WebExceptionStatus.Timeout, null);
            }
        }

        public System.IO.Stream GetRequestStream()
        {
            // A second call would replace the buffer the caller has already written to, so it is
            // refused.
            if (this.requestBufferStream != null) throw new System.InvalidOperationException("GetRequestStream can only be called once per request.");
            
            // The flag is set here and cleared only after ApplyRequestStreamContent has copied the
            // bytes with ToArray.
            this.requestBufferStream = new TaltatiaMemoryStream { PreserveBytesAfterDispose = true };
            return this.requestBufferStream;
        }
        
        private void ApplyRequestStreamContent()
        {
            if (this.requestBufferStream != null)
            {
                // Copies the whole buffer; a body written through the stream replaces any content
                // set before, for example by the ContentType setter.
                var byteArrayContent = new System.Net.Http.ByteArrayContent(this.requestBufferStream.ToArray());
                
                var oldContent = this.RequestMessage.Content;
                if (oldContent != null)
                {
                    foreach (var header in oldContent.Headers)
                    {
                        // Content-Length is skipped because ByteArrayContent computes its own from
                        // the new array; copying it would carry over the old value, such as 0 from
                        // the empty StringContent, when 5 bytes were written.
                        if (string.Equals(header.Key, "Content-Length", System.StringComparison.OrdinalIgnoreCase)) continue;
                        byteArrayContent.Headers.TryAddWithoutValidation(header.Key, header.Value);
                    }
                    byteArrayContent.Headers.ContentType = oldContent.Headers.ContentType;
                }
                
                this.RequestMessage.Content = byteArrayContent;
                // Cleared after copying, so the buffer no longer keeps its bytes once it is
                // disposed.
                this.requestBufferStream.PreserveBytesAfterDispose = false;
            }
        }

        public void Dispose()
        {
            if (!this.disposed)
            {
                // Cancelling first stops any send still in flight before its client and handler
                // are disposed.
                this.cts.Cancel();

                var liClient = this.client;
                // Only a client that already exists is disposed, so disposing never builds one.
                if (liClient?.IsValueCreated == true) liClient.Get(this).Dispose();
                this.handler?.Dispose();
                this.requestMessage?.Dispose();
                this.requestBufferStream?.Dispose();
             
                this.disposed = true;
            }
        }

        /// <summary>
        /// Keeps a local copy of the headers and mirrors each Add, Set and Remove into the request
        /// message; the NameValueCollection indexer setter calls Set, so headers[name] = value is
        /// mirrored too.
        /// </summary>
        private class WebRequestNameValueCollection : System.Collections.Specialized.NameValueCollection 
        {
            private readonly WebRequest webRequest;

            public WebRequestNameValueCollection(WebRequest webRequest)
            {
                this.webRequest = webRequest;

                foreach (var header in webRequest.RequestMessage.Headers)
                {
                    foreach (var val in header.Value)
                        base.Add(header.Key, val);
                }
                
                if (webRequest.RequestMessage.Content != null)
                {
                    foreach (var header in webRequest.RequestMessage.Content.Headers)
                    {
                        foreach (var val in header.Value)
                            base.Add(header.Key, val);
                    }
                }
            }

            public override void Add(string name, string value)
            {
                base.Add(name, value);
                // Names starting with Content- go to the content headers, because
                // HttpRequestMessage.Headers refuses content headers; TryAddWithoutValidation
                // skips format checks and returns false instead of throwing.
                if (name.StartsWithOrdinalIgnoreCase("Content-"))
                {
                    if (this.webRequest.RequestMessage.Content == null)
                    {
                        this.webRequest.RequestMessage.Content = new System.Net.Http.StringContent(string.Empty);
                        // StringContent starts with a text/plain type, which is cleared here so
                        // that adding, say, Content-Language does not also send a Content-Type.
                        this.webRequest.RequestMessage.Content.Headers.ContentType = null;
                    }
                    
                    this.webRequest.RequestMessage.Content.Headers.TryAddWithoutValidation(name, value);
                }
                else this.webRequest.RequestMessage.Headers.TryAddWithoutValidation(name, value);
            }

            public override void Set(string name, string value)
            {
                base.Set(name, value);
                if (name.StartsWithOrdinalIgnoreCase("Content-"))
                {
                    if (this.webRequest.RequestMessage.Content == null)
                        this.webRequest.RequestMessage.Content = new System.Net.Http.StringContent(string.Empty);
                    
                    // Removing before adding gives replace semantics, because
                    // TryAddWithoutValidation alone appends to an existing header.
                    this.webRequest.RequestMessage.Content.Headers.Remove(name);
                    this.webRequest.RequestMessage.Content.Headers.TryAddWithoutValidation(name, value);
                }
                else 
                {
                    this.webRequest.RequestMessage.Headers.Remove(name);
                    this.webRequest.RequestMessage.Headers.TryAddWithoutValidation(name, value);
                }
            }

            public override void Remove(string name)
            {
                base.Remove(name);
                if (name.StartsWithOrdinalIgnoreCase("Content-"))
                {
                    if (this.webRequest.RequestMessage.Content == null)
                        this.webRequest.RequestMessage.Content = new System.Net.Http.StringContent(string.Empty);

                    this.webRequest.RequestMessage.Content.Headers.Remove(name);
                }
                else this.webRequest.RequestMessage.Headers.Remove(name);
            }

            public override string ToString()
            {
                // Encodes the pairs like a query string: key a with value x y gives a=x+y, and a
                // key with several values has them comma-joined by the indexer before encoding.
                return string.Join("&", this.AllKeys.Select(key => System.Net.WebUtility.UrlEncode(key) + "=" + System.Net.WebUtility.UrlEncode(this[key])));
            }
        }
    }

    public class WebResponse : System.IDisposable 
    {
        private readonly System.Net.Http.HttpResponseMessage response;
        private readonly System.Threading.CancellationTokenSource cts;
        private bool disposed;

        protected System.Net.Http.HttpResponseMessage Response
        {
            get
            {
                if (this.disposed) throw new System.ObjectDisposedException(nameof(WebResponse));
                return this.response;
            }
        }

        public System.Collections.Specialized.NameValueCollection Headers
        {
            get
            {
                // Builds a new collection on each call, merging message and content headers;
                // repeated values are added separately and read back comma-joined.
                var collection = new System.Collections.Specialized.NameValueCollection();
                if (this.Response != null)
                {
                    foreach (var header in this.Response.Headers)
                    {
                        foreach (var val in header.Value)
                            collection.Add(header.Key, val);
                    }
                    
                    if (this.Response.Content != null)
                    {
                        foreach (var header in this.Response.Content.Headers)
                        {
                            foreach (var val in header.Value)
                                collection.Add(header.Key, val);
                        }
                    }
                }
                return collection;
            }
        }

        public long ContentLength
        {
            // Gives 0 when the length header is missing, so a missing length cannot be told from
            // an empty body.
            get => this.Response?.Content?.Headers?.ContentLength ?? 0;
        }

        public string ContentType
        {
            // Unlike the request's ContentType, returns the full header with parameters, such as
            // text/html; charset=utf-8.
            get => this.Response?.Content?.Headers?.ContentType?.ToString();
        }

        protected WebResponse(System.Net.Http.HttpResponseMessage response, System.Threading.CancellationTokenSource cts)
        {
            this.response = response;
            this.cts = cts;
            this.disposed = false;
        }

        public System.IO.Stream GetResponseStream()
        {
            if (this.Response?.Content == null)
                throw new System.InvalidOperationException("Response content is null. Ensure the response has been received.");
            // Blocks on the read and passes the request's cancellation token to it.
            return this.Response.Content.ReadAsStreamAsync(cts.Token).GetAwaiter().GetResult();
        }

        public void Close()
        {
            this.Dispose();
        }

        public void Dispose()
        {
            if (!this.disposed)
            {
                // Disposes only the message; the shared CancellationTokenSource belongs to the
                // request and is left alone.
                this.response?.Dispose();
                this.disposed = true;
            }
        }
    }
}

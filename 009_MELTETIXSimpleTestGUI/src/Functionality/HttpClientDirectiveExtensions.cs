/*
 * Sends an HTTP call described in directive text through a plain HttpClient and returns the reply
 * body twice: once as it is, and once behind a directive-form block of status and headers. The
 * method falls back to GET, and headers come from "name|value" lines. Content-Type is held back
 * for the body, and a body is attached only to non-GET calls that have one.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace MELTETIX.SimpleTestGUI.Functionality
{
    /// <summary>Reply of a call sent straight through HttpClient.</summary>
    public class HttpWebRequestResult
    {
        public string Body { get; set; }
        /// <summary>Status and response headers in directive form, then the body.</summary>
        public string BodyAndHeaders { get; set; }
    }

    public static class HttpClientDirectiveExtensions
    {
        /// <summary>
        /// Sends the call the directives describe (#URL, #METHOD, #HEADERS_BEGIN; "name|value" lines,
        /// #BODY_DATA_BEGIN;) with the client as it is, without the directive client's extras.
        /// </summary>
        public static async Task<HttpWebRequestResult> DoHttpWebRequestAsync(this HttpClient client, string directives)
        {
            var method = directives.GetDirective("METHOD");
            // An empty METHOD gives GET; any other value is upper-cased, so "post" is sent as
            // POST.
            var request = new HttpRequestMessage(new HttpMethod(string.IsNullOrEmpty(method) ? "GET" : method.ToUpperInvariant()), directives.GetDirective("URL"));
            string contentType = null;
            // Only lines holding a '|' count, split at the first one, so "X-A|b|c" gives name
            // "X-A" and value "b|c".
            foreach (var line in directives.GetDirective("HEADERS").Split('\n').Select(l => l.Trim()).Where(l => l.Contains('|')))
            {
                var name = line.Substring(0, line.IndexOf('|'));
                var value = line.Substring(line.IndexOf('|') + 1);
                // Content-Type belongs to the content headers, not the request headers, so it
                // waits until content exists; with no body sent it is dropped.
                if (name.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
                    contentType = value;
                else
                    request.Headers.TryAddWithoutValidation(name, value);
            }
            var body = directives.GetDirective("BODY_DATA");
            // A body given for a GET call is not sent.
            if (request.Method != HttpMethod.Get && !string.IsNullOrEmpty(body))
            {
                // StringContent brings its own text/plain UTF-8 type, which the Content-Type line
                // replaces when there is one; a malformed value throws FormatException from Parse.
                request.Content = new StringContent(body, Encoding.UTF8);
                if (contentType != null)
                    request.Content.Headers.ContentType = System.Net.Http.Headers.MediaTypeHeaderValue.Parse(contentType);
            }
            using var response = await client.SendAsync(request);
            var result = new HttpWebRequestResult { Body = await response.Content.ReadAsStringAsync() };
            var headers = new StringBuilder();
            // A 200 reply gives "#STATUS=200 - OK;".
            headers.AppendLine($"#STATUS={(int)response.StatusCode} - {response.ReasonPhrase};");
            headers.AppendLine("#HEADERS_BEGIN;");
            // Response and content headers go into one list, and a header with several values
            // joins them with ", ".
            foreach (var header in response.Headers.Concat(response.Content.Headers))
                headers.AppendLine(header.Key + "|" + string.Join(", ", header.Value));
            headers.AppendLine("#HEADERS_END;");
            result.BodyAndHeaders = headers + result.Body;
            return result;
        }
    }
}

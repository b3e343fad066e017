/*
 * Sends HTTP requests through one shared client and turns every outcome into a JObject or null.
 * Each request carries fixed token and project headers, plus an auth-token header when a saved
 * user's login token is still valid. The response body, or an error text built from the status or
 * an exception, is checked for empty-looking values, which give null. Anything else is parsed, and
 * text that cannot be parsed becomes an object with an "error" key.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using SoltaVo.Standard;


namespace MELTETIX.SimpleTestGUI.Utilities
{
    public class HttpApiClientHelper
    {
        /// <summary>
        /// One static client serves every call, so endpoint paths resolve against this base address
        /// and share the 20-second timeout.
        /// </summary>
        private static readonly HttpClient client = new HttpClient()
        {
            BaseAddress = new Uri(HostSettings.Url("https://iserver.example/test-gui-service/")),
            Timeout = TimeSpan.FromSeconds(20)
        };

        private const string Token = "YOUR_API_TOKEN";
        private const string IdProj = "1";

        public static async Task<JObject?> SendRequestAsync(string endpoint, HttpMethod method, string? jsonPayload = null)
        {
            string responseEnd = string.Empty;

            try
            {
                using var request = new HttpRequestMessage(method, endpoint);
                request.Headers.Add("token", Token);
                request.Headers.Add("id_proj", IdProj);

                // ✅ Přidání auth-tokenu, pokud je uživatel přihlášen
                if (SecureStorageHelper.TryLoad("user", out dynamic savedUser))
                {
                    // The auth-token header is added only when the saved expiry converts to a time
                    // later than now.
                    if (MyUtility.StringToDateTime(savedUser?.LoginTokenValid?.ToString()) > DateTime.Now)
                        request.Headers.Add("auth-token", savedUser?.LoginToken.ToString());
                }

                // Pouze pro POST/PUT s těleskem
                if (method != HttpMethod.Get && !string.IsNullOrWhiteSpace(jsonPayload))
                {
                    // A body is attached only for non-GET methods with a non-blank payload.
                    request.Content = new StringContent(jsonPayload, Encoding.UTF8, "application/json");
                }

                using HttpResponseMessage response = await client.SendAsync(request);
                // Non-2xx statuses throw here and end up in the general catch, so the branch below
                // sees only other 2xx codes such as 201 or 204.
                response.EnsureSuccessStatusCode();
                if(response.StatusCode != System.Net.HttpStatusCode.OK)
                {
                    string message = response.RequestMessage?.ToString() ?? string.Empty;
                    responseEnd = "{\"error\":\"" + response.StatusCode.ToString() + ": " + message + "\"}";
                }
                else
                {
                    responseEnd = await response.Content.ReadAsStringAsync();
                }

            }
            catch (TaskCanceledException)
            {
                // HttpClient reports the 20-second timeout as a TaskCanceledException.
                responseEnd = "{\"error\":\"⚠️ Request vypršel (timeout).\"}";
            }
            catch (Exception ex)
            {
                responseEnd = $"{{\"error\":\"❌ Chyba HTTP komunikace: {ex.Message}\"}}";
            }

            // A body of "[]" or "null", bare or quoted, returns null here instead of reaching the
            // parser.
            if(string.IsNullOrEmpty(responseEnd) || responseEnd == "{}" || responseEnd == "[]" || responseEnd == "null" ||
                responseEnd == "\"\"" || responseEnd == "\"null\"" || responseEnd == "\"{}\"" || responseEnd == "\"[]\"")
                return null;

            // A top-level JSON array or non-JSON text makes JObject.Parse throw; it is returned
            // as an error object.
            try
            {
                return JObject.Parse(responseEnd);
            }
            catch (Newtonsoft.Json.JsonException ex)
            {
                return new JObject { ["error"] = $"❌ Chyba HTTP komunikace: {ex.Message}" };
            }
        }
    }
}

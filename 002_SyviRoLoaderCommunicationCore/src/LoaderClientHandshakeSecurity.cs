/*
 * Builds and checks the pipe-delimited handshake strings that a loader client and server exchange,
 * signed with HMAC-SHA256 under one shared key. The client sends
 * "2|runtime|utcTicks|host|signature|". The server checks it with TryValidateClientRequest and
 * answers with BuildServerResponseMessageInfo, whose proof hashes the exact request string
 * together with the unsigned response. The client checks that proof with TryValidateServerResponse
 * against the request it sent. Version-1 messages, unparseable proofs and responses without a
 * proof are accepted with wasVerified false, so callers must read that flag to know whether a
 * signature was checked.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using SyviRo.Loader.CommunicationCore;

namespace SyviRo.Loader.CommunicationCore
{
    public static class LoaderClientHandshakeSecurity
    {
        private const string SharedSecret =
            "HANDSHAKE_HMAC_SECRET_PLACEHOLDER";

        /// <summary>
        /// Applies in both directions: a timestamp up to two days ahead of or behind the receiver's
        /// UtcNow passes.
        /// </summary>
        public static TimeSpan MaxClockSkew
        {
            get { return TimeSpan.FromDays(2); }
        }

        /// <summary>
        /// For host " my|pc " this gives "2|net48|&lt;ticks&gt;|my_pc|&lt;64 hex chars&gt;|". The
        /// HMAC covers everything up to the fourth '|'. The runtime falls back to net48 so that no
        /// field is empty, because SplitTokens drops empty fields and would shift the positions the
        /// receiver reads.
        /// </summary>
        public static string BuildSignedClientMessageInfo(string compactRuntimeLabel, string clientHostName)
        {
            string runtime = NormalizeCompactRuntimeLabel(compactRuntimeLabel);
            if (string.IsNullOrWhiteSpace(runtime))
            {
                runtime = "net48";
            }

            string hostName = NormalizeClientHostName(clientHostName);
            long utcTicks = DateTime.UtcNow.Ticks;
            string unsigned = string.Format("2|{0}|{1}|{2}|", runtime, utcTicks, hostName);
            return unsigned + ComputeHexHmac(unsigned) + "|";
        }

        /// <summary>
        /// The proof covers the full raw request string, so it verifies only against the request it
        /// answers. A request without a parseable proof gets just "2|runtime|", which the client
        /// accepts as unverified.
        /// </summary>
        public static string BuildServerResponseMessageInfo(string compactRuntimeLabel, string requestMessageInfo)
        {
            string runtime = NormalizeCompactRuntimeLabel(compactRuntimeLabel);
            string unsigned = string.Format("2|{0}|", runtime);

            long utcTicks;
            string hostName;
            string signature;
            string unsignedPrefix;
            if (!TryParseClientProof(requestMessageInfo, out utcTicks, out hostName, out signature, out unsignedPrefix))
            {
                return unsigned;
            }

            string responseProof = ComputeHexHmac("REQ|" + requestMessageInfo + "|RESP|" + unsigned);
            return unsigned + responseProof + "|";
        }

        /// <summary>
        /// Returns false only for a proof that parses but fails a check (blank host, timestamp
        /// outside MaxClockSkew or signature mismatch), with error naming the reason.
        /// compactRuntimeLabel is set before any check, so it is filled even on failure.
        /// </summary>
        public static bool TryValidateClientRequest(string requestMessageInfo, out string compactRuntimeLabel, out string error, out bool wasVerified)
        {
            error = null;
            wasVerified = false;

            int protocolVersion = GetProtocolVersion(requestMessageInfo);
            compactRuntimeLabel = GetCompactRuntimeLabel(requestMessageInfo);

            if (protocolVersion <= 1)
            {
                // Compatible with existing builds that send no proof.
                return true;
            }

            long utcTicks;
            string hostName;
            string signature;
            string unsignedPrefix;
            if (!TryParseClientProof(requestMessageInfo, out utcTicks, out hostName, out signature, out unsignedPrefix))
            {
                // Requests without a complete proof are accepted unverified.
                return true;
            }

            if (string.IsNullOrWhiteSpace(hostName))
            {
                error = "LoaderClientInfo proof host name is empty.";
                return false;
            }

            // Ticks are 100 ns units, so two days is 1,728,000,000,000 ticks.
            long skewTicks = Math.Abs(DateTime.UtcNow.Ticks - utcTicks);
            if (skewTicks > MaxClockSkew.Ticks)
            {
                error = string.Format("LoaderClientInfo proof timestamp is outside the allowed time window. Host={0}, UtcTicks={1}.", hostName, utcTicks);
                return false;
            }

            // The signature is recomputed over the prefix rebuilt from the received tokens, so
            // tokens after the fifth do not affect the result.
            string expected = ComputeHexHmac(unsignedPrefix);
            if (!FixedEquals(signature, expected))
            {
                error = string.Format("LoaderClientInfo proof signature is invalid. Host={0}.", hostName);
                return false;
            }

            wasVerified = true;
            return true;
        }

        /// <summary>
        /// The third token of the response is the proof. It is recomputed from the request this
        /// client sent plus the runtime label the response echoes. A response with fewer than three
        /// tokens counts as success with wasVerified false.
        /// </summary>
        public static bool TryValidateServerResponse(string requestMessageInfo, string responseMessageInfo, out string compactRuntimeLabel, out string error, out bool wasVerified)
        {
            error = null;
            wasVerified = false;
            compactRuntimeLabel = GetCompactRuntimeLabel(responseMessageInfo);

            string[] tokens = SplitTokens(responseMessageInfo);
            if (tokens.Length < 3 || string.IsNullOrWhiteSpace(tokens[2]))
            {
                // Backward compatibility: old servers accept the original 2-token proof and return no response proof.
                return true;
            }

            // This must reproduce exactly the string BuildServerResponseMessageInfo signed, or the
            // proof will not match.
            string unsigned = string.Format("2|{0}|", compactRuntimeLabel);
            string expected = ComputeHexHmac("REQ|" + requestMessageInfo + "|RESP|" + unsigned);
            if (!FixedEquals(tokens[2], expected))
            {
                error = "ClientInfoAccepted proof signature is invalid.";
                return false;
            }

            wasVerified = true;
            return true;
        }

        public static int GetProtocolVersion(string messageInfo)
        {
            int version;
            // A missing, non-numeric, zero or negative first token counts as version 1; both null
            // and "abc|net48" give 1.
            if (!int.TryParse(SplitTokens(messageInfo).FirstOrDefault(), out version) || version <= 0)
            {
                return 1;
            }

            return version;
        }

        public static string GetCompactRuntimeLabel(string messageInfo)
        {
            string[] tokens = SplitTokens(messageInfo);
            if (tokens.Length < 2)
            {
                return string.Empty;
            }

            return NormalizeCompactRuntimeLabel(tokens[1]);
        }

        /// <summary>
        /// Pipes are replaced so the host cannot add fields, e.g. "a|b" becomes "a_b". Null or
        /// blank input becomes "unknown".
        /// </summary>
        public static string NormalizeClientHostName(string hostName)
        {
            if (string.IsNullOrWhiteSpace(hostName))
            {
                return "unknown";
            }

            return hostName.Trim().Replace("|", "_");
        }

        /// <summary>
        /// Needs at least five tokens and a numeric ticks field, and returns true only when the
        /// trimmed signature is non-blank. The returned host is normalized, but the rebuilt prefix
        /// uses the raw token, matching what the sender signed.
        /// </summary>
        private static bool TryParseClientProof(string messageInfo, out long utcTicks, out string hostName, out string signature, out string unsignedPrefix)
        {
            utcTicks = 0;
            hostName = null;
            signature = null;
            unsignedPrefix = null;

            string[] tokens = SplitTokens(messageInfo);
            if (tokens.Length < 5)
            {
                return false;
            }

            if (!long.TryParse(tokens[2], out utcTicks))
            {
                return false;
            }

            hostName = NormalizeClientHostName(tokens[3]);
            signature = tokens[4] == null ? null : tokens[4].Trim();
            unsignedPrefix = string.Format("{0}|{1}|{2}|{3}|", tokens[0], tokens[1], tokens[2], tokens[3]);
            return !string.IsNullOrWhiteSpace(signature);
        }

        private static string[] SplitTokens(string messageInfo)
        {
            // RemoveEmptyEntries collapses empty fields, so "2||5" yields two tokens, not three,
            // and null yields none.
            return (messageInfo ?? string.Empty).Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Strips a trailing "-windows" case-insensitively, then maps the parsed major version.
        /// Major 8 gives "net8.0", 4 or less gives "net48", and an unparseable label gives empty.
        /// </summary>
        private static string NormalizeCompactRuntimeLabel(string compactRuntimeLabel)
        {
            if (string.IsNullOrWhiteSpace(compactRuntimeLabel))
            {
                return string.Empty;
            }

            string value = compactRuntimeLabel.Trim();
            const string windowsSuffix = "-windows";
            if (value.EndsWith(windowsSuffix, StringComparison.OrdinalIgnoreCase))
            {
                value = value.Substring(0, value.Length - windowsSuffix.Length);
            }

            int major;
            if (!RuntimeVersionHelper.TryParseRuntimeLabel(value, out major))
            {
                return string.Empty;
            }

            return major > 4 ? "net" + major + ".0" : "net48";
        }

        /// <summary>
        /// The key is the UTF-8 bytes of SharedSecret. The output is 64 lowercase hex characters,
        /// so an uppercase signature never matches.
        /// </summary>
        private static string ComputeHexHmac(string value)
        {
            byte[] data = Encoding.UTF8.GetBytes(value ?? string.Empty);
            byte[] key = Encoding.UTF8.GetBytes(SharedSecret);
            using (HMACSHA256 hmac = new HMACSHA256(key))
            {
                byte[] hash = hmac.ComputeHash(data);
                StringBuilder sb = new StringBuilder(hash.Length * 2);
                foreach (byte b in hash)
                {
                    sb.Append(b.ToString("x2"));
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// FixedTimeEquals returns false for differing lengths and otherwise compares every byte
        /// without stopping early. Null is treated as empty.
        /// </summary>
        private static bool FixedEquals(string left, string right)
        {
            byte[] a = Encoding.UTF8.GetBytes(left ?? string.Empty);
            byte[] b = Encoding.UTF8.GetBytes(right ?? string.Empty);
            return CryptographicOperations.FixedTimeEquals(a, b);
        }
    }
}

/*
 * Builds the client secret as a compact JWT: header and payload JSON are each base64url-encoded
 * and joined by a dot, and that text is signed with ECDSA over SHA-256. The signature is then
 * appended after a second dot.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace MELTETIX.SimpleTestGUI.Utilities
{
    /// <summary>
    /// Sign in with Apple: the client secret is a short-lived ES256 JWT signed with the
    /// developer's private key (.p8).
    /// </summary>
    public static class AppleDeveloperHelper
    {
        public static string CreateClientSecret(string teamId, string clientId, string keyId, string privateKeyPem)
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportFromPem(privateKeyPem);
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var header = JsonSerializer.Serialize(new { alg = "ES256", kid = keyId });
            // exp is iat plus 3600 seconds, so the secret is valid for one hour from the moment it
            // is made.
            var payload = JsonSerializer.Serialize(new { iss = teamId, iat = now, exp = now + 3600, aud = "https://appleid.apple.com", sub = clientId });
            var unsigned = Base64Url(Encoding.UTF8.GetBytes(header)) + "." + Base64Url(Encoding.UTF8.GetBytes(payload));
            // ECDsa.SignData returns the signature as r and s side by side, the form ES256
            // expects.
            var signature = ecdsa.SignData(Encoding.ASCII.GetBytes(unsigned), HashAlgorithmName.SHA256);
            return unsigned + "." + Base64Url(signature);
        }

        /// <summary>
        /// Base64url as JWT uses it: padding stripped, '+' becomes '-', '/' becomes '_'.
        /// </summary>
        private static string Base64Url(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }
}

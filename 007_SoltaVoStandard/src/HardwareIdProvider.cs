using System;
using System.Management;
using System.Security.Cryptography;
using System.Text;

namespace SoltaVo.Standard
{
    public static partial class HardwareIdProvider
    {
        /// <summary>
        /// Vrátí jedinečný otisk zařízení/serveru.
        /// </summary>
        /// <param name="blockIfVirtualMachine">True = nevrátí fingerprint na VM</param>
        /// <param name="returnHashed">True = vrátí SHA256 hash s Base64 encoding</param>
        public static string GetHardwareFingerprint(bool blockIfVirtualMachine = false, bool returnHashed = false, bool useHex = false)
        {
            // The virtual machine check runs before any WMI query, so a blocked call reads no
            // hardware values.
            if (blockIfVirtualMachine && IsVirtualMachine())
                throw new InvalidOperationException("Virtual machine detected – hardware fingerprinting is not allowed.");

            string motherboard = GetWmiValue("Win32_BaseBoard", "SerialNumber");
            string cpu = GetWmiValue("Win32_Processor", "ProcessorId");
            string bios = GetWmiValue("Win32_BIOS", "SerialNumber");

            // The three values are joined with '|'; if a value is empty, its place is still kept,
            // as in "A||C".
            string raw = $"{motherboard}|{cpu}|{bios}";

            // With hashing on, the output is a 32-byte SHA-256 digest, written either as 44 Base64
            // characters or as 64 lowercase hex characters.
            if (returnHashed)
                return HashFingerprint(raw, useHex);

            return raw;
        }

        /// <summary>
        /// Vrací SHA256 hash fingerprintu pomocí Base64 nebo hex převodu
        /// </summary>
        private static string HashFingerprint(string input, bool hex)
        {
            using (SHA256 sha = SHA256.Create())
            {
                var data = sha.ComputeHash(Encoding.UTF8.GetBytes(input));
                // Hex output is lowercase with no separators; for example, bytes 0xAB 0x01 become
                // "ab01".
                return hex ? BitConverter.ToString(data).Replace("-", "").ToLowerInvariant() : Convert.ToBase64String(data);
            }
        }
    }
}

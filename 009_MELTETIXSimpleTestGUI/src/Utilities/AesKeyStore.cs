using System;
using System.IO;
using System.Security.Cryptography;

namespace MELTETIX.SimpleTestGUI.Utilities
{
    /// <summary>
    /// Keeps the AES key (and IV) of the secure storage for this user: made once at random and kept
    /// base64-encoded beside the storage in the application data folder.
    /// </summary>
    public class AesKeyStore
    {
        private readonly string _folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MELTETIX.SimpleTestGUI");

        public byte[] GetOrCreateKey() => GetOrCreate("aes.key", 32);

        public byte[] GetOrCreateIV() => GetOrCreate("aes.iv", 16);

        private byte[] GetOrCreate(string fileName, int length)
        {
            var path = Path.Combine(_folder, fileName);
            if (File.Exists(path))
            {
                var stored = Convert.FromBase64String(File.ReadAllText(path).Trim());
                if (stored.Length == length)
                    return stored;
            }
            Directory.CreateDirectory(_folder);
            var bytes = RandomNumberGenerator.GetBytes(length);
            File.WriteAllText(path, Convert.ToBase64String(bytes));
            return bytes;
        }
    }
}

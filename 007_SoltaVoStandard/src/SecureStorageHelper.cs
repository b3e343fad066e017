/*
 * Keeps a dictionary of strings to JSON text in memory and mirrors it to an AES-encrypted file
 * under the user's application-data folder. Initialize must run first: it sets the path, key and
 * IV and loads the file, and every other public member except GenerateKeyAndIV throws
 * InvalidOperationException until then. Save, SaveItem, Delete, ImportKeyFromFile and Edit rewrite
 * the whole file, encrypting the serialized dictionary with the same key and IV; DeleteAll removes
 * the file. All state is static, so every caller shares one store.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;



namespace SoltaVo.Standard
{
    /// <summary>
    /// Poskytuje funkčnost pro načtení ukládání citlivých informací.
    /// </summary>
    public static class SecureStorageHelper
    {
        private static string _filePath;
        private static byte[] _key;
        private static byte[] _iv;
        private static Dictionary<string, string> _storage = new Dictionary<string, string>();

        public static void Initialize(string appName, string base64Key, string base64IV)
        {
            // E.g. appName "App" gives <ApplicationData>\App\securestorage.dat; CreateDirectory
            // does nothing if the folder already exists.
            _filePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), appName, "securestorage.dat");
            Directory.CreateDirectory(Path.GetDirectoryName(_filePath));
            // Key and IV are only decoded here; a wrong length is rejected when Encrypt or Decrypt
            // assigns them to Aes, which LoadStorage already does if the file exists.
            _key = Convert.FromBase64String(base64Key);
            _iv = Convert.FromBase64String(base64IV);
            // Replaces the in-memory dictionary with the contents of the file, or with an empty
            // one if there is no file.
            LoadStorage();
        }

        public static void Save<T>(string key, T value)
        {
            EnsureInitialized();
            // Overwrites any value under the key and persists at once.
            _storage[key] = JsonConvert.SerializeObject(value);
            SaveStorage();
        }

        public static void SaveItem<T>(string key, string propertyName, T value)
        {
            EnsureInitialized();

            // A missing key gets a new object that holds only this property.
            if (!_storage.ContainsKey(key))
            {
                // Create new JSON object with the key-value pair
                var newObj = new JObject
                {
                    [propertyName] = JToken.FromObject(value)
                };
                _storage[key] = JsonConvert.SerializeObject(newObj);
                SaveStorage();
                return;
            }

            // Existing data found, parse and update or add property
            var json = JsonConvert.DeserializeObject<JObject>(_storage[key]) ?? new JObject();
            // Other properties are kept, and a property with the same name is replaced.
            json[propertyName] = JToken.FromObject(value);
            _storage[key] = JsonConvert.SerializeObject(json);
            SaveStorage();
        }

        public static T Load<T>(string key)
        {
            EnsureInitialized();
            // A missing key returns default(T), which cannot be told apart from a stored default
            // value.
            return _storage.ContainsKey(key) ? JsonConvert.DeserializeObject<T>(_storage[key]) : default;
        }

        public static bool TryLoad<T>(string key, out T value)
        {
            EnsureInitialized();
            if (_storage.TryGetValue(key, out var json))
            {
                value = JsonConvert.DeserializeObject<T>(json);
                // A key whose JSON deserializes to null, e.g. a stored "null", reports false
                // although it exists.
                return value != null;
            }
            value = default;
            return false;
        }

        public static void Delete(string key)
        {
            EnsureInitialized();
            // The file is rewritten only when something was removed.
            if (_storage.Remove(key))
                SaveStorage();
        }

        public static bool Exists(string key)
        {
            EnsureInitialized();
            return _storage.ContainsKey(key);
        }

        public static void DeleteAll()
        {
            EnsureInitialized();
            _storage.Clear();
            // The file is deleted rather than rewritten; the next save creates it again.
            if (File.Exists(_filePath))
                File.Delete(_filePath);
        }

        /// <summary>
        /// Creates a fresh random AES key and IV, Base64-encoded in the form Initialize expects; it
        /// needs no initialization.
        /// </summary>
        public static (string key, string iv) GenerateKeyAndIV()
        {
            using (var aes = Aes.Create())
            {
                // Return Base64-encoded Key and IV as a tuple
                return (Convert.ToBase64String(aes.Key), Convert.ToBase64String(aes.IV));
            }
        }

        private static void SaveStorage()
        {
            var json = JsonConvert.SerializeObject(_storage);
            var encrypted = Encrypt(json);
            // Overwrites the file with the whole encrypted store each time.
            File.WriteAllBytes(_filePath, encrypted);
        }

        private static void LoadStorage()
        {
            if (!File.Exists(_filePath))
            {
                _storage = new Dictionary<string, string>();
                return;
            }
            var decrypted = Decrypt(File.ReadAllBytes(_filePath));
            // A file whose JSON is "null" leaves an empty store instead of null.
            _storage = JsonConvert.DeserializeObject<Dictionary<string, string>>(decrypted) ?? new Dictionary<string, string>();
        }

        private static byte[] Encrypt(string plainText)
        {
            using (var aes = Aes.Create())
            {
                aes.Key = _key;
                aes.IV = _iv;
                using (var encryptor = aes.CreateEncryptor())
                using (var ms = new MemoryStream())
                {
                    // Disposing the writer flushes it and closes the CryptoStream, which writes
                    // the final padded block; only after that does ms hold the complete
                    // ciphertext.
                    using (var cs = new CryptoStream(ms, encryptor, CryptoStreamMode.Write))
                    using (var sw = new StreamWriter(cs))
                    {
                        sw.Write(plainText);
                    }
                    return ms.ToArray();
                }
            }
        }

        private static string Decrypt(byte[] cipherText)
        {
            using (var aes = Aes.Create())
            {
                aes.Key = _key;
                aes.IV = _iv;
                using (var decryptor = aes.CreateDecryptor())
                using (var ms = new MemoryStream(cipherText))
                using (var cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Read))
                using (var sr = new StreamReader(cs))
                {
                    return sr.ReadToEnd();
                }
            }
        }

        private static void EnsureInitialized()
        {
            // All three must be set, and only Initialize sets them.
            if (_filePath == null || _key == null || _iv == null)
                throw new InvalidOperationException("SecureStorageHelper is not initialized.");
        }

        // Exports a key to a file.
        public static void ExportKeyToFile(string key, string filePath)
        {
            EnsureInitialized();
            if (!_storage.ContainsKey(key))
                throw new KeyNotFoundException($"Key '{key}' not found in secure storage.");
            var json = _storage[key];
            // The stored JSON is written to filePath as it is, in plain text and not encrypted.
            File.WriteAllText(filePath, json);
        }

        // Imports a key from a file, replacing any existing key.
        public static void ImportKeyFromFile(string key, string filePath)
        {
            EnsureInitialized();
            if (!File.Exists(filePath))
                throw new FileNotFoundException("The specified file does not exist.", filePath);
            var json = File.ReadAllText(filePath);
            try
            {
                // Parses only to validate; the result is discarded and the raw text is stored.
                JsonConvert.DeserializeObject<object>(json);
            }
            catch (JsonException ex)
            {
                throw new InvalidDataException("The file does not contain valid JSON data.", ex);
            }
            _storage[key] = json;
            SaveStorage();
        }

        // Edits a specific property in a stored object.
        public static void Edit(string key, string propertyName, object newValue)
        {
            EnsureInitialized();
            if (!_storage.ContainsKey(key))
                throw new KeyNotFoundException($"Key '{key}' not found in secure storage.");

            // Deserialize into JObject for partial updates
            JObject jsonObj = JsonConvert.DeserializeObject<JObject>(_storage[key]);
            if (jsonObj == null)
                throw new InvalidDataException("Stored data is not a valid JSON object.");

            // Unlike SaveItem, Edit never adds a property; a missing one throws.
            if (!jsonObj.ContainsKey(propertyName))
                throw new ArgumentException($"Property '{propertyName}' not found in object with key '{key}'.");

            // Update the property with the new value
            jsonObj[propertyName] = JToken.FromObject(newValue);

            // Re-encrypt and save updated JSON back to storage
            _storage[key] = JsonConvert.SerializeObject(jsonObj);
            SaveStorage();
        }
    }
}

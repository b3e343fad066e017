using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace SyviRo.Loader.CommunicationCore
{
    /// <summary>
    /// Утилиты для определения вендора библиотеки и версии по имени файла
    /// </summary>
    public static class VendorDetection
    {
        /// <summary>
        /// Получает идентификатор папки вендора для библиотеки по имени файла
        /// </summary>
        /// <param name="fileName">Имя файла</param>
        /// <param name="assemblyVersion">Версия из IL если доступна</param>
        /// <returns>
        /// Идентификатор папки вендора или пустая строка для Taltatia
        /// Для DevExpress: "DevExpress\23.1.3" или "DevExpress\Unknown"
        /// Для Stimulsoft: "Stimulsoft\2025.3.4" или "Stimulsoft\Unknown"
        /// Для Taltatia: "" (пустая строка)
        /// </returns>
        public static string GetVendorFolder(string fileName, string assemblyVersion = null)
        {
            // An empty name returns the Taltatia vendor name, not the empty string returned for
            // named Taltatia files below.
            if (string.IsNullOrEmpty(fileName))
                return VendorRegistry.GetVendorInfo(KnownVendor.Taltatia).Name;

            VendorInfo vendorInfo = VendorRegistry.FindVendorByFileName(fileName);
            // Taltatia libraries live in the normal client folders, signalled by an empty folder
            // name.
            if (vendorInfo.Vendor == KnownVendor.Taltatia)
                return "";

            // Result has the form Name\Version, e.g. "DevExpress\23.1.3" or "Stimulsoft\Unknown".
            return GetVendorVersionFolder(vendorInfo, fileName, assemblyVersion);
        }

        /// <summary>
        /// Получает имя вендора по имени файла
        /// </summary>
        public static string GetVendorName(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
                return VendorRegistry.GetVendorInfo(KnownVendor.Taltatia).Name;

            VendorInfo vendorInfo = VendorRegistry.FindVendorByFileName(fileName);
            return vendorInfo.Name;
        }

        /// <summary>
        /// Получает папку версии для определённого вендора
        /// </summary>
        private static string GetVendorVersionFolder(VendorInfo vendorInfo, string fileName, string assemblyVersion)
        {
            // Если у нас есть версия из IL, она имеет наивысший приоритет
            if (!string.IsNullOrEmpty(assemblyVersion))
            {
                // A version read from the assembly beats one parsed from the file name.
                string normalizedVersion = NormalizeVersion(assemblyVersion);
                return VendorRegistry.BuildVendorVersionIdentifier(vendorInfo, normalizedVersion);
            }

            // Иначе, попробуем извлечь версию из имени файла для вендоров с версиями в имени
            if (!string.IsNullOrEmpty(vendorInfo.VersionPrefix))
            {
                // Only vendors with a VersionPrefix can carry a version in the name; Stimulsoft
                // has none and always lands on the IL version or "Unknown".
                string namedVersion = ExtractVersionFromFileName(fileName, vendorInfo.VersionPrefix);
                if (!string.IsNullOrEmpty(namedVersion))
                {
                    return VendorRegistry.BuildVendorVersionIdentifier(vendorInfo, namedVersion);
                }
            }

            // По умолчанию Unknown для вендоров без определяемых версий
            return VendorRegistry.BuildVendorVersionIdentifier(vendorInfo, _unknownVersion);
        }

        /// <summary>
        /// Извлекает версию по префиксу (для DevExpress: "2023.1" из "DevExpress.Data.v2023.1.dll")
        /// </summary>
        private static string ExtractVersionFromFileName(string fileName, string prefix)
        {
            try
            {
                // Находим индекс где начинается цифровая версия после префикса
                int prefixIndex = -1;
                int searchStartIndex = 0;
                
                // Ищем все вхождения префикса
                while (true)
                {
                    // The prefix, e.g. "v", can occur earlier in the name without a digit after
                    // it, so each match is checked until one is followed by a digit.
                    int index = fileName.IndexOf(prefix, searchStartIndex, StringComparison.OrdinalIgnoreCase);
                    if (index < 0)
                        break;
                    
                    // Проверяем: после префикса должен быть цифра
                    int nextCharIndex = index + prefix.Length;
                    // For "DevExpress.Data.v23.1.dll" the "v" inside "DevExpress" has no digit
                    // after it and is skipped; the one before "23" is taken.
                    if (nextCharIndex < fileName.Length && char.IsDigit(fileName[nextCharIndex]))
                    {
                        prefixIndex = index;
                        break; // Нашли правильный префикс
                    }
                    
                    // Иначе продолжаем поиск во остальной части строки
                    searchStartIndex = index + 1;
                }
                
                if (prefixIndex < 0)
                    return null;
                
                int versionStartIndex = prefixIndex + prefix.Length;
                if (versionStartIndex >= fileName.Length)
                    return null;
                
                // Извлекаем версию из оставшейся части
                // Например, для "v2023.1.3.0.dll" получаем "2023.1.3.0"
                string remaining = fileName.Substring(versionStartIndex);
                
                // Разделяем на части до расширения .dll
                if (remaining.IndexOf('.') > 0)
                {
                    // Splitting "23.1.dll" gives "23", "1", "dll"; collecting digit-only parts
                    // until the first other part yields "23.1".
                    string[] parts = remaining.Split('.');
                    List<string> versionParts = new List<string>();
                    
                    foreach (string part in parts)
                    {
                        // Если это цифра или похоже на номер версии - добавляем
                        if (part.All(char.IsDigit))
                            versionParts.Add(part);
                        else if (versionParts.Count > 0)
                            break; // Дальше не версия, выходим
                    }
                    
                    // A name like "v23.dll" yields "23"; a name with no dot after the version
                    // returns null.
                    if (versionParts.Count > 0)
                        return string.Join(".", versionParts);
                }
                
                return null;
            }
            catch
            {
                // Any failure while parsing means the version is unknown rather than an error.
                return null;
            }
        }

        /// <summary>
        /// Нормализует версию к формату Major.Minor или Major.Minor.Build
        /// </summary>
        private static string NormalizeVersion(string version)
        {
            try
            {
                Version v = new Version(version);
                
                // Определяем уровень детализации выведения версии
                // Если Build не задан, то выводим только Major.Minor
                if (v.Build >= 0)
                {
                    // Обрабатываем версии с тремя компонентами: Major.Minor.Build
                    return $"{v.Major}.{v.Minor}.{v.Build}";
                }
                else
                {
                    // Только Major.Minor
                    return $"{v.Major}.{v.Minor}";
                }
            }
            catch
            {
                // Если не удалось распарсить как Version, возвращаем как есть
                return version;
            }
        }

        /// <summary>
        /// Пытается получить версию сборки из IL метаданных
        /// </summary>
        /// <param name="filePath">Полный путь к файлу</param>
        /// <returns>Версия или null если не удалось</returns>
        public static string TryGetAssemblyVersion(string filePath)
        {
            try
            {
                if (!File.Exists(filePath))
                    return null;

                // Reads the assembly version from metadata without loading the assembly; non-.NET
                // or damaged files give null.
                var assemblyName = AssemblyName.GetAssemblyName(filePath);
                return assemblyName.Version?.ToString();
            }
            catch
            {
                // Если не удалось загрузить сборку - это не .NET сборка или она повреждена
                return null;
            }
        }

        /// <summary>
        /// Карта "relativeFilePath -> vendorFolder" для списка библиотек
        /// </summary>
        /// <param name="files">ClientProgramFiles из ДБ сервера</param>
        /// <param name="clientVersion">Версия программы клиента</param>
        /// <returns>Словарь с путями относительно папки версии клиента</returns>
        public static Dictionary<string, string> BuildVendorFolderMap(
            List<ClientFileInfo> files, 
            string clientVersion)
        {
            // Keys compare case-insensitively, so paths differing only in case share one entry and
            // the last file wins.
            Dictionary<string, string> vendorMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            foreach (ClientFileInfo fileInfo in files)
            {
                // Нормализуем относительный путь для последовательного доступа в словаре
                string normalizedPath = Path.Combine(fileInfo.ContentFolder, fileInfo.FileName);

                // Попробуем определить вендора и версию библиотеки
                string vendorFolder = ResolveVendorFolderForFile(fileInfo, clientVersion);

                // For Taltatia files the value is a folder under the client version, for others a
                // vendor version folder.
                vendorMap[normalizedPath] = vendorFolder;
            }

            return vendorMap;
        }

        /// <summary>
        /// Разрешает путь папки вендора для конкретного файла
        /// </summary>
        private static string ResolveVendorFolderForFile(
            ClientFileInfo file, 
            string clientVersion)
        {
            // Определяем вендора библиотеки
            VendorInfo vendorInfo = VendorRegistry.FindVendorByFileName(file.FileName);

            // Taltatia files keep their content folder, placed under the client version.
            if (vendorInfo.Vendor == KnownVendor.Taltatia)
            {
                // Taltatia библиотека - нормальный путь
                return ResolveTaltatiaFilePath(file, clientVersion);
            }

            // Попробуем получить версию из FileTag (TaltatiaFileVendorVersion)
            string versionStr = ClientFileInfo.ExtractVendorVersionFromFileTag(file.FileTag);
            // A version in the file tag beats one taken from the file name.
            if (!string.IsNullOrEmpty(versionStr))
            {
                string normalizedVersion = NormalizeVersion(versionStr);
                return VendorRegistry.BuildVendorVersionIdentifier(vendorInfo, normalizedVersion);
            }

            // Попробуем получить версию по имени файла
            string vendorFolder = GetVendorFolder(file.FileName);

            return vendorFolder;
        }

        /// <summary>
        /// Разрешает нормальный путь (для Taltatia)
        /// </summary>
        private static string ResolveTaltatiaFilePath(ClientFileInfo file, string clientVersion)
        {
            // Удаляем префикс "Client\" если он есть в ContentFolder
            if (file.ContentFolder.StartsWith("Client\\", StringComparison.OrdinalIgnoreCase) ||
                file.ContentFolder.StartsWith("Client/", StringComparison.OrdinalIgnoreCase))
            {
                // "Client\Packages" under version "1.2" becomes 1.2\Packages.
                return Path.Combine(clientVersion, RemoveFirstPathPart(file.ContentFolder));
            }

            // Если ContentFolder это просто "Client", то файл в корне версии
            if (file.ContentFolder.Equals("Client", StringComparison.OrdinalIgnoreCase))
            {
                // A file right in "Client" lives at the root of the version folder.
                return clientVersion;
            }

            // Иначе ContentFolder это уже подпапка, и мы должны её добавить
            if (!string.IsNullOrEmpty(file.ContentFolder))
            {
                // Any other non-empty content folder is kept whole under the version.
                return Path.Combine(clientVersion, file.ContentFolder);
            }

            // An empty content folder also maps to the version root.
            return clientVersion;
        }

        /// <summary>
        /// Удаляет первую часть пути из переданного пути
        /// </summary>
        /// <example>
        /// "Client\Packages\v2023.1\" - "Packages\v2023.1\"
        /// </example>
        /// <param name="path">Путь</param>
        /// <returns>Путь без первой части</returns>
        public static string RemoveFirstPathPart(string path)
        {
            if (string.IsNullOrEmpty(path))
                return path;

            char[] separators = { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };
            // Both separator kinds are accepted, so "Client/x" and "Client\x" behave alike.
            int separatorIndex = path.IndexOfAny(separators);

            if (separatorIndex < 0)
                return path;

            // "Client\" has nothing after the separator and gives an empty string.
            if (separatorIndex == path.Length - 1)
                return "";

            return path.Substring(separatorIndex + 1);
        }

        /// <summary>
        /// Same text as the default in VendorRegistry.BuildVendorVersionIdentifier, so both paths
        /// name unknown versions alike.
        /// </summary>
        private const string _unknownVersion = "Unknown";
    }
}

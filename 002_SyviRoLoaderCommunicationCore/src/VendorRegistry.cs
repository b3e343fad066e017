using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SyviRo.Loader.CommunicationCore.Utils;

namespace SyviRo.Loader.CommunicationCore
{
    /// <summary>
    /// Информация о вендоре библиотеки
    /// </summary>
    public class VendorInfo
    {
        /// <summary>
        /// Идентификатор вендора
        /// </summary>
        public KnownVendor Vendor { get; set; }

        /// <summary>
        /// Имя вендора
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Префикс для определения файла вендора
        /// </summary>
        public string FilePrefix { get; set; }

        /// <summary>
        /// Префикс папки вендора
        /// </summary>
        public string FolderPrefix { get; set; }

        /// <summary>
        /// Префикс для определения версии в имени файла
        /// </summary>
        public string VersionPrefix { get; set; }

        /// <summary>
        /// VersionPrefix is optional; vendors without it never get a version from the file name.
        /// </summary>
        public VendorInfo(KnownVendor vendor, string name, string filePrefix, string folderPrefix, string versionPrefix = null)
        {
            Vendor = vendor;
            Name = name;
            FilePrefix = filePrefix;
            FolderPrefix = folderPrefix;
            VersionPrefix = versionPrefix;
        }
    }

    /// <summary>
    /// Реестр известных вендоров и их конфигурации
    /// </summary>
    public static class VendorRegistry
    {
        /// <summary>
        /// Все известные вендоры с префиксами файлов
        /// </summary>
        [TaltatiaStaticConstantOK]
        static readonly List<VendorInfo> vendors = new List<VendorInfo>
        {
            new VendorInfo(KnownVendor.DevExpress, "DevExpress", "DevExpress.", "DevExpress_", "v"),
            new VendorInfo(KnownVendor.Stimulsoft, "Stimulsoft", "Stimulsoft.", "Stimulsoft_")
        };

        /// <summary>
        /// Конфигурация вендора Taltatia
        /// </summary>
        [TaltatiaStaticConstantOK]
        static readonly VendorInfo taltatiaVendor = new VendorInfo(KnownVendor.Taltatia, "Taltatia", "SyviRo.", "");

        /// <summary>
        /// Возвращает список всех зарегистрированных вендоров (без Taltatia)
        /// </summary>
        public static IReadOnlyList<VendorInfo> GetAllVendors()
        {
            // Taltatia is kept apart from this list, so loops over vendors skip it.
            return vendors.AsReadOnly();
        }

        /// <summary>
        /// Возвращает список всех вендоров включая Taltatia
        /// </summary>
        public static IEnumerable<VendorInfo> GetAllVendorsIncludingTaltatia()
        {
            // Taltatia always comes first in this sequence.
            yield return taltatiaVendor;
            foreach (var vendor in vendors)
            {
                yield return vendor;
            }
        }

        /// <summary>
        /// Получает информацию о вендоре по идентификатору
        /// </summary>
        public static VendorInfo GetVendorInfo(KnownVendor vendor)
        {
            if (vendor == KnownVendor.Taltatia)
                return taltatiaVendor;

            // Any other value not in the list throws instead of returning null.
            return vendors.FirstOrDefault(v => v.Vendor == vendor) 
                ?? throw new ArgumentException($"Unknown vendor: {vendor}");
        }

        /// <summary>
        /// Находит вендор по имени файла
        /// </summary>
        public static VendorInfo FindVendorByFileName(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
                return taltatiaVendor;

            // Matching ignores case, so "devexpress.data.dll" is still DevExpress.
            string upperFileName = fileName.ToUpperInvariant();

            // Сначала проверяем Taltatia
            if (upperFileName.StartsWith(taltatiaVendor.FilePrefix.ToUpperInvariant()))
                return taltatiaVendor;

            // Затем проверяем остальные вендоры
            foreach (var vendor in vendors)
            {
                if (upperFileName.StartsWith(vendor.FilePrefix.ToUpperInvariant()))
                    return vendor;
            }

            // Any unrecognised file is treated as Taltatia and goes to normal client folders.
            return taltatiaVendor;
        }

        /// <summary>
        /// Находит вендор по имени папки
        /// </summary>
        public static VendorInfo FindVendorByFolderName(string folderName)
        {
            // Unlike lookup by file name, an unknown or empty folder gives null rather than
            // Taltatia.
            if (string.IsNullOrEmpty(folderName))
                return null;

            string upperFolderName = folderName.ToUpperInvariant();

            foreach (var vendor in vendors)
            {
                if (upperFolderName.StartsWith(vendor.FolderPrefix.ToUpperInvariant()))
                    return vendor;
            }

            return null;
        }

        /// <summary>
        /// Проверяет что папка относится к Vendors (не Taltatia версии)
        /// </summary>
        public static bool IsVendorFolder(string folderName)
        {
            return FindVendorByFolderName(folderName) != null;
        }

        /// <summary>
        /// Формирует отображаемый идентификатор версии библиотеки вендора
        /// </summary>
        public static string BuildVendorVersionIdentifier(VendorInfo vendorInfo, string vendorVersion)
        {
            // Taltatia or a missing vendor gives an empty identifier.
            if (vendorInfo == null || vendorInfo.Vendor == KnownVendor.Taltatia)
                return string.Empty;

            string normalizedVersion = string.IsNullOrWhiteSpace(vendorVersion)
                ? "Unknown"
                : vendorVersion.Trim();

            // Gives Name\Version, e.g. DevExpress with "23.1.3" becomes DevExpress\23.1.3.
            return Path.Combine(vendorInfo.Name, normalizedVersion);
        }

        /// <summary>
        /// Распознает устаревший формат папки Vendors вида DevExpress_25.1.7
        /// </summary>
        public static bool TryParseLegacyVendorFolderName(string folderName, out VendorInfo vendorInfo, out string vendorVersion)
        {
            vendorInfo = null;
            vendorVersion = null;

            if (string.IsNullOrWhiteSpace(folderName))
                return false;

            foreach (var vendor in vendors)
            {
                if (!folderName.StartsWith(vendor.FolderPrefix, StringComparison.OrdinalIgnoreCase))
                    continue;

                vendorInfo = vendor;
                // "DevExpress_25.1.7" splits into vendor DevExpress and version "25.1.7"; a bare
                // "DevExpress_" fails.
                vendorVersion = folderName.Substring(vendor.FolderPrefix.Length);
                return !string.IsNullOrWhiteSpace(vendorVersion);
            }

            return false;
        }

        /// <summary>
        /// Распознает отображаемый идентификатор версии вендора
        /// </summary>
        public static bool TryParseVendorVersionIdentifier(string identifier, out VendorInfo vendorInfo, out string vendorVersion)
        {
            vendorInfo = null;
            vendorVersion = null;

            if (string.IsNullOrWhiteSpace(identifier))
                return false;

            // Forward slashes are unified and outer slashes removed, so
            // "/Vendors/DevExpress/23.1/" parses like "Vendors\DevExpress\23.1".
            var normalized = identifier.Replace('/', '\\').Trim('\\');

            if (normalized.StartsWith("Vendors\\", StringComparison.OrdinalIgnoreCase))
                normalized = normalized.Substring("Vendors\\".Length);

            // The old single-folder form is tried before the Name\Version form.
            if (TryParseLegacyVendorFolderName(normalized, out vendorInfo, out vendorVersion))
                return true;

            var parts = normalized.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 2)
                return false;

            // Only the first two segments count; deeper paths like DevExpress\23.1\x still parse
            // as version "23.1".
            vendorInfo = vendors.FirstOrDefault(v => parts[0].Equals(v.Name, StringComparison.OrdinalIgnoreCase));
            if (vendorInfo == null)
                return false;

            vendorVersion = parts[1];
            return !string.IsNullOrWhiteSpace(vendorVersion);
        }

        /// <summary>
        /// Проверяет что идентификатор соответствует версии библиотеки вендора
        /// </summary>
        public static bool IsVendorVersionIdentifier(string identifier)
        {
            return TryParseVendorVersionIdentifier(identifier, out _, out _);
        }

        /// <summary>
        /// Проверяет что вендор это Taltatia
        /// </summary>
        public static bool SyviRo(KnownVendor vendor) => vendor == KnownVendor.Taltatia;

        /// <summary>
        /// Проверяет что имя вендора это Taltatia
        /// </summary>
        public static bool SyviRo(string vendorName) => 
            string.Equals(vendorName, taltatiaVendor.Name, StringComparison.OrdinalIgnoreCase);
    }
}

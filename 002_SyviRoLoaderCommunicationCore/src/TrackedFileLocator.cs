/*
 * Maps relative catalog file names to files on disk under a primary and an alternate client root,
 * and for non-Taltatia vendor libraries optionally to a vendor storage folder. Path resolution
 * tries the primary root, then the alternate root, then the vendor folder. The existence check and
 * the deletion cover only the two roots. When no alternate root is given, both fields hold the
 * same directory, so each root check simply tests one path twice.
 */
using System;
using System.IO;

namespace SyviRo.Loader.CommunicationCore
{
    /// <summary>
    /// Определяет корни клиента и хранилища вендоров, в которых разрешен поиск файлов каталога оформлений.
    /// </summary>
    internal sealed class TrackedFileLocator
    {
        private readonly string primaryRootDirectory;
        private readonly string alternateRootDirectory;

        public TrackedFileLocator(string primaryRootDirectory, string alternateRootDirectory)
        {
            this.primaryRootDirectory = primaryRootDirectory ?? throw new ArgumentNullException(nameof(primaryRootDirectory));
            // A null or blank alternate root collapses to the primary root, so the alternate path
            // builders never combine with a missing directory.
            this.alternateRootDirectory = string.IsNullOrWhiteSpace(alternateRootDirectory)
                ? this.primaryRootDirectory
                : alternateRootDirectory;
        }

        public string PrimaryRootDirectory => primaryRootDirectory;

        public string AlternateRootDirectory => alternateRootDirectory;

        /// <summary>
        /// Проверяет наличие файла в корневых каталогах, которые поддерживает текущий цикл каталога оформлений.
        /// </summary>
        public bool ExistsInTrackedRoots(string relativeFileName)
        {
            // Vendor storage is not consulted here, so a file that exists only there counts as
            // missing.
            return File.Exists(BuildPrimaryFilePath(relativeFileName))
                || File.Exists(BuildAlternateFilePath(relativeFileName));
        }

        /// <summary>
        /// Разрешает путь к отслеживаемому файлу, опционально учитывая vendor-хранилище.
        /// </summary>
        public bool TryResolveTrackedFilePath(string relativeFileName, bool includeVendorFallback, out string resolvedFilePath)
        {
            string primaryFilePath = BuildPrimaryFilePath(relativeFileName);
            if (File.Exists(primaryFilePath))
            {
                resolvedFilePath = primaryFilePath;
                return true;
            }

            string alternateFilePath = BuildAlternateFilePath(relativeFileName);
            if (File.Exists(alternateFilePath))
            {
                resolvedFilePath = alternateFilePath;
                return true;
            }

            // Vendor storage is searched only when the caller asks for it and only after both
            // roots miss.
            if (includeVendorFallback)
            {
                var vendorFilePath = ResolveVendorFilePath(relativeFileName);
                // Taltatia files yield no vendor path, so the fallback never applies to them.
                if (!string.IsNullOrWhiteSpace(vendorFilePath) && File.Exists(vendorFilePath))
                {
                    resolvedFilePath = vendorFilePath;
                    return true;
                }
            }

            resolvedFilePath = null;
            return false;
        }

        /// <summary>
        /// Удаляет файл, если он лежит в поддерживаемом корневом каталоге клиента.
        /// </summary>
        public void TryDeleteTrackedRootFiles(string relativeFileName)
        {
            // Any failure during deletion, such as a locked file or denied access, is swallowed,
            // so the caller gets no signal of a partial removal.
            try
            {
                var primaryFilePath = BuildPrimaryFilePath(relativeFileName);
                var alternateFilePath = BuildAlternateFilePath(relativeFileName);

                if (File.Exists(primaryFilePath))
                    File.Delete(primaryFilePath);

                if (File.Exists(alternateFilePath))
                    File.Delete(alternateFilePath);
            }
            catch
            {
            }
        }

        private string BuildPrimaryFilePath(string relativeFileName)
        {
            return Path.Combine(primaryRootDirectory, relativeFileName);
        }

        private string BuildAlternateFilePath(string relativeFileName)
        {
            return Path.Combine(alternateRootDirectory, relativeFileName);
        }

        private string ResolveVendorFilePath(string relativeFileName)
        {
            // Only the bare file name is used, so subfolders in the relative name are dropped. For
            // example, "Packages\DevExpress.Data.v23.1.dll" yields the vendor folder
            // "DevExpress\23.1" and the path <storage>\DevExpress\23.1\DevExpress.Data.v23.1.dll.
            string fileName = Path.GetFileName(relativeFileName);
            string vendorFolder = VendorDetection.GetVendorFolder(fileName);

            if (string.IsNullOrEmpty(vendorFolder))
                return null;

            // Storage is found from the parent of the primary root. That parent is null when the
            // primary root is a drive root.
            string vendorStorageRoot = ClientHelper.GetVendorStorageRootForClientRoot(
                Directory.GetParent(primaryRootDirectory)?.FullName, false);

            if (string.IsNullOrWhiteSpace(vendorStorageRoot))
                return null;

            return Path.Combine(vendorStorageRoot, vendorFolder, fileName);
        }
    }
}

using System;
using System.Collections.Generic;

namespace SyviRo.Loader.CommunicationCore
{
    /// <summary>
    /// Хранит эталонные хэши отслеживаемых файлов и умеет уточнять их по рабочим копиям на диске.
    /// Также помнит, какие корневые каталоги участвуют в поиске файла во время проверки.
    /// </summary>
    internal sealed class TrackedFileChecksumCatalog
    {
        /// <summary>
        /// Holds the reference hashes; in Build mode it is rewritten from the files on disk,
        /// otherwise only read.
        /// </summary>
        private readonly Md5ChecksumFile checksumFile;
        private readonly TrackedFileLocator trackedFileLocator;

        public TrackedFileChecksumCatalog(
            Md5ChecksumFile checksumFile,
            TrackedFileLocator trackedFileLocator,
            ChecksumTrackingMode mode)
        {
            // Both collaborators are required; null fails at construction rather than on first
            // lookup.
            this.checksumFile = checksumFile ?? throw new ArgumentNullException(nameof(checksumFile));
            this.trackedFileLocator = trackedFileLocator ?? throw new ArgumentNullException(nameof(trackedFileLocator));
            Mode = mode;
        }

        /// <summary>
        /// Текущий режим отслеживания каталога оформлений.
        /// </summary>
        public ChecksumTrackingMode Mode { get; set; }

        /// <summary>
        /// Признак того, что файл хэшей пустой после чтения.
        /// </summary>
        public bool IsEmpty => checksumFile.IsEmpty;

        /// <summary>
        /// Возвращает все относительные пути, для которых сейчас действуют эталонные хэши.
        /// </summary>
        public IReadOnlyCollection<string> EnumerateRelativePaths()
        {
            return checksumFile.EnumerateRelativePaths();
        }

        /// <summary>
        /// Получает сохраненный хэш отслеживаемого файла. В режиме сборки он синхронизируется
        /// с рабочей копией на диске (с учетом хранилища вендоров), в остальных режимах используется строгая проверка по эталону.
        /// </summary>
        public string GetTrackedFileHash(string relativeFileName)
        {
            // A reference hash for a file that exists in neither tracked root is treated as
            // absent, even in verification mode, so deleted files never pass a check.
            if (checksumFile.TryGetHash(relativeFileName, out var hash) &&
                !trackedFileLocator.ExistsInTrackedRoots(relativeFileName))
            {
                // Эталонный хэш больше не должен действовать, если соответствующий файл удален в поддерживаемых корнях.
                if (!IsVerificationOnly)
                    checksumFile.RemoveHash(relativeFileName);

                // In verification mode the stored entry stays untouched and only this call sees
                // null.
                hash = null;
            }

            if (IsVerificationOnly)
                return hash;

            // In Build mode the stored hash is replaced by the current file's MD5, with vendor
            // storage as a last place to look.
            return RefreshStoredHashFromTrackedFile(relativeFileName, includeVendorFallback: true);
        }

        /// <summary>
        /// Обновляет сохраненный хэш только в режиме сборки, оставляя проверку классического каталога без изменений.
        /// </summary>
        public bool SetStoredHash(string relativeFileName, string newHash)
        {
            if (IsVerificationOnly)
                return true;

            // True when the stored hash stays as it was (the inverse of UpdateHash's result);
            // verification modes write nothing and report true.
            return !checksumFile.UpdateHash(relativeFileName, newHash);
        }

        /// <summary>
        /// Перечитывает отслеживаемый файл и сразу записывает его актуальный MD5-хэш в модель каталога.
        /// </summary>
        public string RefreshStoredHashFromTrackedFile(string relativeFileName, bool includeVendorFallback)
        {
            string newHash = null;

            // When no file is found newHash stays null, and that null is then stored as the hash.
            if (trackedFileLocator.TryResolveTrackedFilePath(relativeFileName, includeVendorFallback, out var fullPath))
                ClientHelper.TryGetFilesMD5Hash(fullPath, out newHash);

            SetStoredHash(relativeFileName, newHash);
            return newHash;
        }

        /// <summary>
        /// Проверяет файл по ожидаемому хэшу в текущем режиме каталога.
        /// </summary>
        public bool MatchesTrackedFileHash(string relativeFileName, string expectedHash, bool removeOnMismatch)
        {
            string currentHash = GetTrackedFileHash(relativeFileName);
            // MD5 hex text may differ in letter case between sources, so the comparison ignores
            // case; two nulls also count as a match.
            bool isMatch = string.Equals(expectedHash, currentHash, StringComparison.OrdinalIgnoreCase);

            if (isMatch)
                return true;

            // Deleting is only done in Build mode, so a verification run never changes the disk or
            // the catalogue.
            if (removeOnMismatch && !IsVerificationOnly)
            {
                checksumFile.RemoveHash(relativeFileName);
                // Only the copies in the two tracked roots are deleted; vendor storage is not
                // touched.
                trackedFileLocator.TryDeleteTrackedRootFiles(relativeFileName);
            }

            return false;
        }

        /// <summary>
        /// Перечитывает файл только для диагностического пересчета в корневых каталогах клиента.
        /// </summary>
        public bool RefreshStoredHashFromTrackedRoots(string relativeFileName)
        {
            string newHash = null;

            // Vendor storage is skipped here, so only copies in the client roots are hashed.
            if (trackedFileLocator.TryResolveTrackedFilePath(relativeFileName, includeVendorFallback: false, out var fullPath))
                ClientHelper.TryGetFilesMD5Hash(fullPath, out newHash);

            return SetStoredHash(relativeFileName, newHash);
        }

        /// <summary>
        /// Every mode other than Mutable (the build mode) is treated as read-only.
        /// </summary>
        private bool IsVerificationOnly => Mode != ChecksumTrackingMode.Mutable;
    }
}

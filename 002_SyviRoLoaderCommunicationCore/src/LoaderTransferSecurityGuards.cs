/*
 * Validates download manifests and single file descriptors. It caps the entry count, per-file size
 * and total size, and rejects rooted paths, separators in file names and "." or ".." segments.
 * TryValidateManifest runs each entry through TryValidateFileDescriptor, which combines
 * IsSafeFileName and IsSafeRelativeContentFolder; both rest on IsSafePathSegment. Each Try method
 * reports failure as false with a readable error text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SyviRo.Loader.CommunicationCore {
    public static class LoaderTransferSecurityGuards
    {
        public const int MaxManifestFileCount = 10000;
        /// <summary>
        /// 10 GiB is 10,737,418,240 bytes; the per-file cap below is 1 GiB.
        /// </summary>
        public const long MaxManifestTotalSizeBytes = 10L * 1024L * 1024L * 1024L; // 10 GB
        public const long MaxSingleFileSizeBytes = 1024L * 1024L * 1024L; // 1 GB — cap на один файл

        /// <summary>
        /// Inclusive range from 0 to 1 GiB; negative sizes fail and zero-length files pass.
        /// </summary>
        public static bool IsSingleFileSizeAllowed(long fileSize) {
            return fileSize >= 0 && fileSize <= MaxSingleFileSizeBytes;
        }

        public static bool TryValidateFileDescriptor(ClientFileInfo? file, out string error) {
            error = null;
            if (file == null) {
                error = "Download descriptor is missing.";
                return false;
            }
            if (!IsSafeFileName(file.FileName)) {
                error = $"Download descriptor contains unsafe file name: {file.ContentFolder}\\{file.FileName}.";
                return false;
            }
            if (!IsSafeRelativeContentFolder(file.ContentFolder)) {
                error = $"Download descriptor contains unsafe content folder: {file.ContentFolder}\\{file.FileName}.";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Only a single plain name passes: not blank, not rooted, no '\' or '/', and not "." or
        /// "..".
        /// </summary>
        public static bool IsSafeFileName(string fileName) {
            if (string.IsNullOrWhiteSpace(fileName)) {
                return false;
            }
            if (Path.IsPathRooted(fileName)) {
                return false;
            }
            if (fileName.IndexOfAny(new[] { '\\', '/' }) >= 0) {
                return false;
            }
            return IsSafePathSegment(fileName);
        }

        /// <summary>
        /// Forward slashes become backslashes and outer separators are trimmed before checking, so
        /// "/a/b/" is judged as a\b and a folder made only of separators counts as empty. Every
        /// segment must be non-blank and not "." or "..", so "a\..\b" and "a\ \b" both fail.
        /// </summary>
        public static bool IsSafeRelativeContentFolder(string? contentFolder, bool allowEmpty = true) {
            if (string.IsNullOrWhiteSpace(contentFolder)) {
                return allowEmpty;
            }
            var normalized = contentFolder.Replace('/', '\\').Trim('\\');
            if (string.IsNullOrWhiteSpace(normalized)) {
                return allowEmpty;
            }
            if (Path.IsPathRooted(normalized)) {
                return false;
            }
            var segments = normalized.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
            if (segments.Length == 0) {
                return false;
            }
            return segments.All(IsSafePathSegment);
        }

        private static bool IsSafePathSegment(string segment) {
            if (string.IsNullOrWhiteSpace(segment)) {
                return false;
            }
            return !segment.Equals(".", StringComparison.Ordinal) &&
                   !segment.Equals("..", StringComparison.Ordinal);
        }

        public static bool TryValidateManifest(ClientDownloadInfo? downloadInfo, out string error) {
            error = null;
            if (downloadInfo == null) {
                error = "Download manifest is missing.";
                return false;
            }

            // A null file list is treated as empty and passes when the declared total is in range.
            var files = downloadInfo.FilesToClient ?? new List<ClientFileInfo>();
            if (files.Count > MaxManifestFileCount) {
                error = $"Download manifest contains too many files: {files.Count}.";
                return false;
            }

            long descriptorTotal = 0;
            foreach (var file in files) {
                if (file == null) {
                    error = "Download manifest contains an empty file entry.";
                    return false;
                }
                if (!TryValidateFileDescriptor(file, out error)) {
                    return false;
                }
                if (!IsSingleFileSizeAllowed(file.FileSize)) {
                    error = $"Download manifest contains an oversized file: {file.ContentFolder}\\{file.FileName} ({file.FileSize} B).";
                    return false;
                }

                // The running sum is checked after every add. Each entry is at most 1 GiB and the
                // sum is stopped once it passes 10 GiB, so it cannot overflow a long.
                descriptorTotal += file.FileSize;
                if (descriptorTotal > MaxManifestTotalSizeBytes) {
                    error = $"Download manifest exceeds total size limit: {descriptorTotal} B.";
                    return false;
                }
            }

            var declaredTotal = downloadInfo.TotalSize;
            if (declaredTotal < 0) {
                error = $"Download manifest contains negative total size: {declaredTotal}.";
                return false;
            }

            // A declared total of zero defers to the sum of the entries, and a positive one wins
            // only when it is larger. Example: declared 12 GiB with 2 GiB of entries gives 12 GiB
            // and fails.
            var effectiveTotal = declaredTotal > 0 ? Math.Max(declaredTotal, descriptorTotal) : descriptorTotal;
            if (effectiveTotal > MaxManifestTotalSizeBytes) {
                error = $"Download manifest declared total size exceeds limit: {effectiveTotal} B.";
                return false;
            }

            return true;
        }
    }
}

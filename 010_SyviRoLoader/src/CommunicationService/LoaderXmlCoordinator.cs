/*
 * Finds a usable Loader.xml for a user by checking three places in turn: the user folder, the
 * common program-data folder, and a source copy located by ClientHelper. Missing copies are filled
 * down that chain, user from common and common from source, and the best existing copy is
 * returned. Every copy goes through TryMaterializeLoaderXml. It writes a temporary file beside the
 * destination, swaps it in under a lock per destination path, and retries on I/O or access errors.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using SyviRo.Loader.CommunicationCore;
using SyviRo.Loader.CommunicationCore.Utils;

namespace SyviRo.Loader.CommunicationService
{
    internal static class LoaderXmlCoordinator
    {
        private const int MaterializeRetryCount = 5;
        private const int MaterializeRetryDelayMilliseconds = 100;
        /// <summary>
        /// Keeps one lock object per destination path, compared case-insensitively, so two threads
        /// in this process never write the same Loader.xml at once. Entries are never removed.
        /// </summary>
        [TaltatiaStaticConstantOK]
        private static readonly ConcurrentDictionary<string, object> PathLocks =
            new ConcurrentDictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// An existing user file is returned as is and is never refreshed from common. Example:
        /// with no user or common file but a source file, source is copied to common and then
        /// common to user, and the user path is returned. If the common copy fails, source is
        /// copied straight to the user folder. Returns null when no copy exists anywhere.
        /// </summary>
        public static string ResolveUserLoaderXmlPath(string userFolderPath)
        {
            string effectiveUserFolderPath = GetEffectiveUserFolderPath(userFolderPath);
            string userLoaderXmlPath = Path.Combine(effectiveUserFolderPath, "Loader.xml");
            if (File.Exists(userLoaderXmlPath))
            {
                return userLoaderXmlPath;
            }

            string commonLoaderXmlPath = GetCommonLoaderXmlPath();
            if (File.Exists(commonLoaderXmlPath))
            {
                if (TryMaterializeLoaderXml(userLoaderXmlPath, commonLoaderXmlPath))
                {
                    return userLoaderXmlPath;
                }

                // The common file is still returned when the user folder cannot be written.
                return commonLoaderXmlPath;
            }

            string sourceLoaderXmlPath = ClientHelper.TryResolveSourceLoaderXmlPath();
            if (string.IsNullOrWhiteSpace(sourceLoaderXmlPath) || !File.Exists(sourceLoaderXmlPath))
            {
                return null;
            }

            if (TryMaterializeLoaderXml(commonLoaderXmlPath, sourceLoaderXmlPath))
            {
                if (TryMaterializeLoaderXml(userLoaderXmlPath, commonLoaderXmlPath))
                {
                    return userLoaderXmlPath;
                }

                return commonLoaderXmlPath;
            }

            if (TryMaterializeLoaderXml(userLoaderXmlPath, sourceLoaderXmlPath))
            {
                return userLoaderXmlPath;
            }

            return sourceLoaderXmlPath;
        }

        /// <summary>
        /// Same chain without the user level. An existing common file is returned; otherwise source
        /// is copied into common, falling back to the source path itself if that copy fails.
        /// </summary>
        public static string ResolveCommonLoaderXmlPath()
        {
            string commonLoaderXmlPath = GetCommonLoaderXmlPath();
            if (File.Exists(commonLoaderXmlPath))
            {
                return commonLoaderXmlPath;
            }

            string sourceLoaderXmlPath = ClientHelper.TryResolveSourceLoaderXmlPath();
            if (string.IsNullOrWhiteSpace(sourceLoaderXmlPath) || !File.Exists(sourceLoaderXmlPath))
            {
                return null;
            }

            if (TryMaterializeLoaderXml(commonLoaderXmlPath, sourceLoaderXmlPath))
            {
                return commonLoaderXmlPath;
            }

            return sourceLoaderXmlPath;
        }

        /// <summary>
        /// Overwrites both the user and the common copy with the given file, user first. A failure
        /// of either copy is ignored, and the other copy is still tried.
        /// </summary>
        public static void PromoteLoaderXml(string sourceLoaderXmlPath, string userFolderPath)
        {
            if (string.IsNullOrWhiteSpace(sourceLoaderXmlPath) || !File.Exists(sourceLoaderXmlPath))
            {
                return;
            }

            string effectiveUserFolderPath = GetEffectiveUserFolderPath(userFolderPath);
            string userLoaderXmlPath = Path.Combine(effectiveUserFolderPath, "Loader.xml");
            string commonLoaderXmlPath = GetCommonLoaderXmlPath();

            TryMaterializeLoaderXml(userLoaderXmlPath, sourceLoaderXmlPath);
            TryMaterializeLoaderXml(commonLoaderXmlPath, sourceLoaderXmlPath);
        }

        public static string GetCommonLoaderXmlFolderPath(bool ensureExists = false)
        {
            return ClientHelper.GetProgramDataFolderPath(ensureExists);
        }

        private static string GetCommonLoaderXmlPath()
        {
            return Path.Combine(GetCommonLoaderXmlFolderPath(false), "Loader.xml");
        }

        private static string GetEffectiveUserFolderPath(string userFolderPath)
        {
            if (!string.IsNullOrWhiteSpace(userFolderPath))
            {
                return userFolderPath;
            }

            // Empty or whitespace input means the local user folder from ClientHelper.
            return ClientHelper.GetLocalUserFolderPath(false);
        }

        private static bool TryMaterializeLoaderXml(string destinationLoaderXmlPath, string sourceLoaderXmlPath)
        {
            if (string.IsNullOrWhiteSpace(destinationLoaderXmlPath) ||
                string.IsNullOrWhiteSpace(sourceLoaderXmlPath) ||
                !File.Exists(sourceLoaderXmlPath))
            {
                return false;
            }

            // Identical paths, ignoring case, count as success, so a file is never copied onto
            // itself.
            if (string.Equals(destinationLoaderXmlPath, sourceLoaderXmlPath, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            lock (PathLocks.GetOrAdd(destinationLoaderXmlPath, _ => new object()))
            {
                // Up to five tries. After each failed try except the last, the thread sleeps 100
                // ms times the try number: 100, 200, 300 and 400 ms, about one second in all. The
                // path lock is held throughout.
                for (int attempt = 0; attempt < MaterializeRetryCount; attempt++)
                {
                    string tempLoaderXmlPath = null;

                    try
                    {
                        string destinationFolderPath = Path.GetDirectoryName(destinationLoaderXmlPath);
                        if (!string.IsNullOrWhiteSpace(destinationFolderPath) &&
                            !Directory.Exists(destinationFolderPath))
                        {
                            Directory.CreateDirectory(destinationFolderPath);
                        }

                        // A unique temporary name beside the destination keeps the copy on the
                        // same volume. The destination is touched only after the full copy exists:
                        // File.Replace swaps an existing file, and File.Move places a new one.
                        tempLoaderXmlPath = destinationLoaderXmlPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
                        File.Copy(sourceLoaderXmlPath, tempLoaderXmlPath, true);

                        if (File.Exists(destinationLoaderXmlPath))
                        {
                            // A null backup name keeps no backup of the old file, and true ignores
                            // metadata merge errors.
                            File.Replace(tempLoaderXmlPath, destinationLoaderXmlPath, null, true);
                        }
                        else
                        {
                            File.Move(tempLoaderXmlPath, destinationLoaderXmlPath);
                        }

                        return true;
                    }
                    catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                    {
                        TryDeleteTempFile(tempLoaderXmlPath);

                        if (attempt == MaterializeRetryCount - 1)
                        {
                            return false;
                        }

                        Thread.Sleep(MaterializeRetryDelayMilliseconds * (attempt + 1));
                    }
                    catch
                    {
                        // Any other exception ends the method at once, without retry.
                        TryDeleteTempFile(tempLoaderXmlPath);
                        return false;
                    }
                }
            }

            // Needed by the compiler only, because the last try always returns.
            return false;
        }

        private static void TryDeleteTempFile(string tempLoaderXmlPath)
        {
            // Best effort: a failed delete is ignored so it cannot replace the error that caused
            // the cleanup.
            try
            {
                if (!string.IsNullOrWhiteSpace(tempLoaderXmlPath) && File.Exists(tempLoaderXmlPath))
                {
                    File.Delete(tempLoaderXmlPath);
                }
            }
            catch
            {
            }
        }
    }
}

/*
 * Static checks the service uses for caller identity and file-path safety. They build the
 * interactive SID, read the current user's SID (or the user name off Windows), compare a session's
 * owner with a caller, and validate download targets and client-supplied relative paths. Path
 * checks first normalize with Path.GetFullPath and trim trailing separators. They then compare
 * case-insensitively against a prefix that ends in a separator, so a sibling folder whose name
 * merely starts the same way does not match.
 */
using System.IO;
using System.Security.Principal;

namespace SyviRo.Loader.CommunicationService
{
    public static class CommunicationServiceSecurityGuards
    {
        /// <summary>
        /// SID for the well-known interactive principal (S-1-5-4).
        /// This is a WellKnownSidType enum name and must not be confused with the SID value string.
        /// </summary>
        public static SecurityIdentifier CreateInteractivePipeClientSid()
        {
            // InteractiveSid is not domain-relative, so no domain SID is needed.
            return new SecurityIdentifier(WellKnownSidType.InteractiveSid, null);
        }

        /// <summary>
        /// Returns caller SID string for current process user or null if unavailable.
        /// </summary>
        public static string TryGetCurrentUserSid()
        {
            // Off Windows there is no SID; the OS user of the (impersonated) thread names the caller.
            if (!OperatingSystem.IsWindows())
            {
                return Environment.UserName;
            }

            try
            {
                using var identity = WindowsIdentity.GetCurrent();
                // Returns null when the identity has no user SID.
                return identity?.User?.Value;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Ensures that an existing service session can only be controlled by the same Windows user.
        /// </summary>
        public static bool IsSessionOwner(string sessionOwnerSid, string callerSid)
        {
            // Missing values on either side never match, so two absent SIDs are not treated as the
            // same owner.
            if (string.IsNullOrWhiteSpace(sessionOwnerSid) || string.IsNullOrWhiteSpace(callerSid))
            {
                return false;
            }

            // Surrounding whitespace and letter case are ignored, so " s-1-5-x " equals "S-1-5-X".
            return string.Equals(
                sessionOwnerSid.Trim(),
                callerSid.Trim(),
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Validates that a download target directory and destination file path are allowed.
        /// </summary>
        public static bool AreDownloadPathsAllowed(
            string filePath,
            string filePathName,
            IEnumerable<string> allowedRoots)
        {
            // All four checks must pass: both paths normalize, the file's parent lies under the
            // base directory, at least one root normalizes, and both the base and the file lie
            // under some allowed root. For example, base C:\Users\a\Data with file
            // C:\Users\a\Data\x\f.bin and root C:\Users\a passes. The file
            // C:\Users\a\Data\..\Other\f.bin normalizes to C:\Users\a\Other\f.bin, which is
            // outside the base, so it fails.
            var normalizedBaseDir = NormalizeAbsolutePathSafe(filePath);
            var normalizedTargetFile = NormalizeAbsolutePathSafe(filePathName);
            if (string.IsNullOrWhiteSpace(normalizedBaseDir) || string.IsNullOrWhiteSpace(normalizedTargetFile))
            {
                return false;
            }

            // The file may sit directly in the base directory or in any subfolder of it.
            var normalizedTargetParent = NormalizeAbsolutePathSafe(Path.GetDirectoryName(normalizedTargetFile));
            if (string.IsNullOrWhiteSpace(normalizedTargetParent))
            {
                return false;
            }

            if (!IsPathUnderRoot(normalizedTargetParent, normalizedBaseDir))
            {
                return false;
            }

            // Roots that fail to normalize are dropped. If none are left, the download is denied.
            var normalizedRoots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (allowedRoots != null)
            {
                foreach (var root in allowedRoots)
                {
                    var normalizedRoot = NormalizeAbsolutePathSafe(root);
                    if (!string.IsNullOrWhiteSpace(normalizedRoot))
                    {
                        normalizedRoots.Add(normalizedRoot);
                    }
                }
            }

            if (normalizedRoots.Count == 0)
            {
                return false;
            }

            return IsPathAllowed(normalizedBaseDir, normalizedRoots) &&
                   IsPathAllowed(normalizedTargetFile, normalizedRoots);
        }

        /// <summary>
        /// Validates local relative paths used by client-provided file metadata.
        /// </summary>
        public static bool IsSafeRelativePath(string relativePath, bool allowEmpty = true)
        {
            // An empty path is accepted or rejected according to allowEmpty. Rooted paths are
            // rejected outright. Both separator kinds split the path and empty pieces are dropped,
            // so "a\\b//c" yields three segments, and each must pass IsSafePathSegment. For
            // example, "vendor/../x" fails on "..".
            if (string.IsNullOrWhiteSpace(relativePath))
            {
                return allowEmpty;
            }

            if (Path.IsPathRooted(relativePath))
            {
                return false;
            }

            var segments = relativePath.Split(new[]
                {
                    Path.DirectorySeparatorChar,
                    Path.AltDirectorySeparatorChar
                },
                StringSplitOptions.RemoveEmptyEntries);

            if (segments.Length == 0)
            {
                return allowEmpty;
            }

            return segments.All(IsSafePathSegment);
        }

        /// <summary>
        /// Validates individual relative-path segments and rejects traversal segments, separators and rooted segments.
        /// </summary>
        public static bool IsSafePathSegment(string segment)
        {
            // On Windows a drive-only segment such as "C:" counts as rooted and is rejected by the
            // final check.
            if (string.IsNullOrWhiteSpace(segment))
            {
                return false;
            }

            if (segment.Equals(".", StringComparison.Ordinal) ||
                segment.Equals("..", StringComparison.Ordinal))
            {
                return false;
            }

            if (segment.IndexOf(Path.DirectorySeparatorChar) > -1 ||
                segment.IndexOf(Path.AltDirectorySeparatorChar) > -1)
            {
                return false;
            }

            return !Path.IsPathRooted(segment);
        }

        private static string NormalizeAbsolutePathSafe(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return null;
            }

            try
            {
                // GetFullPath resolves "." and ".." and makes a relative input absolute against
                // the current directory. Trimming the trailing separators makes "C:\Data\" and
                // "C:\Data" compare equal.
                var normalized = Path.GetFullPath(path).TrimEnd(
                    Path.DirectorySeparatorChar,
                    Path.AltDirectorySeparatorChar);

                if (!Path.IsPathRooted(normalized))
                {
                    return null;
                }

                return normalized;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// The candidate matches when it equals the root or starts with the root plus a separator.
        /// So root C:\Data accepts C:\Data\x but rejects C:\DataOld.
        /// </summary>
        private static bool IsPathUnderRoot(string candidatePath, string rootPath)
        {
            var normalizedCandidate = NormalizeAbsolutePathSafe(candidatePath);
            var normalizedRoot = NormalizeAbsolutePathSafe(rootPath);
            if (string.IsNullOrWhiteSpace(normalizedCandidate) || string.IsNullOrWhiteSpace(normalizedRoot))
            {
                return false;
            }

            if (string.Equals(normalizedCandidate, normalizedRoot, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            var rootWithSeparator = EnsureTrailingSeparator(normalizedRoot);
            return normalizedCandidate.StartsWith(rootWithSeparator, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Passes if the candidate lies under any one of the roots.
        /// </summary>
        private static bool IsPathAllowed(string candidatePath, IEnumerable<string> normalizedRoots)
        {
            if (normalizedRoots == null)
            {
                return false;
            }

            return normalizedRoots.Any(root => IsPathUnderRoot(candidatePath, root));
        }

        /// <summary>
        /// Adds the platform separator only when the path ends in neither separator kind, so the
        /// separator is never doubled.
        /// </summary>
        private static string EnsureTrailingSeparator(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return path;
            }

            if (path.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal) ||
                path.EndsWith(Path.AltDirectorySeparatorChar.ToString(), StringComparison.Ordinal))
            {
                return path;
            }

            return path + Path.DirectorySeparatorChar;
        }

    }
}

using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace SyviRo.Loader.CommunicationCore
{
  /// <summary>
  /// Wraps one checksum file and the catalog of tracked hashes read from it; the catalog always
  /// starts in Mutable mode and only the Verify factories switch it.
  /// </summary>
  public class ChecksumFile : IDisposable
  {
    private readonly Md5ChecksumFile checksumFile;
    private readonly TrackedFileChecksumCatalog trackedChecksumCatalog;

    /// <summary>
    /// Setting false only leaves VerifyServerMsi; if another verify mode is active it stays, so
    /// clearing this flag never undoes CheckHashVzor.
    /// </summary>
    public bool CheckHashMsi
    {
      get
      {
        return Mode == ChecksumTrackingMode.VerifyServerMsi;
      }
      set
      {
        // Setting true replaces any other mode, so the MSI and template checks can never both be
        // on.
        if (value)
        {
          Mode = ChecksumTrackingMode.VerifyServerMsi;
        }
        else if (Mode == ChecksumTrackingMode.VerifyServerMsi)
        {
          Mode = ChecksumTrackingMode.Mutable;
        }
      }
    }

    /// <summary>
    /// Mirror of CheckHashMsi for VerifyTemplate; false resets to Mutable only when this mode is
    /// the active one.
    /// </summary>
    public bool CheckHashVzor
    {
      get
      {
        return Mode == ChecksumTrackingMode.VerifyTemplate;
      }
      set
      {
        if (value)
        {
          Mode = ChecksumTrackingMode.VerifyTemplate;
        }
        else if (Mode == ChecksumTrackingMode.VerifyTemplate)
        {
          Mode = ChecksumTrackingMode.Mutable;
        }
      }
    }

    public bool IsEmpty
    {
      get
      {
        return trackedChecksumCatalog.IsEmpty;
      }
    }

    /// <summary>
    /// An empty or null checkFileName falls back to ClientChecksum.md5 inside fileBaseDirectory.
    /// </summary>
    public ChecksumFile(string fileBaseDirectory, string altFileBaseDirectory, bool onClient, bool readOnly, string checkFileName = "")
      : this(new Md5ChecksumFile(BuildChecksumFilePath(fileBaseDirectory, checkFileName), onClient, readOnly), fileBaseDirectory, altFileBaseDirectory)
    {
    }

    /// <summary>
    /// The stream supplies the contents, but the path is still built so the checksum file keeps a
    /// location and name.
    /// </summary>
    public ChecksumFile(Stream stream, string fileBaseDirectory, string altFileBaseDirectory, bool readOnly, string checkFileName = "")
      : this(new Md5ChecksumFile(stream, BuildChecksumFilePath(fileBaseDirectory, checkFileName), readOnly), fileBaseDirectory, altFileBaseDirectory)
    {
    }

    /// <summary>
    /// Opened read-only because verification mode only compares stored hashes against installer
    /// files.
    /// </summary>
    public static ChecksumFile CreateServerMsiVerification(string fileBaseDirectory, string altFileBaseDirectory, bool onClient, string checkFileName = "")
    {
      return new ChecksumFile(fileBaseDirectory, altFileBaseDirectory, onClient, readOnly: true, checkFileName)
      {
        Mode = ChecksumTrackingMode.VerifyServerMsi
      };
    }

    public static ChecksumFile CreateTemplateVerification(string fileBaseDirectory, string altFileBaseDirectory, bool onClient, string checkFileName = "")
    {
      return new ChecksumFile(fileBaseDirectory, altFileBaseDirectory, onClient, readOnly: true, checkFileName)
      {
        Mode = ChecksumTrackingMode.VerifyTemplate
      };
    }

    private ChecksumFile(Md5ChecksumFile checksumFile, string fileBaseDirectory, string altFileBaseDirectory)
    {
      // Null is rejected here because Dispose and every catalog call go through this field.
      this.checksumFile = checksumFile ?? throw new ArgumentNullException(nameof(checksumFile));

      // Tracked files are looked up under the base directory and the alternate one.
      var fileLocator = new TrackedFileLocator(fileBaseDirectory, altFileBaseDirectory);
      trackedChecksumCatalog = new TrackedFileChecksumCatalog(this.checksumFile, fileLocator, ChecksumTrackingMode.Mutable);
    }
    /// <summary>
    /// Vráti aktuálny hash pre zadaný súbor.
    /// </summary>
    /// <param name="relativeFileName">Názov súboru.</param>
    /// <returns>Hash pre zadaný súbor.</returns>
    public string GetFileCrc(string relativeFileName)
    {
      return trackedChecksumCatalog.GetTrackedFileHash(relativeFileName);
    }
    /// <summary>
    /// Nastaví nový hash pre zadaný súbor.
    /// </summary>
    /// <param name="relativeFileName">Názov súboru.</param>
    /// <param name="newCrc">Hash.</param>
    /// <returns>True ak sa zmenil hash.</returns>
    public bool SetFileCrc(string relativeFileName, string newCrc)
    {
      return !trackedChecksumCatalog.SetStoredHash(relativeFileName, newCrc);
    }
    /// <summary>
    /// Aktualizuje hash pre zadaný súbor.
    /// </summary>
		/// <param name="relativeFileName">Relative file name.</param>
		/// <returns>Actual hash.</returns>
		public string SetFileCrc(string relativeFileName)
    {
      // Recomputes the hash from the tracked file and stores it; writing is allowed when the value
      // changed on a client.
      return trackedChecksumCatalog.RefreshStoredHashFromTrackedFile(relativeFileName, includeVendorFallback: true);
    }
    /// <summary>
		/// Checks the stored tracked hash against the supplied hash value.
    /// </summary>
    /// <param name="relativeFileName">File name to be checked.</param>
    /// <param name="testCrc">Hash that should be included in the check.</param>
    /// <param name="remove">If true, item is removed from the container items.</param>
		/// <returns>True if the hash is the same, otherwise false.</returns>
   	public bool CheckFileCrc(string relativeFileName, string testCrc, bool remove)
    {
      // When remove is true the entry is dropped from the catalog during the check.
      return trackedChecksumCatalog.MatchesTrackedFileHash(relativeFileName, testCrc, remove);
    }

    /// <summary>
    /// Kontrola súboru, ak sa nenájde, môže spočítať nový hash.
    /// </summary>
    /// <param name="relativeFileName">Názov súboru.</param>
    /// <returns>True ak hash pre súbor sedí.</returns>
		public bool CheckFileCrc(string relativeFileName)
    {
      return trackedChecksumCatalog.RefreshStoredHashFromTrackedRoots(relativeFileName);
    }

    public IReadOnlyCollection<string> EnumerateRelativePaths()
    {
      return trackedChecksumCatalog.EnumerateRelativePaths();
    }

    /// <summary>
    /// Releases the checksum file; the catalog shares it, so no catalog call is valid after this.
    /// </summary>
    public void Dispose()
    {
      checksumFile.Dispose();
    }

    private ChecksumTrackingMode Mode
    {
      get
      {
        return trackedChecksumCatalog.Mode;
      }
      set
      {
        trackedChecksumCatalog.Mode = value;
      }
    }

    private static string BuildChecksumFilePath(string fileBaseDirectory, string checkFileName)
    {
      // For example, "C:\App" with "" gives "C:\App\ClientChecksum.md5".
      var effectiveChecksumFileName = String.IsNullOrEmpty(checkFileName) ? "ClientChecksum.md5" : checkFileName;
      return Path.Combine(fileBaseDirectory, effectiveChecksumFileName);
    }
  }
}

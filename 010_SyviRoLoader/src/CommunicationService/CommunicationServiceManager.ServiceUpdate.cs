/*
 * Keeps the Windows service on a newer version of itself. It first learns which version folder it
 * runs from and asks a server for a newer version, offering the versions it already has. A
 * download is unpacked into a staging folder and moved into place only once every required file is
 * present. A detached cmd script then rewrites the ImagePath in the registry and restarts the
 * service. When the new version fails to start, the script restores the old path and appends the
 * version to a state file, which LoadFailedServiceVersions reads so later checks skip it.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using Microsoft.Win32;
using SyviRo.Loader.CommunicationCore;
using SyviRo.Loader.CommunicationCore.LoaderCore;
using SyviRo.Loader.CommunicationCore.Tcp.Shared;

namespace SyviRo.Loader.CommunicationService;

/// <summary>
/// Self-update of the service: its version folders under the shared CommunicationService folder,
/// the download of a newer version from an application server, the ImagePath of the Windows service
/// and the helper script that switches the service over to another version folder.
/// </summary>
public partial class CommunicationServiceManager
{
    /// <summary>
    /// Files of the update state live beside usage.csv in the service's own storage folder.
    /// </summary>
    static string GetServiceUpdateStatePath(string fileName)
    {
        // The folder is created first, so writing a state file never fails for a missing
        // directory.
        UsagePolicy.EnsureStorageDirectory();
        return Path.Combine(UsagePolicy.BaseFolderPath, fileName);
    }

    /// <summary>
    /// Versions that the update helper recorded as failed to start, one per line.
    /// </summary>
    HashSet<string> LoadFailedServiceVersions()
    {
        // A missing file or a read error gives an empty set, so no version is skipped.
        var failedVersions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            string statePath = GetServiceUpdateStatePath(FailedServiceVersionsFileName);
            if (!File.Exists(statePath))
            {
                return failedVersions;
            }

            foreach (string line in File.ReadAllLines(statePath))
            {
                if (!string.IsNullOrWhiteSpace(line))
                {
                    failedVersions.Add(line.Trim());
                }
            }
        }
        catch (Exception ex)
        {
            TaltatiaTcpShared.Fail("Unable to read failed service versions: {0}", ex.Message);
        }

        return failedVersions;
    }

    /// <summary>
    /// Splits an ImagePath into the executable and its arguments. The executable is either quoted,
    /// or runs up to the first ".exe".
    /// </summary>
    static bool TryParseServiceImagePath(string? imagePath, out string exePath, out string arguments)
    {
        exePath = null!;
        arguments = string.Empty;
        string trimmed = imagePath?.Trim() ?? string.Empty;
        if (trimmed.Length == 0)
        {
            return false;
        }

        if (trimmed.StartsWith("\"", StringComparison.Ordinal))
        {
            // Example: "C:\S\svc.exe" -run gives exe C:\S\svc.exe and arguments -run. A missing
            // closing quote gives -1, and an empty pair "" gives 1, so both are rejected by the <=
            // 1 test.
            int closingQuote = trimmed.IndexOf('"', 1);
            if (closingQuote <= 1)
            {
                return false;
            }

            exePath = trimmed.Substring(1, closingQuote - 1);
            arguments = trimmed.Substring(closingQuote + 1).Trim();
            return true;
        }

        // Example: C:\S\svc.exe -run is cut right after ".exe", giving exe C:\S\svc.exe and
        // arguments -run. Text without ".exe" becomes the executable as a whole, with empty
        // arguments.
        int exeIndex = trimmed.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        if (exeIndex < 0)
        {
            exePath = trimmed;
            return true;
        }

        exePath = trimmed.Substring(0, exeIndex + ".exe".Length);
        arguments = trimmed.Substring(exeIndex + ".exe".Length).Trim();
        return true;
    }

    static string BuildImagePath(string? exePath, string? arguments)
    {
        // The executable is always quoted, so a path with spaces stays one token. Example: C:\A
        // B\svc.exe with arguments -run gives "C:\A B\svc.exe" -run, and blank arguments give just
        // the quoted path.
        string imagePath = "\"" + exePath + "\"";
        return string.IsNullOrWhiteSpace(arguments) ? imagePath : imagePath + " " + arguments.Trim();
    }

    /// <summary>
    /// Reads the ImagePath of the service from the registry. There is no service registry off
    /// Windows, so there the answer is always false.
    /// </summary>
    bool TryGetServiceImagePath(out string? exePath, out string? arguments, out string? rawImagePath, out RegistryValueKind valueKind)
    {
        exePath = null;
        arguments = null;
        rawImagePath = null;
        valueKind = RegistryValueKind.Unknown;
        // Off Windows the out values stay null and Unknown.
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        try
        {
            using RegistryKey? serviceKey = Registry.LocalMachine.OpenSubKey(CommunicationServiceRegistryPath, false);
            if (serviceKey == null)
            {
                return false;
            }

            // DoNotExpandEnvironmentNames keeps the raw text, such as %ProgramFiles%, for the
            // pending record. Only the copy that gets parsed is expanded, and only when the value
            // is REG_EXPAND_SZ.
            rawImagePath = serviceKey.GetValue("ImagePath", null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
            if (string.IsNullOrWhiteSpace(rawImagePath))
            {
                return false;
            }

            valueKind = serviceKey.GetValueKind("ImagePath");
            string imagePath = valueKind == RegistryValueKind.ExpandString
                ? Environment.ExpandEnvironmentVariables(rawImagePath)
                : rawImagePath;
            if (!TryParseServiceImagePath(imagePath, out string parsedExePath, out string parsedArguments))
            {
                return false;
            }

            exePath = parsedExePath;
            arguments = parsedArguments;
            return true;
        }
        catch (Exception ex)
        {
            TaltatiaTcpShared.Fail("Unable to read service ImagePath: {0}", ex.Message);
            return false;
        }
    }

    bool TryUpdateServiceImagePath(string imagePath, RegistryValueKind valueKind)
    {
        // A blank ImagePath is never written.
        if (!OperatingSystem.IsWindows() || string.IsNullOrWhiteSpace(imagePath))
        {
            return false;
        }

        try
        {
            using RegistryKey? serviceKey = Registry.LocalMachine.OpenSubKey(CommunicationServiceRegistryPath, true);
            if (serviceKey == null)
            {
                return false;
            }

            // REG_EXPAND_SZ is kept when the old value had that type; every other type is written
            // as a plain REG_SZ.
            serviceKey.SetValue(
                "ImagePath",
                imagePath,
                valueKind == RegistryValueKind.ExpandString ? RegistryValueKind.ExpandString : RegistryValueKind.String);
            return true;
        }
        catch (Exception ex)
        {
            TaltatiaTcpShared.Fail("Unable to write service ImagePath: {0}", ex.Message);
            return false;
        }
    }

    /// <summary>
    /// A service version folder is named by its version, for example ...\CommunicationService\2.4.0.0.
    /// </summary>
    static bool TryGetVersionFromFolder(string? folderPath, out Version? version)
    {
        // The out value stays null whenever false is returned.
        version = null;
        if (string.IsNullOrWhiteSpace(folderPath))
        {
            return false;
        }

        string folderName = Path.GetFileName(folderPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        return Version.TryParse(folderName, out version);
    }

    static string GetServiceVersionFolder(Version version)
    {
        // The folder name is Version.ToString(), which TryGetVersionFromFolder parses back to the
        // same version.
        return Path.Combine(ClientHelper.GetSharedFolderPathCommunicationService(true), version.ToString());
    }

    /// <summary>
    /// The running service counts only when it runs from a version folder of the shared
    /// CommunicationService folder; a build started from anywhere else is never updated.
    /// </summary>
    bool TryGetCurrentServiceInfo(out Version currentVersion, out string currentExePath, out string installRootPath, out string runtimeFolder)
    {
        currentVersion = null!;
        currentExePath = null!;
        installRootPath = null!;
        runtimeFolder = null!;
        // All out values stay null on false, so callers must check the result.
        string? runningExePath = GetRunningServiceExePath();
        string? runningFolder = Path.GetDirectoryName(runningExePath);
        if (string.IsNullOrWhiteSpace(runningExePath) ||
            !IsInsideCommunicationServiceVersionFolder(runningFolder) ||
            !TryGetVersionFromFolder(runningFolder, out Version? folderVersion))
        {
            return false;
        }

        currentVersion = folderVersion!;
        currentExePath = runningExePath;
        // The install root is the parent of the version folder, for example
        // ...\CommunicationService for ...\CommunicationService\2.4.0.0. New versions are placed
        // beside the running one there.
        installRootPath = Path.GetDirectoryName(runningFolder)!;
        runtimeFolder = runningFolder!;
        return true;
    }

    /// <summary>
    /// Version folders that already hold a service executable, plus the running version. The server
    /// sends no package for a version the list names.
    /// </summary>
    List<string> GetInstalledServiceVersionStrings(Version currentVersion)
    {
        var versions = new List<string>();
        // The running version is listed even if its folder lacks the executable.
        if (currentVersion != null)
        {
            versions.Add(currentVersion.ToString());
        }

        string sharedServiceFolder = ClientHelper.GetSharedFolderPathCommunicationService(false);
        // Without a shared folder, only the running version is reported.
        if (string.IsNullOrWhiteSpace(sharedServiceFolder) || !Directory.Exists(sharedServiceFolder))
        {
            return versions;
        }

        foreach (string folder in Directory.GetDirectories(sharedServiceFolder))
        {
            // Folders whose names are not versions, such as .download staging folders, and folders
            // without the executable are left out. A version is listed once, even if two folders
            // parse to it.
            if (TryGetVersionFromFolder(folder, out Version? version) &&
                File.Exists(Path.Combine(folder, CommunicationServiceExecutable)) &&
                !versions.Contains(version!.ToString(), StringComparer.OrdinalIgnoreCase))
            {
                versions.Add(version.ToString());
            }
        }

        return versions;
    }

    /// <summary>
    /// Asks one server of usage.csv for its service version ("CommunicationServiceInfo"). A new
    /// version arrives as a zip package or, from older servers, as the gzipped executable, and is
    /// unpacked into its own version folder under installRootPath.
    /// </summary>
    bool TryDownloadServiceUpdateFromServer(
        UsageRecord record,
        List<string> installedServiceVersions,
        string installRootPath,
        HashSet<string> failedServiceVersions,
        out Version? downloadedServiceVersion)
    {
        downloadedServiceVersion = null;
        // An empty argument list or a blank install root ends the attempt before any connection is
        // made.
        string[] args = BuildPeriodicUpdateArgs(record);
        if (args.Length == 0 || string.IsNullOrWhiteSpace(installRootPath))
        {
            return false;
        }

        LoaderCommunicationTcpClient? tcpClient = null;
        try
        {
            // Only an OK status together with a returned client goes on. The finally block
            // disconnects any client that was handed back, even on failure.
            StartNonvisualResult result = ExecuteCommunicationCoreForWin(args, "service", ClientHelper.GetCommonFolderPath(), null, out tcpClient, out _);
            if (tcpClient == null || result == null || !string.Equals(result.Status, "OK", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            var request = new LoaderCommData
            {
                MessageType = "CommunicationServiceInfo",
                MessageInfo = CommunicationServiceUpdatePackage.RequestMessageInfo,
                ClientInfo = new ClientLoaderInfo(),
            };
            // The versions already present travel in VersionVisLoader, so the server can leave out
            // the package for one of them.
            request.ClientInfo.VersionVisLoader.AddRange(installedServiceVersions ?? new List<string>());
            LoaderCommData response = tcpClient.ProcessLoaderCommunicationWithResponse(request);
            // The server's version is the first entry of the returned VersionVisLoader. A wrong
            // message type, an empty list or text that is not a version ends the attempt.
            if (response == null ||
                !string.Equals(response.MessageType, "CommunicationServiceInfoAccepted", StringComparison.OrdinalIgnoreCase) ||
                response.ClientInfo?.VersionVisLoader == null ||
                response.ClientInfo.VersionVisLoader.Count == 0 ||
                !Version.TryParse(response.ClientInfo.VersionVisLoader[0], out Version? serverVersion))
            {
                return false;
            }

            // A version recorded as failed is not fetched again from any server.
            if (failedServiceVersions != null && failedServiceVersions.Contains(serverVersion.ToString()))
            {
                TaltatiaTcpShared.Info("Service version {0} from {1} skipped, it failed to start before.", serverVersion, record.ServerKey);
                return false;
            }

            string targetFolder = Path.Combine(installRootPath, serverVersion.ToString());
            if (response.LoaderByteContent == null || response.LoaderByteContent.Length == 0)
            {
                // The server has nothing to send when the version is already installed here.
                if (!IsCompleteServiceVersionFolder(targetFolder))
                {
                    // With no content, the version counts as downloaded only if its folder is
                    // already complete here.
                    return false;
                }

                downloadedServiceVersion = serverVersion;
                return true;
            }

            // Files go into a sibling "<version>.download" folder, which is moved over the target
            // only when complete. A half-written download therefore never carries a parsable
            // version name.
            string stagingFolder = targetFolder + ".download";
            // Leftovers of an earlier attempt are cleared first.
            TryDeleteFolderIfExists(stagingFolder);
            Directory.CreateDirectory(stagingFolder);
            if (CommunicationServiceUpdatePackage.IsPackageResponse(response.MessageInfo))
            {
                using var packageStream = new MemoryStream(response.LoaderByteContent);
                using var archive = new ZipArchive(packageStream, ZipArchiveMode.Read);
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    // Only the known package files are taken; no entry can name a path outside the folder.
                    if (CommunicationServiceUpdatePackage.IsPackageFileName(entry.Name) && entry.Name == entry.FullName)
                    {
                        entry.ExtractToFile(Path.Combine(stagingFolder, entry.Name), true);
                    }
                }
            }
            else
            {
                ClientHelper.DecompressGzipBytes(response.LoaderByteContent, Path.Combine(stagingFolder, CommunicationServiceExecutable));
                // An executable alone cannot start: its dependencies come from the running version.
                foreach (string dependency in ServiceDependencyWhitelist)
                {
                    // Dependencies are copied from the running service's folder. A missing one is
                    // skipped, and the completeness check below decides whether the stage is
                    // usable.
                    string source = Path.Combine(AppContext.BaseDirectory, dependency);
                    if (File.Exists(source))
                    {
                        File.Copy(source, Path.Combine(stagingFolder, dependency), true);
                    }
                }
            }

            // An incomplete stage is deleted, and any existing target folder stays untouched.
            if (!IsCompleteServiceVersionFolder(stagingFolder))
            {
                TaltatiaTcpShared.Fail("Service update {0} from {1} is incomplete.", serverVersion, record.ServerKey);
                TryDeleteFolderIfExists(stagingFolder);
                return false;
            }

            // An existing target folder, complete or not, is removed, since Directory.Move needs
            // the destination to be absent.
            TryDeleteFolderIfExists(targetFolder);
            Directory.Move(stagingFolder, targetFolder);
            TaltatiaTcpShared.Info("Service version {0} downloaded from {1} to {2}.", serverVersion, record.ServerKey, targetFolder);
            downloadedServiceVersion = serverVersion;
            return true;
        }
        catch (Exception ex)
        {
            // Any exception, such as a corrupt zip or a failed move, is logged and counts as no
            // download.
            TaltatiaTcpShared.Fail("Service update download from {0} failed: {1}", record?.ServerKey, ex);
            return false;
        }
        finally
        {
            try
            {
                // Disconnect errors are swallowed so they cannot replace the result already
                // decided.
                tcpClient?.DisconnectContract();
            }
            catch
            {
            }
        }
    }

    static bool IsCompleteServiceVersionFolder(string folderPath)
    {
        // Complete means the folder exists and holds every required file name; extra files do not
        // matter.
        return Directory.Exists(folderPath) &&
               CommunicationServiceUpdatePackage.GetRequiredFileNames().All(fileName => File.Exists(Path.Combine(folderPath, fileName)));
    }

    /// <summary>
    /// Switches to the highest complete version folder above the running one that never failed.
    /// </summary>
    bool TrySwitchToHighestLocalServiceVersion(Version currentVersion, HashSet<string> failedServiceVersions, string runtimeFolder)
    {
        // Without a running version or a shared folder, nothing is switched.
        string sharedServiceFolder = ClientHelper.GetSharedFolderPathCommunicationService(false);
        if (currentVersion == null || string.IsNullOrWhiteSpace(sharedServiceFolder) || !Directory.Exists(sharedServiceFolder))
        {
            return false;
        }

        Version? highestVersion = null;
        string? highestFolder = null;
        foreach (string folder in Directory.GetDirectories(sharedServiceFolder))
        {
            if (!TryGetVersionFromFolder(folder, out Version? version) ||
                version! <= currentVersion ||
                (failedServiceVersions != null && failedServiceVersions.Contains(version.ToString())) ||
                !IsCompleteServiceVersionFolder(folder))
            {
                continue;
            }

            if (highestVersion == null || version > highestVersion)
            {
                highestVersion = version;
                highestFolder = folder;
            }
        }

        // Only the single highest candidate is tried; when its switch fails, lower candidates are
        // not attempted.
        return highestVersion != null && TrySwitchToServiceVersion(highestVersion, highestFolder!, runtimeFolder);
    }

    /// <summary>
    /// Writes the pending-update record and starts a detached helper script that stops the service,
    /// points ImagePath at the target version and starts it again. When the new version does not
    /// start, the helper restores the old ImagePath, records the version as failed and starts the
    /// old one. The service control manager exists only on Windows.
    /// </summary>
    bool TrySwitchToServiceVersion(Version targetVersion, string targetRuntimeFolder, string currentRuntimeFolder)
    {
        if (!OperatingSystem.IsWindows())
        {
            TaltatiaTcpShared.Info("Service switch to {0} skipped: no Windows service control manager.", targetVersion);
            return false;
        }

        // Switching to the folder the service already runs from is refused. Paths are compared
        // after NormalizePath, ignoring case.
        string newExePath = Path.Combine(targetRuntimeFolder, CommunicationServiceExecutable);
        if (!IsCompleteServiceVersionFolder(targetRuntimeFolder) ||
            string.Equals(NormalizePath(targetRuntimeFolder), NormalizePath(currentRuntimeFolder), StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (!TryGetServiceImagePath(out string? oldExePath, out string? arguments, out string? rawImagePath, out RegistryValueKind valueKind))
        {
            return false;
        }

        // The old ImagePath is rebuilt from the expanded executable path and is what the rollback
        // writes. The raw registry text goes only into the pending record.
        string oldImagePath = BuildImagePath(oldExePath, arguments);
        string newImagePath = BuildImagePath(newExePath, arguments);
        string failedVersionsPath = GetServiceUpdateStatePath(FailedServiceVersionsFileName);
        // The pending record and the failed-version list both live in the service's storage
        // folder.
        string pendingPath = GetServiceUpdateStatePath(PendingServiceUpdateFileName);
        // The values are written into a cmd script; a character the shell would read is refused.
        if (new[] { oldExePath, newExePath, arguments, failedVersionsPath, pendingPath }
            .Any(value => value != null && value.IndexOfAny(HelperScriptForbiddenCharacters) >= 0))
        {
            TaltatiaTcpShared.Fail("Service switch to {0} refused: a path holds a shell character.", targetVersion);
            return false;
        }

        // The script writes ImagePath back with the same registry type the value had.
        string valueType = valueKind == RegistryValueKind.ExpandString ? "REG_EXPAND_SZ" : "REG_SZ";
        string registryKey = @"HKLM\" + CommunicationServiceRegistryPath;
        var script = new StringBuilder();
        script.AppendLine("@echo off");
        script.AppendLine("set RETRY=0");
        // The stop loop runs sc stop, waits, and checks for STOPPED. find sets errorlevel 1 when
        // the word is absent, which triggers a retry until the counter reaches the limit. The
        // script then goes on to the registry write either way.
        script.AppendLine(":stop");
        script.AppendLine($"sc stop \"{CommunicationServiceName}\" >nul 2>&1");
        // timeout takes whole seconds, so the millisecond setting is divided by 1000 and
        // truncated; 2500 ms gives 2 seconds.
        script.AppendLine($"timeout /t {ServiceStopForUpdateRetryDelayMilliseconds / 1000} /nobreak >nul");
        script.AppendLine($"sc query \"{CommunicationServiceName}\" | find \"STOPPED\" >nul");
        script.AppendLine($"if errorlevel 1 (set /a RETRY+=1 & if %RETRY% lss {ServiceStopForUpdateRetryCount} goto stop)");
        // Quotes inside the ImagePath are escaped as \" so that reg add stores them as part of the
        // value.
        script.AppendLine($"reg add \"{registryKey}\" /v ImagePath /t {valueType} /d \"{newImagePath.Replace("\"", "\\\"")}\" /f >nul");
        script.AppendLine($"sc start \"{CommunicationServiceName}\" >nul 2>&1");
        script.AppendLine($"timeout /t {ServiceUpdateHelperStartupProbeMilliseconds / 1000} /nobreak >nul");
        // When RUNNING is found, errorlevel is 0 and the script jumps past the rollback.
        script.AppendLine($"sc query \"{CommunicationServiceName}\" | find \"RUNNING\" >nul");
        script.AppendLine("if not errorlevel 1 goto done");
        script.AppendLine($"reg add \"{registryKey}\" /v ImagePath /t {valueType} /d \"{oldImagePath.Replace("\"", "\\\"")}\" /f >nul");
        // The rollback appends the target version to the file LoadFailedServiceVersions reads, so
        // later checks skip that version.
        script.AppendLine($">>\"{failedVersionsPath}\" echo {targetVersion}");
        script.AppendLine($"sc start \"{CommunicationServiceName}\" >nul 2>&1");
        script.AppendLine(":done");
        // Both outcomes reach :done, which deletes the pending record.
        script.AppendLine($"del /q \"{pendingPath}\" >nul 2>&1");

        TryDeleteOldServiceUpdateHelpers();
        // Helper names differ by their UTC timestamp in yyyyMMddHHmmss form. Helpers past their
        // retention time are pruned just before a new one is written.
        string helperPath = GetServiceUpdateStatePath("service-update-helper-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) + ".cmd");
        File.WriteAllText(helperPath, script.ToString(), Encoding.ASCII);
        // The pending record is written before the helper starts, so it exists for the whole
        // switch. The script removes it at the end, and a failed launch removes it below.
        File.WriteAllText(
            pendingPath,
            "TimestampUtc=" + DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture) + "\r\n" +
            "Version=" + targetVersion + "\r\n" +
            "OldImagePath=" + (rawImagePath ?? oldImagePath) + "\r\n" +
            "NewImagePath=" + newImagePath + "\r\n" +
            "HelperGeneration=" + ServiceUpdateHelperGeneration.ToString(CultureInfo.InvariantCulture) + "\r\n",
            Encoding.ASCII);

        // UseShellExecute false is needed for CreateNoWindow to take effect, so the script runs
        // hidden.
        var startInfo = new ProcessStartInfo("cmd.exe", "/c \"" + helperPath + "\"")
        {
            CreateNoWindow = true,
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(helperPath)!,
        };
        using Process? helper = Process.Start(startInfo);
        // A helper that ends at once with an error never reached the switch.
        if (helper == null || (helper.WaitForExit(ServiceUpdateHelperStartupProbeMilliseconds) && helper.ExitCode != 0))
        {
            // A helper that is still running after the probe time counts as started, and so does
            // one that exits with code 0.
            DeletePendingServiceUpdate("helper se nespustil");
            return false;
        }

        // _serviceSwitchInitiated tells the rest of the manager that a switch is under way.
        MarkServiceUpdateHelperLaunched();
        _serviceSwitchInitiated = true;
        TaltatiaTcpShared.Info("Service switch to version {0} started ('{1}').", targetVersion, newImagePath);
        WindowsLog.WriteLoaderWindowsApplicationLog(
            $"{CommunicationServiceName} switches from '{oldExePath}' to version {targetVersion} ('{newExePath}').",
            WindowsLog.LogType.Information,
            1204);
        return true;
    }

    static void TryDeleteOldServiceUpdateHelpers()
    {
        try
        {
            foreach (string helperPath in Directory.GetFiles(UsagePolicy.BaseFolderPath, "service-update-helper-*.cmd"))
            {
                // Only helpers older than ServiceUpdateHelperRetention are deleted. Every error,
                // such as a file still in use, is ignored, so pruning cannot stop the switch.
                if (DateTime.UtcNow - File.GetLastWriteTimeUtc(helperPath) > ServiceUpdateHelperRetention)
                {
                    File.Delete(helperPath);
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// A service installed as a single executable gets its own version folder with its dependencies,
    /// so later updates have a version to fall back to. A console run is left alone.
    /// </summary>
    void TryEnsureCurrentServiceVersionFolder()
    {
        try
        {
            if (Environment.UserInteractive)
            {
                return;
            }

            string? runningExePath = GetRunningServiceExePath();
            string? runningFolder = Path.GetDirectoryName(runningExePath);
            // A service already running from a version folder needs nothing here.
            if (string.IsNullOrWhiteSpace(runningExePath) || IsInsideCommunicationServiceVersionFolder(runningFolder))
            {
                return;
            }

            // The folder is named after this build's assembly version, so a later run from it
            // parses the same version in TryGetCurrentServiceInfo.
            Version? version = Assembly.GetExecutingAssembly().GetName().Version;
            if (version == null)
            {
                return;
            }

            string versionFolder = GetServiceVersionFolder(version);
            // A complete folder is left as it is, and an incomplete one is filled by copying over
            // it.
            if (IsCompleteServiceVersionFolder(versionFolder))
            {
                return;
            }

            Directory.CreateDirectory(versionFolder);
            // The executable and each whitelisted dependency are copied only if present. A missing
            // file keeps IsCompleteServiceVersionFolder false for this folder.
            foreach (string fileName in ServiceDependencyWhitelist.Append(CommunicationServiceExecutable))
            {
                string source = Path.Combine(runningFolder!, fileName);
                if (File.Exists(source))
                {
                    File.Copy(source, Path.Combine(versionFolder, fileName), true);
                }
            }

            TaltatiaTcpShared.Info("Service version folder {0} prepared from {1}.", versionFolder, runningFolder);
        }
        catch (Exception ex)
        {
            TaltatiaTcpShared.Fail("Unable to prepare the service version folder: {0}", ex);
        }
    }

    /// <summary>
    /// The CommunicationCore the service runs with is published into the shared Communication folder
    /// under its version, so the loaders that the service starts find the same core.
    /// </summary>
    bool TryEnsureCurrentServiceCommunicationCoreReady(out string message)
    {
        // message is set only on failure; on success it stays null.
        message = null!;
        CommunicationCorePreparationIssue? issue = null;
        string sourcePath = Path.Combine(AppContext.BaseDirectory, CommunicationServiceUpdatePackage.CommunicationCoreAssemblyName);
        Version? serviceVersion = Assembly.GetExecutingAssembly().GetName().Version;
        try
        {
            // The checks run in order: the core file beside the service exists, its version can be
            // read, and that version equals the loaded ClientHelper assembly's. Only then is the
            // file placed in the shared folder.
            if (!File.Exists(sourcePath))
            {
                issue = new CommunicationCorePreparationIssue { FailureKind = CommunicationCorePreparationFailureKind.MissingLocalSource, SourcePath = sourcePath };
            }
            else if (!TryGetAssemblyVersion(sourcePath, out Version? localVersion))
            {
                issue = new CommunicationCorePreparationIssue { FailureKind = CommunicationCorePreparationFailureKind.UnresolvedLocalSourceVersion, SourcePath = sourcePath };
            }
            else if (localVersion != typeof(ClientHelper).Assembly.GetName().Version)
            {
                issue = new CommunicationCorePreparationIssue
                {
                    FailureKind = CommunicationCorePreparationFailureKind.SourceVersionMismatch,
                    SourcePath = sourcePath,
                    LocalVersion = localVersion!,
                    TargetLabel = typeof(ClientHelper).Assembly.GetName().Version?.ToString(),
                };
            }
            else
            {
                string folderPath = Path.Combine(ClientHelper.GetSharedFolderPathCommunication(true), localVersion!.ToString());
                string targetPath = Path.Combine(folderPath, CommunicationServiceUpdatePackage.CommunicationCoreAssemblyName);
                // A CreateDirectory that returns null is treated as a failed folder creation.
                if (!Directory.Exists(folderPath) && Directory.CreateDirectory(folderPath) == null)
                {
                    issue = new CommunicationCorePreparationIssue { FailureKind = CommunicationCorePreparationFailureKind.SharedVersionFolderCreateFailed, FolderPath = folderPath, LocalVersion = localVersion };
                }
                else if (!FilesMatch(sourcePath, targetPath) && !HardLinkHelper.CreateHardLinkOrCopy(targetPath, sourcePath, out _))
                {
                    issue = new CommunicationCorePreparationIssue { FailureKind = CommunicationCorePreparationFailureKind.CanonicalBinaryCreateFailed, SourcePath = sourcePath, TargetPath = targetPath, LocalVersion = localVersion };
                }
            }
        }
        catch (Exception ex)
        {
            // An exception from any step is reported as SharedVersionFolderCreateFailed, whichever
            // step threw.
            issue = new CommunicationCorePreparationIssue { FailureKind = CommunicationCorePreparationFailureKind.SharedVersionFolderCreateFailed, SourcePath = sourcePath, Exception = ex };
        }

        // No issue means every check passed and the file was already identical or was linked or
        // copied.
        if (issue == null)
        {
            return true;
        }

        // Every field goes into the message, and fields the failing step did not set print as
        // empty.
        issue.ServiceVersion = serviceVersion!;
        message = string.Format(
            CultureInfo.InvariantCulture,
            "CommunicationCore of the service {0} is not ready ({1}). Source='{2}', target='{3}', folder='{4}', local version={5}, expected={6}. {7}",
            issue.ServiceVersion,
            issue.FailureKind,
            issue.SourcePath,
            issue.TargetPath,
            issue.FolderPath,
            issue.LocalVersion,
            issue.TargetLabel,
            issue.Exception?.Message);
        TaltatiaTcpShared.Fail(message);
        return false;
    }

    static bool TryGetAssemblyVersion(string? filePath, out Version? version)
    {
        version = null;
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
        {
            return false;
        }

        try
        {
            // GetAssemblyName reads the assembly manifest without loading it. A file that is not a
            // .NET assembly throws and gives false.
            version = AssemblyName.GetAssemblyName(filePath).Version;
            return version != null;
        }
        catch
        {
            return false;
        }
    }

    static bool IsUsableVersion(Version? version)
    {
        // Null and the bare version 0.0 are rejected; any version that orders above 0.0 passes.
        return version != null && version > new Version(0, 0);
    }
}

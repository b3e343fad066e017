/*
 * Works out, creates and hands out the folders the program writes to: per-domain data and log
 * folders, per-layer application data folders, temp and error folders, and unique temp file and
 * folder names. Per-domain state lives in a TaltatiaDirectoriesContext kept in the current
 * Taltatia app domain's data. Initialize must run once per domain before the Domain* properties
 * hold real paths, and it passes the chosen log folder on to LogManager. Layer lookups go through
 * GetApplicationDataDirectory, and the temp helpers build on it through GetTempDirectory. Most
 * getters create the folder they return when it is missing.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using SyviRo.Loader.CommunicationCore;
using SyviRo.Utils.Logging;

namespace SyviRo.Utils;

public static class TaltatiaDirectories
{
	/// <summary>
	/// Cache for GetDllPath, filled from TaltatiaServiceInfo.AsnetPath on the first call; unlike
	/// the directory state it is a plain static field, not part of the per-domain context.
	/// </summary>
	[TaltatiaStaticConstantOK]
	private static string? dllPath;

	/// <summary>
	/// The context lives in the current Taltatia app domain's data under a fixed key, so every domain
	/// keeps its own directories and initialized flag while this class stays static.
	/// </summary>
	private static TaltatiaDirectoriesContext context
	{
		get
		{
			ITaltatiaAppDomain kaDomain = TaltatiaAppDomain.CurrentDomain;
			TaltatiaDirectoriesContext context = kaDomain.GetDataObject<TaltatiaDirectoriesContext>(
				"TaltatiaDirectoriesContext",
				() =>
				{
					// Supplies a fresh context, with empty paths and false flags, when the domain
					// holds nothing under the key yet.
					return new TaltatiaDirectoriesContext();
				}
				);
			return context;
		}
	}

	public static bool IsInitialized
	{
		get
		{
			var context = TaltatiaDirectories.context;
			if (context.initializedLock == null)
				return false;
			// Reads the flag under the same lock Initialize takes when it sets it.
			using (var _l = context.initializedLock.EnterScope())
			{
				return context.initialized;
			}
		}
	}

	/// <summary>
	/// Before Initialize these return the context defaults: empty strings and false.
	/// </summary>
	public static string DomainDataDirectory { get => context.dataDir; }
	public static string DomainLogingDirectory { get => context.logDir; }
	public static bool DomainIsOnClient { get => context.isOnClient; }

	public static bool IsStandalone { get => context.isStandalone; }

	[MethodImpl(MethodImplOptions.NoInlining)]
	public static string GetDllPath(params string[] pathParts)
	{
		if (dllPath == null)
		{
			string path = TaltatiaServiceInfo.AsnetPath;
			dllPath = path;
		}

		// With no parts, the cached base path is returned as is.
		if (pathParts == null || pathParts.Length == 0)
			return dllPath;
		
		// Each part is appended with Path.Combine, so ("bin", "x.dll") on base "C:\app" gives
		// "C:\app\bin\x.dll"; a rooted part discards everything before it.
		var ret = dllPath ?? "";
		foreach (var part in pathParts)
		{
			ret = Path.Combine(ret, part);
		}
		return ret;
	}

	public static string GetDllVersion()
	{
		return TaltatiaVersion.Version;
	}

	/// <summary>
	/// The path comes from the current domain's BaseDirectory, which is created if it does not
	/// exist.
	/// </summary>
	public static string GetHomeDir(TaltatiaLayer taltatiaLayer)
	{
		string homeDir = TaltatiaAppDomain.CurrentDomain.BaseDirectory;
		if (!Directory.Exists(homeDir)) Directory.CreateDirectory(homeDir);
		return homeDir;
	}

	/// <summary>
	/// Throws if already initialized. The flag is set only after LogManager has been initialized,
	/// so a throw partway leaves the flag false and the context partly filled.
	/// </summary>
	public static void Initialize(bool isonclient, string logName, string instanceName, string applid)
	{
		if (IsInitialized)
		{
			throw new ApplicationException("TaltatiaDirectories.Initialize - Initialize was already done.");
		}
		var context = TaltatiaDirectories.context;
		context.isOnClient = isonclient;
		context.logDir = "";
		// Any name with the prefix "Standalone" counts, including "StandaloneTcp", but
		// "ServeraloneTcp" does not.
		context.isStandalone = instanceName.StartsWithOrdinal("Standalone");

		string configDir = "";
		// For a server process with log name "Server" and an applid starting with "Cache", no log
		// or config folder is created here; the paths are still computed and passed on.
		bool isCacheRestService = isonclient == false && logName.EqualsOrdinal("Server") && applid.StartsWithOrdinal("Cache");
		if (context.isOnClient)
		{
			// Names are matched exactly, so a name such as "Standalone2" falls to the normal
			// client folder. On the client, logs sit in dataDir\Logs and configDir stays empty.
			context.dataDir = instanceName switch
			{
				"Standalone" => getHomeDataDir(TaltatiaLayer.StandalonePresentation),
				"StandaloneTcp" or "ServeraloneTcp" => getHomeDataDir(TaltatiaLayer.StandaloneTcpPresentation),//|| "Serveralone" v posledni renci neni pouzitej Tcp - to neni bug
				_ => getHomeDataDir(TaltatiaLayer.Presentation)
			};

			context.logDir = Path.Combine(context.dataDir, "Logs");
		}
		else
		{
			// Other instance names get their own subfolder, e.g. "Prod" gives ...\TALTATIA
			// Software\Taltatia Server\Prod under CommonApplicationData.
			context.dataDir = instanceName switch
			{
				"Standalone" => getHomeDataDir(TaltatiaLayer.StandaloneApplication),                               //Standalone Pool ma rovnou pevnou cestu bez username
				"StandaloneTcp" or "ServeraloneTcp" => getHomeDataDir(TaltatiaLayer.StandaloneTcpApplication),     //Standalone Pool ma rovnou pevnou cestu bez username
				_ => Path.Combine(getHomeDataDir(TaltatiaLayer.Application), instanceName),
			};
			// The "users" log (matched ignoring case) has no applid level and uses the shared
			// LogsConfig; otherwise logName "Server" with applid "App1" gives
			// dataDir\Logs\Server\App1 and dataDir\LogsConfig\App1.
			if (logName.EqualsIgnoreCase("users"))
			{
				context.logDir = PathExtensions.Combine(context.dataDir, "Logs", logName);
				configDir = Path.Combine(context.dataDir, "LogsConfig");
			}
			else
			{
				context.logDir = PathExtensions.Combine(context.dataDir, "Logs", logName, applid);
				configDir = PathExtensions.Combine(context.dataDir, "LogsConfig", applid);
			}
			if (isCacheRestService == false && !Directory.Exists(configDir)) Directory.CreateDirectory(configDir);
		}
		if (isCacheRestService == false && !Directory.Exists(context.logDir)) Directory.CreateDirectory(context.logDir);

		LogManager.Initialize(isonclient, instanceName, instanceName.StartsWithOrdinal("Standalone"), logName, context.logDir, configDir, applid);

		// Set under the lock that IsInitialized reads.
		using var _l = context.initializedLock.EnterScope();
		context.initialized = true;
	}

	/// <summary>
	/// Points the context's log folder at dataDir\Logs\Users and returns it with the shared
	/// LogsConfig folder, matching the "users" branch of Initialize; neither folder is created
	/// here.
	/// </summary>
	internal static void SetUserConfigDir(out string _logDir, out string _configDir)
	{
		var context = TaltatiaDirectories.context;

		string logName = "Users";
		_logDir = PathExtensions.Combine(context.dataDir, "Logs", logName);
		_configDir = Path.Combine(context.dataDir, "LogsConfig");
		context.logDir = _logDir;
	}

	/// <summary>
	/// Client and standalone layers resolve under the per-user LocalApplicationData; every other
	/// layer, Application included, resolves under machine-wide CommonApplicationData. Nothing is
	/// created here.
	/// </summary>
	private static string getHomeDataDir(TaltatiaLayer taltatiaLayer)
	{
		string dataDir = "";
		dataDir = taltatiaLayer switch
		{
			TaltatiaLayer.Presentation => PathExtensions.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TALTATIA Software", "Taltatia Client"),
			TaltatiaLayer.StandaloneApplication => PathExtensions.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TALTATIA Software", "Taltatia Standalone", "Taltatia Server"),
			TaltatiaLayer.StandalonePresentation => PathExtensions.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TALTATIA Software", "Taltatia Standalone", "Taltatia Client"),
			TaltatiaLayer.StandaloneTcpApplication => PathExtensions.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TALTATIA Software", "Taltatia Standalone Tcp", "Taltatia Server"),
			TaltatiaLayer.StandaloneTcpPresentation => PathExtensions.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TALTATIA Software", "Taltatia Standalone Tcp", "Taltatia Client"),
			_ => PathExtensions.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TALTATIA Software", "Taltatia Server"),
		};
		return dataDir;
	}


	/// <summary>
	/// Both arguments are folders to which the file name is appended; when no file exists at the
	/// source, nothing happens.
	/// </summary>
	private static void MoveCfgFile(string baseDir, string domainDir, string shortFileName)
	{
		baseDir = Path.Combine(baseDir, shortFileName);
		domainDir = Path.Combine(domainDir, shortFileName);
		if (File.Exists(baseDir))
			Directory.Move(baseDir, domainDir);
	}

	public static string GetApplicationDataDirectoryName()
	{
		string domainName = TaltatiaAppDomain.CurrentDomain.FriendlyName;
		// Any standalone domain shares the fixed name "taltatia" instead of a name derived from the
		// domain.
		if (domainName.IndexOfOrdinal("Standalone") > -1)
			return "taltatia";

		// The name is cut at "/" and every character invalid in a file name becomes "_"; a name
		// containing ".exe" in any case, such as "Taltatia.EXE", becomes "taltatia".
		domainName = domainName.TextBeforeText("/", domainName, StringComparison.Ordinal);
		domainName = domainName.ReplaceChars(new string(Path.GetInvalidFileNameChars()), "_");
		if (domainName.IndexOfOrdinalIgnoreCase(".exe") > -1)
			domainName = "taltatia";
		return domainName;
	}

	/// <summary>
	/// Application layer: unless ignoreDomain, a set service DataPath wins and is returned
	/// uncreated; Standalone, Serveralone and Blazor domains use BaseDirectory\working; the rest
	/// use CommonApplicationData\TALTATIA Software\Taltatia Server\&lt;name&gt;. With ignoreDomain
	/// the name is empty, so the shared Taltatia Server folder is used. Layers other than
	/// Application, PresentationHtml and Presentation throw.
	/// </summary>
	public static string GetApplicationDataDirectory(TaltatiaLayer taltatiaLayer, bool ignoreDomain = false)
	{
		string ret = "";
		string domainName = "";

		switch (taltatiaLayer)
		{
			case TaltatiaLayer.Application:
				if (ignoreDomain == false && TaltatiaServiceInfo.IsDataPathSet)
				{
					return TaltatiaServiceInfo.DataPath!;
				}
				domainName = ignoreDomain ? string.Empty : TaltatiaAppDomain.CurrentDomain.FriendlyName;
				// True when the name contains "Standalone" or "Serveralone", or contains "Blazor".
				if (!(domainName.IndexOfOrdinal("Standalone") <= -1 && domainName.IndexOfOrdinal("Serveralone") <= -1) || domainName.IndexOfOrdinal("Blazor") > -1)
				{
					string baseDir = Path.Combine(TaltatiaAppDomain.CurrentDomain.BaseDirectory, "working");
					// The config files are moved in only when the working folder is first created.
					if (!Directory.Exists(baseDir))
					{
						Directory.CreateDirectory(baseDir);
						MoveCfgFile(domainName, baseDir, "licence.cfg");
						MoveCfgFile(domainName, baseDir, "licinfo.cfg");
						MoveCfgFile(domainName, baseDir, "verze.cfg");
						MoveCfgFile(domainName, baseDir, "taltatia.ini");
					}

					return baseDir;
				}

				domainName = domainName.TextBeforeText("/", domainName, StringComparison.Ordinal);
				domainName = domainName.ReplaceChars(new string(Path.GetInvalidFileNameChars()), "_");
				// A name ending up as an executable name is dropped, so the data then sits
				// directly in the shared "Taltatia Server" folder.
				if (domainName.IndexOfOrdinalIgnoreCase(".exe") > -1)
					domainName = "";
				ret = PathExtensions.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TALTATIA Software", "Taltatia Server", domainName);
				break;

			case TaltatiaLayer.PresentationHtml:
				domainName = ignoreDomain ? string.Empty : TaltatiaAppDomain.CurrentDomain.FriendlyName;

				// Unlike the Application case, the standalone check comes before the DataPath
				// check here.
				if (domainName.IndexOfOrdinal("Standalone") > -1)
				{
					string baseDir = PathExtensions.Combine(TaltatiaAppDomain.CurrentDomain.BaseDirectory, "working", "Taltatia Client");
					if (!Directory.Exists(baseDir))
					{
						Directory.CreateDirectory(baseDir);
					}

					return baseDir;
				}

				// The TempHtml folder under DataPath is returned without being created.
				if (ignoreDomain == false && TaltatiaServiceInfo.IsDataPathSet)
				{
					return PathExtensions.Combine(TaltatiaServiceInfo.DataPath!, "TempHtml");
				}

				domainName = domainName.TextBeforeText("/", domainName, StringComparison.Ordinal);
				domainName = domainName.ReplaceChars(new string(Path.GetInvalidFileNameChars()), "_");
				if (domainName.IndexOfOrdinalIgnoreCase(".exe") > -1)
					domainName = "";
				ret = PathExtensions.Combine(
					Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TALTATIA Software", "Taltatia Server", domainName, "TempHtml");
				break;

			case TaltatiaLayer.Presentation:
				ret = TaltatiaDirectories.GetApplicationPresentationDataDirectory(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
				break;
			case TaltatiaLayer.Data:
				throw new ApplicationException("DataLayer does not have ApplicationDataDir");
			default:
				throw new ApplicationException("Unknown Layer");
		}

		// Only paths reaching the break are created here; early returns handle creation
		// themselves.
		if (!Directory.Exists(ret)) Directory.CreateDirectory(ret);
		return ret;
	}

	public static string GetApplicationPresentationDataDirectory(string folderLocalApplicationData)
	{
		return PathExtensions.Combine(folderLocalApplicationData, "TALTATIA Software", "Taltatia Client");
	}

	/// <summary>
	/// With no argument the machine-wide CommonApplicationData is used, not the per-user folder.
	/// </summary>
	public static string GetApplicationServerDataDirectory(string? folderLocalApplicationData = null)
	{
		if (folderLocalApplicationData == null)
			folderLocalApplicationData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
		return PathExtensions.Combine(folderLocalApplicationData, "TALTATIA Software", "Taltatia Server");
	}

	public static string GetApplicationServerProgramFilesDirectory()
	{
		string special = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
		return PathExtensions.Combine(special, "TALTATIA Software", "Taltatia Server");
	}

	public static string GetDocumentsDirectory()
	{
		string special = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
		return special;
	}

	public static string GetLogDirectory()
	{
		return LogManager.GetLogDir();
	}

	/// <summary>
	/// The layer temp path is resolved before anything is created, so if GetTempDirectory throws
	/// (for example for the Data layer), the outer catch skips all the creations. Any failure is
	/// swallowed.
	/// </summary>
	public static void PrepareDirectories(TaltatiaLayer taltatiaLayer)
	{
		try
		{
			string tmp = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
			string userLocAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
			string tmpUser = Environment.GetEnvironmentVariable("TEMP")!;
			string tmpUser1 = Environment.GetEnvironmentVariable("TMP")!;
			string pom = GetTempDirectory(taltatiaLayer, ".");

			tryCreateDir(tmp);
			tryCreateDir(userLocAppData);
			tryCreateDir(tmpUser);
			tryCreateDir(tmpUser1);

			tryCreateDir(pom);
		}
		catch { }
	}

	/// <summary>
	/// A null or empty path is skipped and counts as success; a failed create returns false, which
	/// PrepareDirectories ignores.
	/// </summary>
	private static bool tryCreateDir(string dir)
	{
		try
		{
			if (!string.IsNullOrEmpty(dir))
				Directory.CreateDirectory(dir);
			return true;
		}
		catch { return false; }
	}

	public static string GetTempDirectory(TaltatiaLayer taltatiaLayer, string actionContextId)
	{
		/// 2011.06.22 zmena - pouze v pripade .Net, pouze pro Standalone
		/// 2011.08.16 zmena - zmena pole zpět na "."
		if (string.IsNullOrEmpty(actionContextId))
			throw new InvalidOperationException("actionContextId is empty");

		string ret;
		// "." means the layer's shared Temp folder; any other id gets its own subfolder Temp\<id>.
		if (actionContextId == ".")
			ret = Path.Combine(GetApplicationDataDirectory(taltatiaLayer), "Temp");
		else
			ret = PathExtensions.Combine(GetApplicationDataDirectory(taltatiaLayer), "Temp", actionContextId);

		if (!Directory.Exists(ret)) Directory.CreateDirectory(ret);
		// Callers get a trailing directory separator so they can append a file name directly.
		if (!ret.EndsWithOrdinal(Path.DirectorySeparatorChar)) ret += Path.DirectorySeparatorChar;
		return ret;
	}

	public static string GetErrorsDirectory(TaltatiaLayer taltatiaLayer)
	{
		// ignoreDomain is passed, so the folder does not depend on the domain name or DataPath,
		// e.g. ...\Taltatia Server\Errors\ for the Application layer. A backslash is appended.
		string ret = Path.Combine(GetApplicationDataDirectory(taltatiaLayer, true), "Errors");
		if (!Directory.Exists(ret)) Directory.CreateDirectory(ret);
		if (!ret.EndsWithOrdinal('\\')) ret += '\\';
		return ret;
	}

	public static string GetErrors2Directory(TaltatiaLayer taltatiaLayer)
	{
		string ret = Path.Combine(GetApplicationDataDirectory(taltatiaLayer, true), "Errors2");
		if (!Directory.Exists(ret)) Directory.CreateDirectory(ret);
		if (!ret.EndsWithOrdinal('\\')) ret += '\\';
		return ret;
	}

	public static string GetTempFileName(TaltatiaLayer taltatiaLayer, string actionContextId, string extension, int maxFilePathLength = 259)
	{
		string pom = GetTempDirectory(taltatiaLayer, actionContextId);
		return GetTempFileName(pom, extension, maxFilePathLength);
	}

	/// <summary>
	/// The extension argument may also be a whole file name; a path in it is cut to the part after
	/// the last backslash.
	/// </summary>
	public static string GetTempFileName(string tempDir, string extension, int maxFilePathLength = 259)
	{
		if (string.IsNullOrEmpty(extension))
			extension = "tmp";

		if (extension.ContainsChar('\\'))
			extension = extension.PBMid(extension.PBRightPos(@"\") + 1);

		string fname;
		string ret;
		// 2011.12.14 Zmena podminky, kontrolovala se jen jedna pozice, ale je v tom i extension where - pridano "bad"
		if (extension.PBPos(".") <= 1)
			extension = DateTime.Today.PBStringFormat("YYYYMMDD") + "_" + DateTime.Now.PBStringFormat("HHMMSSFFF") + "." + extension.RemoveFromBegin(".");

		int ssnum = (9999).PBRandom();
		try
		{
			fname = Path.GetFileNameWithoutExtension(extension);
		}
		catch (ArgumentException e)
		{
			throw new ApplicationException("Invalid file name - extension=[" + extension + "] - error: " + e.Message, e);
		}
		try
		{
			extension = Path.GetExtension(extension);
		}
		catch (ArgumentException e)
		{
			throw new ApplicationException("Invalid file extension - extension=[" + extension + "] - error: " + e.Message, e);
		}
		// ValidPathCombine is given the length limit, 259 by default.
		ret = PBFile.ValidPathCombine(tempDir, fname, extension, maxFilePathLength);

		// On a clash a random four-digit suffix is added and tried again, e.g. report.pdf becomes
		// report_0427.pdf.
		while (PBFileHandler.FileExists(ret, 1))
		{
			ssnum = (9999).PBRandom();
			ret = PBFile.ValidPathCombine(tempDir, fname, "_" + ssnum.PBStringFormat("0000") + extension, maxFilePathLength);
		}

		int pbffile;
		/// stejny mod, jako v dll
		pbffile = PBFileHandler.FileOpen(ret, PBFileMode.StreamMode, PBFileAccess.Write);
		PBFileHandler.FileClose(pbffile);
		return ret;
	}

	public static string GetTempFullFileName(TaltatiaLayer taltatiaLayer, string actionContextId, string fileName, bool enableSubDir, bool mustInSubDir, int maxFilePathLength = 259)
	{
		string tempDir = GetTempDirectory(taltatiaLayer, actionContextId);
		// Only the file-name part of the input is kept; a null input becomes "NoFileName.txt".
		fileName = Path.GetFileName(fileName) ?? "NoFileName.txt";
		return GetDirFullFileName(Path.Combine(tempDir, fileName), enableSubDir, mustInSubDir, maxFilePathLength);
	}

	/// <summary>
	/// The folder part is everything before the last directory separator. A timestamp subfolder is
	/// used up front only when both flags are set. Unlike GetTempFileName, no file is created here.
	/// </summary>
	public static string GetDirFullFileName(string filePath, bool enableSubDir, bool mustInSubDir, int maxFilePathLength = 259)
	{
		string tempDir = "";
		int pos = filePath.PBRightPos(Path.DirectorySeparatorChar.ToString());
		if (pos > 0) tempDir = filePath.PBLeft(pos - 1);
		string fileName = Path.GetFileName(filePath);

		string ret = "";
		string tempSubDir = "";
		if (mustInSubDir & enableSubDir)
		{
			tempSubDir = Path.Combine(tempDir, DateTime.Now.ToString("yyMMddHHmmssff"));
			Directory.CreateDirectory(tempSubDir);
			ret = PBFile.ValidPathCombine(tempSubDir, fileName, maxFilePathLength);
		}
		else
		{
			ret = PBFile.ValidPathCombine(tempDir, fileName, maxFilePathLength);
		}

		while (File.Exists(ret))
		{
			// Each retry makes a subfolder named to the hundredth of a second, so the loop repeats
			// until the clock gives a new name.
			if (enableSubDir)
			{
				tempSubDir = Path.Combine(tempDir, DateTime.Now.ToString("yyMMddHHmmssff"));
				Directory.CreateDirectory(tempSubDir);
				ret = PBFile.ValidPathCombine(tempSubDir, fileName, maxFilePathLength);
			}
			else
			{
				// Without subfolders, a random number offset by 10000 is added to the stem, e.g.
				// report_52731.txt.
				int rnd = 10000 + 89999.PBRandom();
				ret = PBFile.ValidPathCombine(tempDir, Path.GetFileNameWithoutExtension(fileName), "_" + rnd.ToString() + Path.GetExtension(fileName), maxFilePathLength);
			}
		}

		return ret;
	}

	public static string GetTempEmptyDirectory(TaltatiaLayer taltatiaLayer, string actionContextId)
	{
		string pom = GetTempDirectory(taltatiaLayer, actionContextId);
		// The folder is named by date and time; on a clash a random four-digit suffix is tried
		// until the name is free. The result gets a trailing backslash.
		string name = DateTime.Today.PBStringFormat("YYYYMMDD") + "_" + DateTime.Now.PBStringFormat("HHMMSSFFF");
		string ret = Path.Combine(pom, name);

		while (Directory.Exists(ret))
		{
			int ssnum = (9999).PBRandom();
			ret = Path.Combine(pom, name + "_" + ssnum.PBStringFormat("0000"));
		}
		Directory.CreateDirectory(ret);

		return ret + '\\';
	}

	/// <summary>
	/// Deletes the files matching each mask, comparing excluded names to the bare file name
	/// ignoring case. Delete failures are ignored, except ThreadAbortException. With recur,
	/// subfolders are cleared the same way but not removed. A missing folder does nothing.
	/// </summary>
	public static void ClearDirectory(
		string fldSource,
		string[] fMask,
		bool recur,
		string[]? exclude = null)
	{
		if (Directory.Exists(fldSource))
		{
			foreach (string fm in fMask)
			{
				var files = Directory.GetFiles(fldSource, fm);
				foreach (string file in files)
				{
					if (exclude != null && exclude.Any(e => string.Equals(e, Path.GetFileName(file), StringComparison.OrdinalIgnoreCase)))
					{
						continue;
					}

					try
					{
						File.Delete(file);
					}
					catch (ThreadAbortException) { throw; }
					catch { }
				}
			}
			if (recur)
			{
				var dirs = Directory.GetDirectories(fldSource);
				foreach (string dir in dirs)
				{
					ClearDirectory(dir, fMask, recur, exclude);
				}
			}
		}
	}

	/// <summary>
	/// Creates the path one segment at a time, keeping a UNC server prefix or a drive prefix such
	/// as "C:\" as the start, e.g. "C:\a\b" creates "C:\a\" and then "C:\a\b\". Any failure throws
	/// an ApplicationException; otherwise the result says whether the final folder exists.
	/// </summary>
	public static bool CreateDirectoryFull(string directory)
	{
		PBArray<string> adre = new PBArray<string>();
		string dr = "";
		int radr = 0;

		if (directory.StartsWithOrdinal(@"\\"))
		{
			dr = directory.PBLeft(directory.PBPos(@"\", 3));
			directory = directory.PBMid(directory.PBPos(@"\", 3) + 1);
		}
		if (directory.PBMid(2, 2) == @":\")
		{
			dr = directory.PBLeft(3);
			directory = directory.PBMid(4);
		}
		PBArrayExtensions.AppendStringToArray(directory, adre, @"\");
		// PBArray is indexed from 1 here.
		for (radr = 1; radr <= adre.Count; radr++)
		{
			dr = dr + adre[radr] + @"\";
			createdirectory(dr, true);
		}
		return Directory.Exists(dr);
	}

	/// <summary>
	/// A failure is wrapped in an ApplicationException that keeps the original as inner exception,
	/// or with fire_exception false becomes a false return; ThreadAbortException passes through
	/// unchanged.
	/// </summary>
	private static bool createdirectory(string directory, bool fire_exception = true)
	{
		try
		{
			Directory.CreateDirectory(directory);
			return true;
		}
		catch (ThreadAbortException) { throw; }
		catch (Exception e)
		{
			if (fire_exception) throw new ApplicationException(e.Message, e);
			return false;
		}
	}
}

/// <summary>
/// Per-domain state read and written by TaltatiaDirectories; only the initialized flag is guarded
/// by the lock, and the paths are written without it by Initialize and SetUserConfigDir.
/// </summary>
internal class TaltatiaDirectoriesContext
{
	internal bool initialized = false;
	internal readonly Lock initializedLock = new();

	internal bool isOnClient = false;
	internal string dataDir = "";
	internal string logDir = "";
	internal bool isStandalone = false;
}

using System.Diagnostics;
using System.Runtime.CompilerServices;
using SyviRo.Loader.CommunicationCore;

namespace SyviRo.Utils;

public static class TaltatiaServiceInfo
{
	[TaltatiaStaticConstantOK]
	private static readonly Lazy<string> rootDataPath = new(() => TaltatiaAppDomain.CurrentDomain.GetData("TALTATIA_ROOT_DATA_PATH"));

	/// <summary>
	/// The value is static, but interface for custom loader could differentiate this in future
	/// </summary>
	[TaltatiaStaticConstantOK]
	private static readonly Lazy<string> dataPath = new(() => TaltatiaAppDomain.CurrentDomain.GetData("TALTATIA_DATA_PATH"));

	/// <summary>
	/// The value is static, but interface for custom loader could differentiate this in future
	/// </summary>
	[TaltatiaStaticConstantOK]
	private static readonly Lazy<string> basePath = new(() => TaltatiaAppDomain.CurrentDomain.GetData("TALTATIA_DLL_BASE_PATH"));

	/// <summary>
	/// The value is static, but interface for custom loader could differentiate this in future
	/// </summary>
	[TaltatiaStaticConstantOK]
	private static readonly Lazy<string> asnetPath = new(() => (TaltatiaAppDomain.CurrentDomain.GetData("TALTATIA_DLL_ASNET_PATH")).IfEmpty(TaltatiaAppDomain.CurrentDomain.GetData("TALTATIA_DLL_PATH")));

	/// <summary>
	/// The value is static, but interface for custom loader could differentiate this in future
	/// </summary>
	[TaltatiaStaticConstantOK]
	private static readonly Lazy<string> stimulsoftPath = new(() => TaltatiaAppDomain.CurrentDomain.GetData("TALTATIA_DLL_STIMULSOFT_PATH"));

	/// <summary>
	/// The value is static, but interface for custom loader could differentiate this in future
	/// </summary>
	[TaltatiaStaticConstantOK]
	private static readonly Lazy<string> devExpressPath = new(() => TaltatiaAppDomain.CurrentDomain.GetData("TALTATIA_DLL_DEVEXPRESS_PATH"));

	/// <summary>
	/// The value is static, but interface for custom loader could differentiate this in future
	/// </summary>
	[TaltatiaStaticConstantOK]
	private static readonly Lazy<string> asnetVersion = new(() => TaltatiaAppDomain.CurrentDomain.GetData("TALTATIA_ASNET_VERSION"));

	/// <summary>
	/// The value is static, but interface for custom loader could differentiate this in future
	/// </summary>
	[TaltatiaStaticConstantOK]
	private static readonly Lazy<string> netRuntime = new(() => TaltatiaAppDomain.CurrentDomain.GetData("TALTATIA_NET_RUNTIME"));

	/// <summary>
	/// The value is static, but interface for custom loader could differentiate this in future
	/// </summary>
	[TaltatiaStaticConstantOK]
	private static readonly Lazy<string> serviceId = new(() => (TaltatiaAppDomain.CurrentDomain.GetData("DomainInstanceName")).IfEmpty(TaltatiaAppDomain.CurrentDomain.GetData("TALTATIA_SERVICE_ID")));

	/// <summary>
	/// The value is static, but interface for custom loader could differentiate this in future
	/// </summary>
	[TaltatiaStaticConstantOK]
	private static readonly Lazy<string> servicePostfix = new(() => (TaltatiaAppDomain.CurrentDomain.GetData("DomainPostFix")).IfEmpty(TaltatiaAppDomain.CurrentDomain.GetData("TALTATIA_SERVICE_ID")));

	/// <summary>
	/// The value is static, but interface for custom loader could differentiate this in future
	/// </summary>
	[TaltatiaStaticConstantOK]
	private static readonly Lazy<string> serviceStartArgs = new(() => TaltatiaAppDomain.CurrentDomain.GetData("TALTATIA_SERVICE_ARGS"));

	/// <summary>
	/// The value is static, but interface for custom loader could differentiate this in future
	/// </summary>
	[TaltatiaStaticConstantOK]
	private static readonly Lazy<string> domainVersion = new(() => TaltatiaAppDomain.CurrentDomain.GetData("DomainVersion"));

	public static string RootDataPath
	{
		get => throwIfEmpty(rootDataPath.Value);
		set
		{
			// Setting the same value again is allowed. A different value is rejected only after
			// the lazy value has been read, and a set made before the first read is what every
			// later read returns.
			if (rootDataPath.IsValueCreated && rootDataPath.Value.NotEqualsOrdinal(value)) throw new InvalidOperationException("RootDataPath is already initialized and cannot be set again.");
			TaltatiaAppDomain.CurrentDomain.SetData("TALTATIA_ROOT_DATA_PATH", value);
		}
	}

	/// <summary>
	/// This property will throw in clients that are not written with middle tier split in mind
	/// e.g. presentation, builder, designer, etc.
	/// </summary>
	public static string DataPath
	{
		get => throwIfEmpty(dataPath.Value);
		set
		{
			// Reassigning the same string is allowed, so an init routine can run again with
			// identical values.
			if (dataPath.IsValueCreated && dataPath.Value.NotEqualsOrdinal(value)) throw new InvalidOperationException("DataPath is already initialized and cannot be set again.");
			TaltatiaAppDomain.CurrentDomain.SetData("TALTATIA_DATA_PATH", value);
			// Reading the lazy value here fixes it for good, so a null or empty path throws right
			// away instead of on some later read.
			if (!dataPath.IsValueCreated && string.IsNullOrEmpty(dataPath.Value))
				throw new ApplicationException($"DataPath is empty\r\n{new StackTrace(true)}");

		}
	}

	/// <summary>
	/// This never forces the lazy read, so it stays false until something has read DataPath, even
	/// if the domain data is already filled.
	/// </summary>
	public static bool IsDataPathSet => dataPath.IsValueCreated && dataPath.Value.IsNotEmpty();

	/// <summary>
	/// This path is used to resolve PluginPath, fops_path, IncludePath, ResPath, etc.
	/// </summary>
	public static string BasePath
	{
		get => throwIfEmpty(basePath.Value);
		set
		{
			if (basePath.IsValueCreated && basePath.Value.NotEqualsOrdinal(value)) throw new InvalidOperationException("BasePath is already initialized and cannot be set again.");
			TaltatiaAppDomain.CurrentDomain.SetData("TALTATIA_DLL_BASE_PATH", value);
		}
	}

	public static string AsnetPath
	{
		get => throwIfEmpty(asnetPath.Value);
		set
		{
			if (asnetPath.IsValueCreated && asnetPath.Value.NotEqualsOrdinal(value)) throw new InvalidOperationException("AsnetPath is already initialized and cannot be set again.");
			// Both keys are written because the lazy getter falls back to TALTATIA_DLL_PATH, and
			// CopyDomainInfo forwards only TALTATIA_DLL_PATH to new domains.
			TaltatiaAppDomain.CurrentDomain.SetData("TALTATIA_DLL_ASNET_PATH", value);
			TaltatiaAppDomain.CurrentDomain.SetData("TALTATIA_DLL_PATH", value);
		}
	}

	public static string StimulsoftPath
	{
		get => throwIfEmpty(stimulsoftPath.Value);
		set
		{
			if (stimulsoftPath.IsValueCreated && stimulsoftPath.Value.NotEqualsOrdinal(value)) throw new InvalidOperationException("StimulsoftPath is already initialized and cannot be set again.");
			TaltatiaAppDomain.CurrentDomain.SetData("TALTATIA_DLL_STIMULSOFT_PATH", value);
		}
	}

	public static string DevExpressPath
	{
		get => throwIfEmpty(devExpressPath.Value);
		set
		{
			if (devExpressPath.IsValueCreated && devExpressPath.Value.NotEqualsOrdinal(value)) throw new InvalidOperationException("DevExpressPath is already initialized and cannot be set again.");
			TaltatiaAppDomain.CurrentDomain.SetData("TALTATIA_DLL_DEVEXPRESS_PATH", value);
		}
	}

	public static string AsnetVersion
	{
		get => throwIfEmpty(asnetVersion.Value);
		set
		{
			if (asnetVersion.IsValueCreated && asnetVersion.Value.NotEqualsOrdinal(value)) throw new InvalidOperationException("AsnetVersion is already initialized and cannot be set again.");
			TaltatiaAppDomain.CurrentDomain.SetData("TALTATIA_ASNET_VERSION", value);
		}
	}

	public static string NetRuntime
	{
		get => throwIfEmpty(netRuntime.Value);
		set
		{
			if (netRuntime.IsValueCreated && netRuntime.Value.NotEqualsOrdinal(value)) throw new InvalidOperationException("NetRuntime is already initialized and cannot be set again.");
			TaltatiaAppDomain.CurrentDomain.SetData("TALTATIA_NET_RUNTIME", value);
		}
	}

	public static string ServiceId
	{
		get => throwIfEmpty(serviceId.Value);
		set
		{
			if (serviceId.IsValueCreated && serviceId.Value.NotEqualsOrdinal(value)) throw new InvalidOperationException("ServiceId is already initialized and cannot be set again.");
			// Both keys are written because the getter prefers DomainInstanceName and only falls
			// back to TALTATIA_SERVICE_ID.
			TaltatiaAppDomain.CurrentDomain.SetData("TALTATIA_SERVICE_ID", value);
			TaltatiaAppDomain.CurrentDomain.SetData("DomainInstanceName", value);
		}
	}

	/// <summary>
	/// We use weird value return because Middletier .net can be configured as standalone service
	/// where the value is empty "", and we want post fix to be empty in message queue also.
	/// Which is not the case, if we send null value.
	/// </summary>
	public static string ServicePostfix
	{
		// No empty check here, so an empty postfix from a standalone setup passes through
		// unchanged.
		get => servicePostfix.Value;
		set
		{
			if (servicePostfix.IsValueCreated && servicePostfix.Value.NotEqualsOrdinal(value)) throw new InvalidOperationException("ServicePostfix is already initialized and cannot be set again.");
			// This writes to the same TALTATIA_SERVICE_ID key as the ServiceId setter, so whichever
			// runs last owns that key's value.
			TaltatiaAppDomain.CurrentDomain.SetData("TALTATIA_SERVICE_ID", value);
			TaltatiaAppDomain.CurrentDomain.SetData("DomainPostFix", value);
		}
	}

	public static string ServiceStartArgs
	{
		get => serviceStartArgs.Value;
		set
		{
			if (serviceStartArgs.IsValueCreated && serviceStartArgs.Value.NotEqualsOrdinal(value)) throw new InvalidOperationException("ServiceStartArgs is already initialized and cannot be set again.");
			TaltatiaAppDomain.CurrentDomain.SetData("TALTATIA_SERVICE_ARGS", value);
		}
	}

	public static string DomainVersion
	{
		get => domainVersion.Value;
		set
		{
			if (domainVersion.IsValueCreated && domainVersion.Value.NotEqualsOrdinal(value)) throw new InvalidOperationException("DomainVersion is already initialized and cannot be set again.");
			TaltatiaAppDomain.CurrentDomain.SetData("DomainVersion", value);
		}
	}


	/// <summary>
	/// CallerMemberName supplies the property name, for example "DataPath", so the exception shows
	/// which setting was missing.
	/// </summary>
	private static string throwIfEmpty(string val, [CallerMemberName] string key = null)
	{
		if (string.IsNullOrEmpty(val))
			throw new ApplicationException($"Value is empty: key = {key}\r\n{new StackTrace(true)}");

		return val;
	}

	private static string getDllPath()
	{
		var codeBase = System.Reflection.Assembly.GetExecutingAssembly().Location;
		// Location is normally a plain path, so this removal and the slash swap usually change
		// nothing. They only matter for a URI-style value.
		codeBase = codeBase.RemoveFromBegin("file:///");
		codeBase = codeBase.Replace("/", "\\");
		return Path.GetDirectoryName(codeBase);
	}

	/// <summary>
	/// This init is used for standalone Middletier services.
	/// In standalone desktop apps - this init uses the same path for all dlls, all data, etc.
	/// </summary>
	public static void InitStandalone()
    {
		var standaloneDllPath = getDllPath();
		var asnetPath = standaloneDllPath;

		string basePath = standaloneDllPath;
		string stimulsoftPath = standaloneDllPath;
		string devExpresPath = standaloneDllPath;

		string rootDataPath = Path.Combine(standaloneDllPath, "working");
		string dataPath = rootDataPath;

		string asnetVersion = "Standalone";
		string netRuntime = "Standalone";
		string serviceId = "Standalone";
		string serviceStartArgs = "Standalone";
		string domainVersion = ".";

		// Path. This information is aggregated from multiple places in all projects. (local argument, local settings, registry)
		BasePath = basePath;
		// AsnetPath is set before the data paths, so a throw in a later setter leaves the earlier
		// settings already written to the domain.
		AsnetPath = asnetPath;
		StimulsoftPath = stimulsoftPath;
		DevExpressPath = devExpresPath;

		// Data
		RootDataPath = rootDataPath;
		// This goes after RootDataPath because the DataPath setter reads its lazy value at once,
		// and it throws if this is empty.
		DataPath = dataPath;

		// Version
		AsnetVersion = asnetVersion;
		NetRuntime = netRuntime;

		// Service
		ServiceId = serviceId;
		ServiceStartArgs = serviceStartArgs;
		// Each setter throws if its value was already read with a different content, so this must
		// run before anything reads these settings.
		DomainVersion = domainVersion;
	}

	/// <summary>
	/// This init is used ONLY by ClickOnce, Direct Slot, USB dongle version of the client.
	/// </summary>
	public static void InitClientWindow()
    {
	}

	/// <summary>
	/// This init is used by the Windows service server
	/// </summary>
	public static void InitOldServer(string versionId)
    {
		var commonAppDataPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
		// This reads the existing setting, so AsnetPath must already be set or this throws.
		// Setting it back to itself then passes the same-value check.
		var asnetPath = AsnetPath;

		string basePath = asnetPath;
		string stimulsoftPath = asnetPath;
		string devExpresPath = asnetPath;

		string rootDataPath = Path.Combine(commonAppDataPath, "TALTATIA Software", "Taltatia Server");
		// The data folder is versioned. With versionId "X", DataPath becomes RootDataPath plus
		// "\X".
		string dataPath = Path.Combine(rootDataPath, versionId);

		string asnetVersion = "Old";
		string netRuntime = "Old";

		// Path. This information is aggregated from multiple places in all projects. (local argument, local settings, registry)
		BasePath = basePath;
		AsnetPath = asnetPath;
		StimulsoftPath = stimulsoftPath;
		DevExpressPath = devExpresPath;

		// Data
		RootDataPath = rootDataPath;
		DataPath = dataPath;

		// Version
		AsnetVersion = asnetVersion;
		NetRuntime = netRuntime;
	}

	/// <summary>
	/// This init is used by Presentation / Middletier application / Middletier service / Message box to other Midlle tier (Java) processes
	/// In some cases it is used to enhance paths of data path.
	/// </summary>
	public static void InitPresentation()
    {
		var classicDll = getDllPath();
		var basePath = classicDll;
		// Only AsnetPath is set here, so the other settings must be set elsewhere before they are
		// read.
		AsnetPath = basePath;
    }

	/// <summary>
	/// This method should be called when creating new AppDomain that also needs to know tenant ID
	/// </summary>
	/// <param name="newDomain"></param>
	public static void CopyDomainInfo(ITaltatiaAppDomain newDomain)
	{
		var domainInstanceName = TaltatiaAppDomain.CurrentDomain.GetData("DomainInstanceName");
		// Only keys that are present are copied. A null value leaves the new domain without that
		// key, so its own lazy fallbacks still apply.
		if (domainInstanceName != null)
			newDomain.SetData("DomainInstanceName", domainInstanceName);

		var domainPostfix = TaltatiaAppDomain.CurrentDomain.GetData("DomainPostFix");
		if (domainPostfix != null)
			newDomain.SetData("DomainPostFix", domainPostfix);

		var dataPath = TaltatiaAppDomain.CurrentDomain.GetData("TALTATIA_DATA_PATH");
		if (dataPath != null)
			newDomain.SetData("TALTATIA_DATA_PATH", dataPath);

		var dllPath = TaltatiaAppDomain.CurrentDomain.GetData("TALTATIA_DLL_PATH");
		if (dllPath != null)
			newDomain.SetData("TALTATIA_DLL_PATH", dllPath);
	}
}

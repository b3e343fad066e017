/*
 * Tracks wrapped app domains and hands out named objects that are created once per name and then
 * reused. In single-domain mode the domain list comes from a set filled by RegisterAppDomain and
 * emptied by UnRegisterAppDomain; otherwise it wraps the current domain on each call. Named
 * objects sit in a static dictionary inside a nested class, reached either directly or through an
 * instance made by the target domain's CreateInstanceAndUnwrap.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using SyviRo.Loader.CommunicationCore.Utils;

namespace SyviRo.Loader.CommunicationCore;

public static class AppDomainsExtension {
	/// <summary>
	/// Used as a set: key and value are the same domain, so a duplicate TryAdd and a TryRemove of
	/// an absent domain both do nothing.
	/// </summary>
	[TaltatiaStaticConstantOK]
	static readonly ConcurrentDictionary<ITaltatiaAppDomain, ITaltatiaAppDomain> appDomainList = new();
	/// <summary>
	/// Do not use this AppDomain not like the System.AppDomain.CurrentDomain, maybe a isolated appdomain!!!
	/// </summary>
	[TaltatiaStaticConstantOK]
	internal static readonly ITaltatiaAppDomain MainAppDomain = getMainTaltatiaAppDomain();

	[MethodImpl(MethodImplOptions.NoInlining)]
	public static List<ITaltatiaAppDomain> GetAppDomainList() {
		if (TaltatiaAppDomainFactory.SingleDomain) {
			// Returns a snapshot; later registrations do not change it.
			return appDomainList.Keys.ToList();
		}
		return getAppDomainList().Select(TaltatiaAppDomain.GetOrCreate).ToList();
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	static List<AppDomain> getAppDomainList() {
		return new List<AppDomain>() { AppDomain.CurrentDomain };
	}

	internal static void RegisterAppDomain(ITaltatiaAppDomain ad) {
		appDomainList.TryAdd(ad, ad);
	}
	internal static void UnRegisterAppDomain(ITaltatiaAppDomain ad) {
		appDomainList.TryRemove(ad, out _);
	}

	static ITaltatiaAppDomain getMainTaltatiaAppDomain() {
		var ad = getMainAppDomain();
		return TaltatiaAppDomain.GetOrCreate(ad);
	}


	/// <summary>
	/// Do not use this AppDomain not like the System.AppDomain.CurrentDomain, maybe a isolated appdomain!!!
	/// </summary>
	static AppDomain getMainAppDomain() {
		AppDomain? mainAppDomain = null;
		mainAppDomain ??= AppDomain.CurrentDomain;
		return mainAppDomain;
	}

	public static T? TryGetAppDomainObject<T>(ITaltatiaAppDomain appDomain, string name)
		where T : TaltatiaMarshalByRefObjectBase, new() {
		try {
			// A null domain returns null directly; any exception from creation, unwrap or the cast
			// also ends in null.
			if (appDomain is not null) {
				using var domaincontext = new TaltatiaThreadDomainContext(appDomain);
				var type = typeof(appDomainDictionary);
				var proxy = (appDomainDictionary)appDomain.CreateInstanceAndUnwrap(
					type.Assembly.FullName!, type.FullName ?? "noname");
				return proxy.tryGetSingleDomainObject<T>(name);
			}
		} catch {
			// ignored
		}
		return null;
	}

	public static T? TryGetAppDomainObject<T>(string name)
		where T : TaltatiaMarshalByRefObjectBase, new() {
		try {
			var proxy = new appDomainDictionary();
			return proxy.tryGetSingleDomainObject<T>(name);
		} catch {
			// ignored
		}
		return null;
	}

	class appDomainDictionary : TaltatiaMarshalByRefObjectBase {
		[TaltatiaStaticConstantOK]
		private static Dictionary<string, TaltatiaMarshalByRefObjectBase> appDomainData = new();

		internal T tryGetSingleDomainObject<T>(string name)
			where T : TaltatiaMarshalByRefObjectBase, new() {
			lock (appDomainData) {
				// If the name was stored with another type, this cast throws, and the public
				// callers turn that into null.
				if (appDomainData.TryGetValue(name, out var o)) {
					return (T)o;
				}

				// The lock covers both lookup and insert, so concurrent first calls for one name
				// still store a single instance.
				var data = new T();
				appDomainData.Add(name, data);
				return data;
			}
		}
	}
}

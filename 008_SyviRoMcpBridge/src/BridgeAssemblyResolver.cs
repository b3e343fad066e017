using System.Reflection;

namespace SyviRo.Mcp.Bridge;

/// <summary>
/// The bridge ships in the loader's root folder beside the loader executable, while its libraries
/// (Newtonsoft.Json) come with the loader builds in the version-named subfolders. Assemblies that
/// the default probing does not find are looked up in the bridge's own folder and then in those
/// subfolders, highest version first.
/// </summary>
public static class BridgeAssemblyResolver
{
    private static int registered;

    /// <summary>
    /// Registers the resolver once; later calls do nothing.
    /// </summary>
    public static void EnsureRegistered()
    {
        if (Interlocked.Exchange(ref registered, 1) == 1)
        {
            return;
        }

        AppDomain.CurrentDomain.AssemblyResolve += OnAssemblyResolve;
    }

    private static Assembly OnAssemblyResolve(object sender, ResolveEventArgs args)
    {
        var fileName = new AssemblyName(args.Name).Name + ".dll";
        var baseFolder = AppContext.BaseDirectory;

        var candidates = new List<string> { Path.Combine(baseFolder, fileName) };
        if (Directory.Exists(baseFolder))
        {
            candidates.AddRange(Directory.GetDirectories(baseFolder)
                .Select(folder => (Folder: folder, Version: Version.TryParse(Path.GetFileName(folder), out var version) ? version : null))
                .Where(entry => entry.Version != null)
                .OrderByDescending(entry => entry.Version)
                .Select(entry => Path.Combine(entry.Folder, fileName)));
        }

        foreach (var candidate in candidates)
        {
            if (!File.Exists(candidate))
            {
                continue;
            }

            try
            {
                return Assembly.LoadFrom(candidate);
            }
            catch (Exception ex) when (ex is IOException or BadImageFormatException)
            {
                Console.Error.WriteLine($"[Bridge] Cannot load {candidate}: {ex.Message}");
            }
        }

        return null;
    }
}

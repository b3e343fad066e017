using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.Loader;
using System.Threading;

namespace SyviRo.Loader.Win;

/// <summary>
/// Process-wide start-up support: resolving the visual loader's dependencies and starting the Win
/// loader that the communication service chose for another runtime.
/// </summary>
public static class LoaderRuntimeSupport
{
    /// <summary>
    /// AppDomain key under which StartVisualFromResponse stores the visual loader's path.
    /// </summary>
    private const string VisualLoaderPathAppDomainKey = "VisualLoaderPath";

    private static int assemblyResolveRegistered;

    /// <summary>
    /// Registers the resolver once per process, however often it is called.
    /// </summary>
    public static void EnsureAssemblyResolveRegistered()
    {
        if (Interlocked.Exchange(ref assemblyResolveRegistered, 1) != 0)
            return;

        AppDomain.CurrentDomain.AssemblyResolve += ResolveAssembly;
    }

    /// <summary>
    /// The visual loader is loaded from the service's folder, so the libraries it references are
    /// looked for beside it first and then beside this loader.
    /// </summary>
    private static Assembly ResolveAssembly(object sender, ResolveEventArgs args)
    {
        var simpleName = new AssemblyName(args.Name).Name;
        if (string.IsNullOrEmpty(simpleName))
            return null;

        var visualLoaderPath = AppDomain.CurrentDomain.GetData(VisualLoaderPathAppDomainKey) as string;
        var probeFolders = new[]
        {
            string.IsNullOrWhiteSpace(visualLoaderPath) ? null : Path.GetDirectoryName(Path.GetFullPath(visualLoaderPath)),
            AppContext.BaseDirectory
        };

        foreach (var folder in probeFolders)
        {
            if (string.IsNullOrWhiteSpace(folder))
                continue;

            var candidatePath = Path.Combine(folder, simpleName + ".dll");
            if (File.Exists(candidatePath))
                return AssemblyLoadContext.Default.LoadFromAssemblyPath(candidatePath);
        }

        return null;
    }

    /// <summary>
    /// Starts the other Win loader with the same start arguments, from its own folder.
    /// </summary>
    public static ProcessStartInfo CreateWinLoaderProcessStartInfo(string loaderPath, string[] startArgs)
    {
        var startInfo = new ProcessStartInfo(loaderPath)
        {
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(Path.GetFullPath(loaderPath)) ?? string.Empty
        };

        foreach (var arg in startArgs ?? [])
        {
            if (!string.IsNullOrEmpty(arg))
                startInfo.ArgumentList.Add(arg);
        }

        return startInfo;
    }
}

using System;
using SyviRo.Loader.CommunicationCore;

namespace SyviRo.Loader.Win;

/// <summary>
/// "#LOADER_NO_RESTART;" tells the Win loader that whoever started it switches runtimes itself:
/// instead of starting the other loader, this one exits with a code naming the runtime needed.
/// </summary>
public static class WinLoaderRestartExitCodeHelper
{
    public const string LoaderNoRestartDirective = "LOADER_NO_RESTART";

    public static bool HasLoaderNoRestartDirective(string[] args)
    {
        if (args == null)
            return false;

        foreach (var arg in args)
        {
            if (SyviRo.Utils.StringExtensions.HasDirective(arg, LoaderNoRestartDirective))
                return true;
        }

        return false;
    }

    /// <summary>
    /// The exit code is the major version of the runtime the server needs (4 for .NET Framework
    /// 4.8, 8 for "net8.0-windows"). It is given only when the service has a loader to switch to
    /// and the runtime label can be read.
    /// </summary>
    public static bool TryGetExitCode(string serverRuntime, string winLoaderPath, out int exitCode)
    {
        exitCode = 0;
        if (string.IsNullOrWhiteSpace(winLoaderPath))
            return false;

        if (!RuntimeVersionHelper.TryParseRuntimeLabel(serverRuntime, out var major) || major <= 0)
            return false;

        exitCode = major;
        return true;
    }
}

/*
 * Appends timestamped lines to an optional debug log in the local user folder and swallows any
 * failure so the caller is never affected; App adds nothing here beyond its declaration.
 */
using System;
using System.Windows;
using SyviRo.Loader.Win.Utils;

namespace SyviRo.Loader.Win;

internal static class WinOptionalProcessLog
{
    private const string LogFileName = "Loader.Win.debug.log";

    public static void Write(string message)
    {
        try
        {
            var path=System.IO.Path.Combine(LoaderStoragePaths.GetLocalUserFolderPath(), LogFileName);
            // Logging is opt-in: nothing is written unless the log file already exists.
            if(!System.IO.File.Exists(path)) return;
            var line=DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture)+" "+(message??string.Empty)+Environment.NewLine;
            System.IO.File.AppendAllText(path, line, new System.Text.UTF8Encoding(false));
        }
        catch(Exception)
        {
        }
    }
}

/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App : Application;

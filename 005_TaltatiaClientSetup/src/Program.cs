/*
 * Writes an MSI embedded in the program to disk and either leaves it there or installs it through
 * msiexec. Main picks the mode from the first argument: extract or expand writes the MSI beside
 * the executable, while anything else, including no argument, writes it to the temp folder and
 * builds an msiexec command line from the switches. The install path then waits for msiexec and
 * deletes the temp copy. ExtractMsiToFolder serves both paths and prints the error and returns
 * null when the write fails.
 */
using System;
using System.Linq;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Taltatia.Client.Setup
{
    class Program
    {
        static string GetExeDirectory()
        {
            string exePath = Environment.ProcessPath;
            // GetDirectoryName yields null when ProcessPath is null, so the current directory is
            // used instead.
            return Path.GetDirectoryName(exePath) ?? Environment.CurrentDirectory;
        }

        static void Main(string[] args)
        {
            // Leading slashes and dashes are stripped, so "/Extract" and "--extract" both match.
            // An unrecognised first argument falls through to install and is still scanned there
            // as an option.
            string cmd = args.Length > 0
                ? args[0].TrimStart('/', '-').ToLowerInvariant()
                : "";

            switch (cmd)
            {
                case "extract":
                case "expand":
                    RunExtract();
                    break;

                case "help":
                case "?":
                    ShowHelp();
                    break;

                default:
                    RunInstall(args);
                    break;
            }
        }

        static void RunExtract()
        {
            string sourceDir = GetExeDirectory();
            string dest = ExtractMsiToFolder(sourceDir);
            if (dest != null)
                Console.WriteLine($"MSI extracted to: {dest}");
            else
            {
                Console.WriteLine($"ERROR: Failed to extract MSI to: {sourceDir}");
                // Exit code 2 tells a calling script that extraction failed.
                Environment.ExitCode = 2;
            }
        }

        static void RunInstall(string[] args)
        {
            // Any argument containing "silent" anywhere, in any case, turns silent mode on. The
            // words "quiet" and "q" must match exactly once their prefixes are stripped.
            bool silent = args.Any(a =>
                a.ToLowerInvariant().Contains("silent")) ||
                args.Any(a => { var s = a.TrimStart('/', '-').ToLowerInvariant(); return s == "quiet" || s == "q"; });

            // Inner dashes are removed too, so "--no-service" and "/noservice" both match,
            // ignoring case.
            bool noService = args.Any(a =>
                a.TrimStart('/', '-').Replace("-", "").Equals("noservice", StringComparison.OrdinalIgnoreCase));

            string logPath = GetNamedArgValue(args, "log");

            string sourceDir = GetExeDirectory();
            // The MSI runs from the temp folder, so the executable's own folder is passed
            // separately as a property. On null the error has already been printed.
            string msiPath = ExtractMsiToFolder(Path.GetTempPath());
            if (msiPath == null)
                return;

            try
            {
                string msiArgs = $"/i \"{msiPath}\" KARATSETUPSOURCEDIR=\"{sourceDir}\"";
                if (silent)
                    msiArgs += " /qn";
                if (noService)
                    msiArgs += " NOSTARTSERVICE=1";
                if (!string.IsNullOrWhiteSpace(logPath))
                    msiArgs += $" /l*v \"{logPath.Trim('"')}\"";

                var proc = new Process
                {
                    StartInfo = { FileName = "msiexec.exe", Arguments = msiArgs }
                };
                proc.Start();
                // Waiting keeps the cleanup below from deleting the MSI while msiexec still reads
                // it.
                proc.WaitForExit();
            }
            finally
            {
                try { if (File.Exists(msiPath)) File.Delete(msiPath); } catch { }
            }

            Thread.Sleep(1000);
        }

        /// <summary>
        /// In "name:value" form it splits at the first colon, so "--log:C:\Temp\a.log" gives
        /// "C:\Temp\a.log". In bare "name" form it returns the next argument. It returns null when
        /// the name is absent.
        /// </summary>
        static string GetNamedArgValue(string[] args, string name)
        {
            for (int i = 0; i < args.Length; i++)
            {
                var raw = args[i].TrimStart('/', '-');
                int colon = raw.IndexOf(':');
                if (colon > 0)
                {
                    if (string.Equals(raw.Substring(0, colon), name, StringComparison.OrdinalIgnoreCase))
                        return raw.Substring(colon + 1);
                }
                else if (string.Equals(raw, name, StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
                {
                    return args[i + 1];
                }
            }
            return null;
        }

        static void ShowHelp()
        {
            Console.WriteLine("Taltatia.Client.NetCore.Setup.exe [command] [options]");
            Console.WriteLine();
            Console.WriteLine("Commands:");
            Console.WriteLine("  (none)          Install TALTATIA Client (default)");
            Console.WriteLine("  extract/expand  Extract embedded MSI to current exe directory");
            Console.WriteLine("  help/?          Show this help");
            Console.WriteLine();
            Console.WriteLine("Options:");
            Console.WriteLine("  silent / --quiet / /q  Silent installation (no UI, passes /qn to msiexec)");
            Console.WriteLine("  --no-service         Do not start TALTATIA Update Client service after install");
            Console.WriteLine("  --log:<path>         Write verbose MSI log to specified file");
            Console.WriteLine("                       e.g. --log:C:\\Temp\\install.log");
        }

        static string ExtractMsiToFolder(string targetFolder)
        {
            // The fixed file name means any earlier copy in the folder is overwritten.
            string path = Path.Combine(targetFolder, "SyviRo.Client.Installer.NetCore.64.msi");
            try
            {
                File.WriteAllBytes(path, ResourceFile.SyviRo_Client_Installer_NetCore_64);
                return path;
            }
            catch (Exception ex)
            {
                Console.WriteLine("ERROR: " + ex.Message);
                return null;
            }
        }
    }
}

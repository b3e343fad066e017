using System.Text;

namespace SyviRo.Mcp.Bridge;

/// <summary>
/// Keeps a copy of the bridge's log (its standard error) in a file in the client's log folder, as
/// the assistant that starts the bridge usually shows none of it.
/// </summary>
public static class BridgeFileLog
{
    private static readonly object SyncRoot = new();
    private static string logPath;

    /// <summary>
    /// Starts copying standard error into the log file and returns the file's path, or null where
    /// the file cannot be opened (no log is kept then). Later calls return the same path.
    /// </summary>
    public static string TryEnable()
    {
        lock (SyncRoot)
        {
            if (logPath != null)
            {
                return logPath;
            }

            try
            {
                var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TALTATIA Software", "Taltatia Client", "Logs", "Mcp");
                Directory.CreateDirectory(folder);
                var path = Path.Combine(folder, "SyviRo.Mcp.Bridge.log");

                // Several bridges (one per assistant session) may append to the same file.
                var stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
                var file = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true };
                file.WriteLine($"===== {DateTime.Now:yyyy-MM-dd HH:mm:ss} SyviRo.Mcp.Bridge pid {Environment.ProcessId} =====");

                Console.SetError(TextWriter.Synchronized(new TeeWriter(Console.Error, file)));
                logPath = path;
                return path;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return null;
            }
        }
    }

    /// <summary>
    /// Writes everything to both writers; a failing file write never stops the console one.
    /// </summary>
    private sealed class TeeWriter : TextWriter
    {
        private readonly TextWriter console;
        private readonly TextWriter file;

        public TeeWriter(TextWriter console, TextWriter file)
        {
            this.console = console;
            this.file = file;
        }

        public override Encoding Encoding => console.Encoding;

        public override void Write(char value)
        {
            console.Write(value);
            ToFile(() => file.Write(value));
        }

        public override void Write(string value)
        {
            console.Write(value);
            ToFile(() => file.Write(value));
        }

        public override void Write(char[] buffer, int index, int count)
        {
            console.Write(buffer, index, count);
            ToFile(() => file.Write(buffer, index, count));
        }

        public override void Flush()
        {
            console.Flush();
            ToFile(file.Flush);
        }

        private static void ToFile(Action write)
        {
            try
            {
                write();
            }
            catch (IOException)
            {
            }
        }
    }
}

namespace SyviRo.Utils
{

    /*************************************************************************************************
     * Achtung beim Ändern von statischen Members: Auf die Frage wann sich das TypeInitialized Flag
     * setzt gibt es verschiedene Antworten: Wenn eine statische Methode aufgerufen wird und beim
     * ersten Access auf ein statisches Member. Im zweiten Fall ist aber das TypeInitialized Flag
     * schon gesetzt bevor der statische Konstruktor aufgerufen wird. => Deshalb werden hier immer
     * alle im Konstruktor initialisierten Members als nicht const angelegt.
     ************************************************************************************************/
    internal class LogManagerContext
    {
        internal bool initialized = false;
        /// <summary>
        /// The lock objects are readonly, so every caller always locks the same instance for the
        /// life of the context.
        /// </summary>
        internal readonly System.Threading.Lock initializedLock = new();

        internal bool initializedThread = false;
        internal readonly System.Threading.Lock initializedThreadLock = new();
        internal readonly System.Threading.Lock fileLock = new();

        internal bool isCfgDefault = false; // Externe Config wird verwendet
        internal string instanceName = "";
        internal bool isOnClient = false; // Client, User, Banya oder Taltatia.CMS
        internal string logName = "";
        internal string userId = "";
        internal string applId = "";

        internal string configDir = "";
        internal string nameDir = "";
        internal string fileDir = "";
        internal string filePrefix = "";
        internal string fileDeletePrefix = "";
        internal string fileName = "";
        internal string fullFileName = "";

        internal string defaultConfigFile = "";
        internal string userConfigFile = "";

        internal string startTimeString = "";
        internal Logging.LogSettings? logSettings = null;
        /// <summary>
        /// Starts unsignaled, so a wait on it blocks until something sets it.
        /// </summary>
        internal readonly System.Threading.ManualResetEvent logQueueIsNotEmpty = new(false);
        internal readonly System.Collections.Generic.Queue<Logging.LoggingEvent> logQueue = new();
        /// <summary>
        /// Null until assigned, unlike logQueue, which always exists.
        /// </summary>
        internal System.Collections.Generic.Queue<Logging.LoggingEvent>? upgradeDebugBefore = null;
        internal int upgradeDebugAfter = 0;

        internal readonly DateTimePrecise dateTimePrecise = new(10);
        internal System.IO.Stream? fileStream = null;
        internal System.IO.StreamWriter? streamWriter = null;
        internal System.Diagnostics.Stopwatch? stopReInit = null;

        internal bool isInitializedForUser = false; // Property Tracing(Local/Networks) true wenn sicher ist, dass ein User aktuell eingeloggt ist

        /// <summary>
        /// 41943040 = 40 * 1024 * 1024 bytes. The field is an int, so it cannot hold a limit of 2
        /// GiB or more.
        /// </summary>
        internal int maxLogFileSize = 41943040; // initial 40 MByte
        internal int secondsToResetStopWatch = 15; // Restore original FlushPeriod after 15 seconds with same user
        internal int maxFilesCount = 50;

        /// <summary>
        /// MinValue as the start value, so any real file timestamp compares as later.
        /// </summary>
        internal System.DateTime configFileLastChange = System.DateTime.MinValue; // last change date from the config file

        internal int WriteErrors = 0;
        internal string? LastWriteError = null;
        internal bool StackOverflowTest = true;
    }
}

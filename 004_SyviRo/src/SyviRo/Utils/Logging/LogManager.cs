/*
 * Writes log events to a rotating text file, with one shared LogManagerContext held for all state
 * and fetched from TaltatiaAppDomain.CurrentDomain. Initialize must run first and fixes the file
 * name, the size and count limits and the settings; InitializeUser can later switch to a per-user
 * folder and file. Log filters each event through Loggable and either writes it straight to the
 * file or puts it on a queue. In queue mode, a callback registered on logQueueIsNotEmpty drains
 * that queue. Suppressed low-level events can be buffered and written after an error, and later
 * low-level events can be let through for a while.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Diagnostics;
using System.IO;
using SyviRo.Utils;
using SyviRo.Loader.CommunicationCore;
using System.Xml.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;

namespace SyviRo.Utils.Logging
{
	public static class LogManager
	{
		/// <summary>
		/// Each access calls GetDataObject by name with a factory that builds a new context. A
		/// failure is rethrown with both domain names and the current stack trace attached.
		/// </summary>
		static private LogManagerContext context
		{
			get
			{
				try
				{
					ITaltatiaAppDomain iTaltatiaAppDomain = TaltatiaAppDomain.CurrentDomain;
					return iTaltatiaAppDomain.GetDataObject<LogManagerContext>( nameof(LogManagerContext), new Func<LogManagerContext>( () => new LogManagerContext() ) );
				}
				catch( Exception exx )
				{
					string appDomain1 = TaltatiaAppDomain.CurrentDomain?.FriendlyName;
					string appDomain2 = AppDomain.CurrentDomain?.FriendlyName;

					throw new ApplicationException( $"get {nameof(LogManagerContext)} failed - {appDomain1} - {appDomain2}\r\n" + new StackTrace( true ), exx );
				}
			}
		}

		#region *** Data ***

		/// <summary>
		/// Limits several things: consecutive write failures before retries stop, the delay in ms
		/// before an event is re-queued, and the number of delete attempts in DeleteLog.
		/// </summary>
		private const int MaxErrors = 100;

		static public bool	IsInitialized
		{
			get
			{
				LogManagerContext ctx = context;
				// With no lock object yet, this reports false instead of throwing.
				if( ctx.initializedLock == null ) return false;

				using ( ctx.initializedLock.EnterScope() )
				{
					return ctx.initialized;
				}
			}
		}

		static public bool	StackOverflowTest
		{
			get => context.StackOverflowTest;
			set => context.StackOverflowTest = value;
		}

		static public string	FileName
		{
			get => context.fullFileName;
		}

		static public Lock	FileLock
		{
			get => context.fileLock;
		}

		static private string	logPrefix = "--* ";
		static public  string	LogPrefix
		{
			get => logPrefix;
		}

		static public string UserConfigFile
		{
			get => context.userConfigFile;
		}

		static public LogSettings	LogSettings
		{
			get => context.logSettings;
		}

		private static void getFileDir()
		{
			LogManagerContext ctx = context;
			string fdir = "";
			// For "Users" the folder is nameDir\<userId>, or nameDir\Logins when no user is set.
			// Any other log name writes straight into nameDir.
			if ( ctx.logName == "Users" )
			{
				fdir = Path.Combine( ctx.nameDir, ( ctx.userId == "" ? "Logins" : ctx.userId ) );
			}
			else
			{
				fdir = ctx.nameDir;
			}
			ctx.fileDir = fdir;
		}

		static public string	GetLogDir()
		{
			return context.nameDir;
		}

		private static void getFilePrefix()
		{
			LogManagerContext ctx = context;

			string pref = "";
			string delpref = "";
			// Example: userId "Admin" gives "Users_Admin_". No user but applId "App" gives
			// "Users_App_", and neither gives "Users_Login_". The delete prefix stays "Users_", so
			// pruning covers every user-log file in that folder.
			if ( ctx.logName == "Users" )
			{
				pref = ctx.logName + "_" + (( ctx.userId == "" ) ? ( ctx.applId == "" ? "Login_" : ctx.applId + "_" ) : ctx.userId + "_");
				delpref = ctx.logName + "_";
			}
			else
			{
				pref = ctx.logName + "_";
				delpref = pref;
			}

			ctx.filePrefix = pref;
			ctx.fileDeletePrefix = delpref;
		}

		private static void getFileName()
		{
			LogManagerContext ctx = context;
			// startTimeString is set by reInitManager, so each rotation produces a new name such
			// as Users_Admin_yyyyMMdd_HHmmss.log.
			ctx.fileName = ctx.filePrefix + ctx.startTimeString + ".log";
		}

		private static void getFullFileName()
		{
			LogManagerContext ctx = context;
			ctx.fullFileName = Path.Combine( ctx.fileDir, ctx.fileName );
		}

		static private void enqueueEvent( LoggingEvent ev )
		{
			LogManagerContext ctx = context;
			// With no queue object, the event is dropped without being written.
			if( ctx.logQueue == null ) return;

			if( ctx.logSettings.LogUseQueue )
			{
				// The time is stamped inside the queue lock, so timestamps rise in queue order.
				lock( ctx.logQueue )
				{
					ev.DateTime = ctx.dateTimePrecise.Now;
					ctx.logQueue.Enqueue(ev);
					ctx.logQueueIsNotEmpty.Set();
				}
			}
			else
			{
				// Without the queue, the caller's thread writes under fileLock and closes the file
				// after every event. Write failures are swallowed here.
				ev.DateTime = ctx.dateTimePrecise.Now;
				using( ctx.fileLock.EnterScope() )
				{
					try
					{
						writeLogEvent( ev, true );
					}
					catch( ThreadAbortException ) { throw; }
					catch( Exception ) { }
				}
			}
		}

		static private void writeLogQueue( WaitHandle waitHandle, int timerHandle, object arg )
		{
			LogManagerContext ctx = context;
			// Only the registered logQueueIsNotEmpty handle is accepted; any other handle means
			// the callback was bound to a different context.
			if( !object.ReferenceEquals( waitHandle, ctx.logQueueIsNotEmpty ) )
			{
				throw new ApplicationException( "Invalid context" );
			}
			if( ctx.logQueue == null )
			{
				ctx.logQueueIsNotEmpty.Reset();
				return;
			}

			using( ctx.fileLock.EnterScope() )
			{
				for( ;; )
				{
					LoggingEvent ev = null;
					int count = 0;
					count = ctx.logQueue.Count;
					// The event is reset only once the queue is seen empty, so Log can set it
					// again at any moment after this.
					if( count == 0 )
					{
						ctx.logQueueIsNotEmpty.Reset();
						break;
					}
					lock( ctx.logQueue )
					{
						ev = ctx.logQueue.Dequeue();
					}
					try
					{
						// The file stays open while more events are waiting and is closed after
						// the one that was last when counted.
						writeLogEvent( ev, ( count <= 1 ) );
					}
					catch( ThreadAbortException ) { throw; }
					catch( Exception ) { }
				}
			}
		}

		static private void writeLogEvent( LoggingEvent ev, bool closeAfterWriteArg )
		{
			LogManagerContext ctx = context;

			try
			{
				string st = ev.ToString();

				// The file is opened lazily and for append, and the folder is created first.
				// FileShare.ReadWrite lets other readers and writers open the log while it is
				// held.
				if( ctx.fileStream == null )
				{
					var dirName = Path.GetDirectoryName( ctx.fullFileName );
					if ( !string.IsNullOrEmpty( dirName ) )
						Directory.CreateDirectory( dirName );

					ctx.fileStream = File.Open( ctx.fullFileName, FileMode.Append, FileAccess.Write, FileShare.ReadWrite );
				}
				if( ctx.streamWriter == null )
				{
					ctx.streamWriter = new StreamWriter( ctx.fileStream, Encoding.UTF8 );
				}

				ctx.streamWriter.Write( st );
				ctx.streamWriter.Flush();

				// One success clears the failure count, so the first-failure and stop messages can
				// fire again after a recovery.
				ctx.WriteErrors = 0;

				ev.Dispose();
			}
			catch( ThreadAbortException exx )
			{
				Debug.WriteLine( exx.ToString() );

				throw;
			}
			catch( Exception exx )
			{
				ctx.WriteErrors++;
				ctx.LastWriteError = exx.ToString();

				// Only the 1st and the 100th consecutive failures reach the Windows Application
				// log, with event id 5001.
				if ( ctx.WriteErrors == 1 )
				{
					WriteWindowsApplicationLog(
						string.Format( "First write to file {0} failed.\r\n\r\n{1}", ctx.fullFileName, ctx.LastWriteError ), 
						EventLogEntryType.Error, 5001, "Nordwind Suite", "Application" );
				}
				else if ( ctx.WriteErrors == MaxErrors )
				{
					WriteWindowsApplicationLog(
						string.Format( "Write to file {0} failed. Logging stopped.\r\n\r\n{1}", ctx.fullFileName, ctx.LastWriteError ), 
						EventLogEntryType.Error, 5001, "Nordwind Suite", "Application" );
				}
				// Below 100 failures in queue mode, the thread sleeps 100 ms and the event goes
				// back on the queue for a retry. In direct mode, or after 100 failures, it is
				// lost.
				if( ctx.WriteErrors < MaxErrors && ctx.logSettings.LogUseQueue )
				{
					lock( ctx.logQueue )
					{
						TaltatiaThread.Sleep( MaxErrors );
						ctx.logQueue.Enqueue(ev);
						ctx.logQueueIsNotEmpty.Set();
					}
				}
			}
			finally
			{
			    // This runs even after a failure, so a failed write never leaves the stream
			    // half-open when closing was requested.
			    if( closeAfterWriteArg )
				{
					closeStream();
				}
			}
		}

		private static void closeStream()
		{
			LogManagerContext ctx = context;

			// Callers already holding fileLock re-enter it here. Each field is nulled in finally,
			// so the next write reopens the file even if Close throws.
			using( ctx.fileLock.EnterScope() )
			{
				if ( ctx.streamWriter != null )
				{
					try 
					{
						ctx.streamWriter.Flush();			
						ctx.streamWriter.Close();
						ctx.streamWriter.Dispose();
					}
					finally
					{
						ctx.streamWriter = null;
					}
				}
				if( ctx.fileStream != null )
				{
					try
					{
						ctx.fileStream.Close();
						ctx.fileStream.Dispose();
					}
					finally
					{
						ctx.fileStream = null;
					}
				}
			}
		}

		private static void getDefaultConfigFile()
		{
			LogManagerContext ctx = context;
			if( string.IsNullOrEmpty( ctx.configDir ) )
				throw new InvalidOperationException( "getDefaultConfigFile failed - configDir is empty" );

			// This is configDir\Logging.xml. InitializeUser calls it again after configDir
			// changes.
			ctx.defaultConfigFile = ctx.configDir + "\\Logging.xml";
		}

		private static void getUserConfigFile()
		{
			LogManagerContext ctx = context;
			if( ctx.userId == "" )
			{
				// With no user, the user config path is empty and readLogSettings falls back to
				// the default file.
				ctx.userConfigFile = "";
			}
			else
			{
				if( string.IsNullOrEmpty( ctx.configDir ) )
					throw new InvalidOperationException( "getDefaultConfigFile failed - configDir is empty" );

				// Example: userId "Admin" gives configDir\Users\Logging_Admin.xml.
				ctx.userConfigFile = Path.Combine(ctx.configDir, "Users") + "\\Logging_" + ctx.userId + ".xml";
			}
		}

		#endregion
		#region *** Init ***

		static public void	Initialize( bool isonclient, string? instanceName, bool isDefaultConfig, string logname, string namedir, string configdir, string applid )
		{
			// This fails fast when already initialized. The check inside the lock repeats it, so
			// two racing callers cannot both set up the context.
			if( IsInitialized )
			{
				throw new ApplicationException( nameof(LogManager) + "." +nameof(context) + "." + nameof(Initialize) + " - Initialize was already done." );
			}
			LogManagerContext ctx = context;
			using( ctx.initializedLock.EnterScope() )
			{
				if( !ctx.initialized )
				{
					ctx.isOnClient = isonclient;
					ctx.instanceName = instanceName;
					ctx.applId = applid;
					ctx.logName = logname;
					ctx.nameDir = namedir;
					ctx.configDir = configdir;
					ctx.isCfgDefault = isDefaultConfig;

					ctx.maxLogFileSize = 102400000;		// 100 MB = 100 * 1024 * 1000
					ctx.secondsToResetStopWatch = 15;	// 15 sec
					ctx.maxFilesCount = 20;

					// The order matters. reInitManager needs logName and nameDir, and
					// readLogSettings needs configDir. initialized is set last, so IsInitialized
					// becomes true only after setup is complete.
					ctx.isInitializedForUser = false;
					reInitManager();
					readLogSettings();
					ctx.stopReInit = new Stopwatch();
					ctx.stopReInit.Start();
					ctx.initialized = true;
				}
			}
		}

		static public string[]	ReadInitializationConfig()
		{
			LogManagerContext ctx = context;
			// Returns values in Initialize's parameter order, with the bools as "True"/"False"
			// text.
			return new string[] { ctx.isOnClient.ToString(), 
				ctx.instanceName, ctx.isCfgDefault.ToString(), ctx.logName, ctx.nameDir, ctx.configDir, ctx.applId };
		}

		static private void	reInitManager()
		{
			LogManagerContext ctx = context;
			// Reduces the timestamp to yyyyMMdd_HHmmss, so file names sort by start time.
			ctx.startTimeString = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss").Replace("-", "").Replace(' ', '_').Replace(":", "");
			getFileDir();
			getFilePrefix();
			getFileName();
			getFullFileName();

			if( Directory.Exists( ctx.fileDir ) )
			{
				// Names sort by time, so the oldest come first. Example: with 25 matching files
				// the upper bound is 24, upper is 24 − 20 = 4, and indices 0–3 are deleted. Files
				// that cannot be deleted are skipped.
				var filenames = Directory.GetFiles( ctx.fileDir, ctx.fileDeletePrefix + "*" ).OrderBy( fn => fn ).ToArray();
				int upper = filenames.GetUpperBound( 0 ) - ctx.maxFilesCount;
				for( int i = 0; i < upper; i++ )
				{
					try
					{
						File.Delete( filenames[ i ] );
					}
					catch( ThreadAbortException ) { throw; }
					catch
					{ }
				}
			}
		}

		static private void	readLogSettings()
		{
			LogManagerContext ctx = context;
			// Each call starts from fresh settings. On a client no file is read, and the defaults
			// stay in place.
			ctx.logSettings = new LogSettings();

			if( !ctx.isOnClient )
			{
				if (ctx.isInitializedForUser)
				{ 
					// v pripade Useru nejdrive se pokusim nacist soubor nactenym User_
					getUserConfigFile();
					if (File.Exists(ctx.userConfigFile))
					{
						ctx.logSettings.ReadSettings(ctx.userConfigFile);
					}
					else
					{
						// kdyz neexistuje, tak ze souboru nactenyho pro Logins
						ctx.logSettings.ReadSettings(ctx.defaultConfigFile);
					}
				}
				else
				{
					getDefaultConfigFile();
					if (File.Exists(ctx.defaultConfigFile))
					{
						ctx.logSettings.ReadSettings(ctx.defaultConfigFile);
					}
					else
					{
						// When there is no default file, defaults are created and written out so
						// they can be edited. A Cache server process does not write this file.
						ctx.logSettings.SetAsDefault(ctx.isCfgDefault);
						bool isCacheServer = ctx.logName.EqualsOrdinal("Server") && ctx.applId.StartsWithOrdinal("Cache");
						if (!isCacheServer)
							ctx.logSettings.WriteSettings(ctx.defaultConfigFile);
					}
				}
				// This records the time that reInit later compares against to detect edits to the
				// default config file.
				ctx.configFileLastChange = File.GetLastWriteTimeUtc(ctx.defaultConfigFile);
			}
		}

		static public void	InitializeUser( string user )
		{
			if( !IsInitialized )
			{
				throw new ApplicationException( nameof(LogManager) + "." +nameof(context) + "." + nameof(InitializeUser) + " - Initialize was not done." );
			}
			LogManagerContext ctx = context;
			// Switching users is refused once a user is set, except when instanceName is
			// "Standalone".
			if( ctx.userId != "" && ctx.instanceName != "Standalone" )
			{
				throw new ApplicationException( nameof(LogManager) + "." +nameof(context) + "." + nameof(InitializeUser) + " - InitializeUser was already done." );
			}

			if( ctx.logSettings.LogUseQueue )
			{
				// Events already queued are written to the old file before the name changes.
				Flush();
				closeStream();
			}

			ctx.maxLogFileSize = 10240000;		// 10 MB = 10 * 1024 * 1000
			ctx.secondsToResetStopWatch = 5;	// 5 sec
			ctx.maxFilesCount = 50;

			// Normalises case. Example: "aDMIN" becomes "Admin", and a one-letter name works
			// because Substring(1) returns "".
			ctx.userId = user == "" ? "" : user.Substring(0, 1).ToUpperInvariant() + user.Substring(1).ToLowerInvariant();
			ctx.logName = "Users";
			TaltatiaDirectories.SetUserConfigDir( out string nameDir, out string configDir );
			ctx.nameDir = nameDir;
			ctx.configDir = configDir;
			ctx.isInitializedForUser = true;
			reInitManager();
			// This runs before readLogSettings so the fallback default path points into the new
			// user config folder.
			getDefaultConfigFile();
			readLogSettings();
		}

		static public void SetSettingsData( string data )
		{
			context.logSettings.SetData( data );
		}

		//Metoda ukladajici nastaveni
		static public string GetSettingsData()
		{
			return context.logSettings.GetData();
		}

		#endregion
		#region *** Log ***

		static private void	reInit()
		{
			LogManagerContext ctx = context;
			// Checks run at most once per secondsToResetStopWatch seconds (15, or 5 after
			// InitializeUser). They never run on a client.
			if( ctx.stopReInit != null && ctx.stopReInit.Elapsed.TotalSeconds >= ctx.secondsToResetStopWatch
				&& !ctx.isOnClient )
			{
				DateTime dt = File.GetLastWriteTimeUtc( ctx.defaultConfigFile );
				if( DateTime.Compare(dt, ctx.configFileLastChange) != 0 )
					readLogSettings();

				// Paths over 260 characters skip the size check, so that file is not rotated by
				// size.
				if ( ctx.fullFileName.Length <= 260 )
				{
					var fi = new FileInfo( ctx.fullFileName );
					// When the file has grown past the limit, reInitManager picks a new
					// timestamped name and prunes old files.
					if ( fi.Exists && fi.Length >= ctx.maxLogFileSize )
					{
						reInitManager();
					}
				}

    			ctx.stopReInit.Stop();
				ctx.stopReInit.Reset();
				ctx.stopReInit.Start();
			}
		}

		static public void	Log( object sender, LogMessageLevel level, LogMessageType commType, string message, params object[] args )
		{
			// Only this overload replaces a null sender, here with the string "null".
			if( sender == null )
				sender = "null";

			reInit();
			Log( sender, level, commType, () => message, args );
		}

		static public void	Log( object sender, LogMessageLevel level, LogMessageType commType, Func<string> dataDelegate, params object[] args )
		{
			if( !IsInitialized )
			{
				throw new ApplicationException( nameof(LogManager) + "." +nameof(context) + "." + nameof(Log) + " - Initialize was not done." );
			}
			reInit();
			LogManagerContext ctx = context;

			if ( ctx.StackOverflowTest )
			{
				// The stack is sampled only when PBRandom(50) returns 1. Above 400 frames, the
				// message is replaced by a NoLog report holding the stack trace. Above 4000
				// frames, it throws.
				if ( IntExtensions.PBRandom(50) == 1 )
				{
					StackTrace stackTrace = new StackTrace(false);
					int frameCount = stackTrace.FrameCount;
					if ( frameCount > 400 )
					{
						string message2 = LoggingEvent.GetMessage(dataDelegate, args);
						level = LogMessageLevel.NoLog;
						dataDelegate = () => "StackOverflow occurs\r\n{0}\r\n{1}";
						args = new[]{ stackTrace.ToString(), message2 };

						if ( frameCount > 4000 )
						{
							throw new ApplicationException("StackOverflow???");
						}

						try
						{
							throw new ApplicationException("StackOverflow?");
						}
						catch (ThreadAbortException) { throw; }
						catch
						{ }
					}
				}
			}

			bool loggable = Loggable( level, commType );
			var upgradeError = false;

			// While the after-error counter is positive, a low-level event (at or below Exec) that
			// would be filtered out is written anyway. Each such event uses up one count.
			if ( level <= LogMessageLevel.Exec && !loggable && ctx.upgradeDebugAfter > 0 )
			{
				loggable = true;
				upgradeError = true;
				ctx.upgradeDebugAfter--;
			}

			// A Server log whose applId starts with "Cache" writes only NoLog-level events.
			if ( loggable && level > LogMessageLevel.NoLog && ctx.logName.EqualsOrdinal("Server") && ctx.applId.StartsWithOrdinal("Cache") )
			{
				loggable = false;
			}

			if ( loggable )
			{
				using ( ctx.initializedThreadLock.EnterScope() )
				{
					// The queue writer is registered the first time it is needed and unregistered
					// if LogUseQueue is later switched off by reloaded settings. If the domain is
					// unloading, registration is skipped and tried again on the next call.
					if( ctx.logSettings.LogUseQueue && !ctx.initializedThread )
					{
						try
						{
							TaltatiaDomainThread.Instance.Register( ctx.logQueueIsNotEmpty, writeLogQueue, null );
							ctx.initializedThread = true;
						}
						catch( ThreadAbortException exx )
						{
							Debug.WriteLine( exx.ToString() );
							throw;
						}
						catch( AppDomainUnloadedException )
						{
						}
					}
					if( !ctx.logSettings.LogUseQueue && ctx.initializedThread )
					{
						TaltatiaDomainThread.Instance.UnRegister(ctx.logQueueIsNotEmpty);
						ctx.initializedThread = false;
					}
				}

				// A genuine error (not one let through by the counter) first writes out the
				// buffered low-level events, so they appear before it in the file.
				if ( !upgradeError && ( level == LogMessageLevel.NoLog || level == LogMessageLevel.Errors ) )
				{
					Queue<LoggingEvent>? queue = ctx.upgradeDebugBefore;
					if ( queue != null )
					{
						// here must to write saved "debug" events

						lock (queue)
						{
							while (queue.Count > 0)
							{
								var ev2 = queue.Dequeue();
								enqueueEvent(ev2);
							}
						}
					}
				}

				var ev = new LoggingEvent( sender, level, commType, dataDelegate, args );
				enqueueEvent(ev);

				// An error under an error-only write level (or, for Lok, an error-only server
				// level) arms the counter. Example: UpgradeDebugAfterError of 3 lets the next
				// three suppressed low-level events through.
				if( ( level == LogMessageLevel.NoLog || level == LogMessageLevel.Errors ) &&
					( ctx.logSettings.WriteLevel == LogMessageLevel.NoLog ||
					  ctx.logSettings.WriteLevel == LogMessageLevel.Errors ||

					  ( ctx.logSettings.WriteServerLevel == LogMessageLevel.NoLog || 
					    ctx.logSettings.WriteServerLevel == LogMessageLevel.Errors ) && commType == LogMessageType.Lok ) &&
					  !upgradeError )
				{
					if ( ctx.logSettings.UpgradeDebugAfterError > 0 )
					{
						ctx.upgradeDebugAfter = ctx.logSettings.UpgradeDebugAfterError;
					}
				}
			}
			else
			{
				// Suppressed events at or below Exec are kept as a rolling buffer. Once it holds
				// UpgradeDebugBeforeError items, the oldest is dropped before each new one.
				if ( ctx.logSettings.UpgradeDebugBeforeError > 0 && level <= LogMessageLevel.Exec )
				{
					int max = ctx.logSettings.UpgradeDebugBeforeError;
					if ( ctx.upgradeDebugBefore == null )
					{
						ctx.upgradeDebugBefore = new Queue<LoggingEvent>(max);
					}
					lock (ctx.upgradeDebugBefore)
					{
						while ( !(ctx.upgradeDebugBefore.Count < max) )
						{
							ctx.upgradeDebugBefore.Dequeue();
						}
						var ev = new LoggingEvent( sender, level, commType, dataDelegate, args );
						ctx.upgradeDebugBefore.Enqueue(ev);
					};
				}
			}
		}

		static public void ObserveTaskErrors(Task task, object sender, LogMessageType commType, LogMessageLevel level = LogMessageLevel.NoLog, [System.Runtime.CompilerServices.CallerMemberName] string caller = "", [System.Runtime.CompilerServices.CallerFilePath] string file = "", [System.Runtime.CompilerServices.CallerLineNumber] int line = 0 )
		{
			if( task == null ) return;

			// The continuation runs only when the task faults. It logs the calling member, the
			// file name without folder, the line number and the task's exception.
			task.ContinueWith( faultedTask =>
			{
				LogManager.Log( sender, level, commType, "ObserveTaskErrors {0} ({1}, {2}):\r\n{3}", 
					caller, Path.GetFileName( file ), line, faultedTask.Exception );
			},
			CancellationToken.None,
	        TaskContinuationOptions.OnlyOnFaulted,
	        TaskScheduler.Default
			);
		}

		static public bool	Loggable( LogMessageLevel level, LogMessageType commType )
		{
			LogManagerContext ctx = context;

			// Lok messages are compared with WriteServerLevel and all others with WriteLevel. The
			// event's numeric level must not exceed it.
			int logLevel = ( commType == LogMessageType.Lok ) ? (int)ctx.logSettings.WriteServerLevel : (int)ctx.logSettings.WriteLevel;
			var bl = (int)level <= logLevel;
			if( !bl )
				return false;

			lock( ctx.logSettings.WriteType )
			{
				// A type missing from WriteType reads as false, so it is not logged.
				ctx.logSettings.WriteType.TryGetValue( commType, out bool b );
				return b;
			}
		}

		/// <summary>
		/// Zapise udalosti z fronty do souboru.
		/// </summary>
		/// <returns>Vrati pocet eventu zapisanych loggerem.</returns>
		static public int	Flush()
		{
			int ret = 0;

			LogManagerContext ctx = context;
			using( ctx.fileLock.EnterScope() )
			{
				lock( ctx.logQueue )
				{
					try
					{
						while( ctx.logQueue.Count > 0 )
						{
							var ev = ctx.logQueue.Dequeue();
							// The file is closed after the last queued event is written. The
							// return value counts every event dequeued, including ones whose write
							// failed.
							writeLogEvent( ev, ctx.logQueue.Count == 0 );
							ret ++;
						}
					}
					catch( ThreadAbortException ) { throw; }
					catch( Exception )
					{ }
				}
			}
			return ret;
		}

		static public void	DeleteLog()
		{
			LogManagerContext ctx = context;
			using( ctx.fileLock.EnterScope() )
			{
				lock( ctx.logQueue )
				{
					// Pending events are discarded, not written, before the file is removed.
					ctx.logQueue.Clear();
					ctx.logQueueIsNotEmpty.Reset();

					closeStream();

					if( File.Exists( ctx.fullFileName ))
					{
						const int maxDeleteWait = MaxErrors;
						var deleted = false;
						// There are up to 99 attempts, with a wait of i ms after each failure (1 +
						// 2 + … + 99 = 4950 ms in all). A last attempt outside the try lets its
						// exception reach the caller.
						for( int i = 1; i < maxDeleteWait; i++ )
						{
							try
							{
								File.Delete( ctx.fullFileName );
								deleted = true;
								break;
							}
							catch( ThreadAbortException ) { throw; }
							catch
							{
								TaltatiaThread.Sleep( i );
							}
						}
						if( !deleted && File.Exists( ctx.fullFileName ))
						{
							File.Delete( ctx.fullFileName );
						}
					}
				}
			}
		}

		//Metoda zapis do Windows Application logu (kategorie Application)
		//logType type zaznamu: EventLogEntryType.Information; EventLogEntryType.Warning; EventLogEntryType.Error
		//eventId cislo zaznamu (většinou k čemu se to týkalo, jak to vyřešit)
		//message zprava typicky duvod ulozeni do aplikacniho logu
		public static void WriteWindowsApplicationLog(string message, EventLogEntryType logType, int eventId = 1111, string sourceName = "Nordwind Suite", string logName = "Application")
		{
			try
			{
				// Any failure, including creating the source, is swallowed, so logging to the
				// event log never throws except on thread abort.
				if (!EventLog.SourceExists(sourceName))
					EventLog.CreateEventSource(sourceName, logName);

				if (String.IsNullOrEmpty(message))
					message = "Empty message";

				const int maxMessageLength = 900;
				// Long messages are cut to 900 characters plus "...", before the event link with
				// eventId is appended.
				if (message.Length > maxMessageLength)
					message = message.Substring(0, maxMessageLength) + "...";

				message = message + "\r\n\r\n" + "http://events.nordwind.example/event/" + eventId;

				EventLog.WriteEntry(sourceName, message, logType, eventId);
			}
			catch (ThreadAbortException) { throw; }
			catch
			{ }
		}
		#endregion
	}
}

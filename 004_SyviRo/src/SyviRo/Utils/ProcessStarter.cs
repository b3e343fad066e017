using System;
using System.Runtime.InteropServices;
using System.Text;

using SyviRo.Utils.Logging;
using SyviRo.Utils.OtherTypes;

namespace SyviRo.Utils {
	/// <summary>
	/// Contains information about a newly created process and its primary thread.
	/// </summary>
	public struct ProcessInformation : IRemoteFunctionSerializable { // https://docs.microsoft.com/en-us/windows/win32/api/processthreadsapi/ns-processthreadsapi-process_information

		/// <summary>
		/// A handle to the newly created process. The handle is used to specify the process in all functions that perform operations on the process object.
		/// </summary>
		public IntPtr hProcess;

		/// <summary>
		/// A handle to the primary thread of the newly created process. The handle is used to specify the thread in all functions that perform operations on the thread object.
		/// </summary>
		public IntPtr hThread;

		/// <summary>
		/// A value that can be used to identify a process. The value is valid from the time the process is created until all handles to the process are closed and the process object is freed; at this point, the identifier may be reused.
		/// The identifier is generated upon process creation and can be obtained by using the GetProcessId function.
		/// </summary>
		public uint dwProcessId;

		/// <summary>
		/// A value that can be used to identify a thread. The value is valid from the time the thread is created until all handles to the thread are closed and the thread object is freed; at this point, the identifier may be reused.
		/// The identifier is generated upon thread creation and can be obtained by using the GetThreadId function.
		/// </summary>
		public uint dwThreadId;

		/// <inheritdoc/>
		public void Serialize(System.Collections.Generic.IList<string> args) {
			// Handles are written as 32-bit decimal strings. Deserialize reads the four values
			// back in this same order, so this order is the wire format.
			args.Add(hProcess.ToInt32().ToString());
			args.Add(hThread.ToInt32().ToString());
			args.Add(dwProcessId.ToString());
			args.Add(dwThreadId.ToString());
		}

		/// <inheritdoc/>
		public void Deserialize(System.Collections.Generic.IList<string> args, ref int currentIndex) {
			// Consumes exactly four entries starting at currentIndex and leaves it on the first
			// entry after this struct.
			hProcess = new IntPtr(int.Parse(args[currentIndex++]));
			hThread = new IntPtr(int.Parse(args[currentIndex++]));
			dwProcessId = uint.Parse(args[currentIndex++]);
			dwThreadId = uint.Parse(args[currentIndex++]);
		}
	}

	/// <summary>
	/// Structure used by ProcessStarter to find out information about a process.
	/// </summary>
	public struct StartupInfo : IRemoteFunctionSerializable { // https://docs.microsoft.com/en-us/windows/win32/api/processthreadsapi/ns-processthreadsapi-startupinfoa

		/// <summary>
		/// The size of the structure, in bytes.
		/// </summary>
		public uint cb;

		/// <summary>
		/// Reserved; must be null.
		/// </summary>
		public string lpReserved;

		/// <summary>
		/// he name of the desktop, or the name of both the desktop and window station for this process.
		/// A backslash in the string indicates that the string includes both desktop and window station names.
		/// </summary>
		public string lpDesktop;

		/// <summary>
		/// For console processes, this is the title displayed in the title bar if a new console window is created. If NULL, the name of the executable file is used as the window title instead.
		/// This parameter must be null for GUI or console processes that do not create a new console window.
		/// </summary>
		public string lpTitle;

		/// <summary>
		/// If dwFlags specifies STARTF_USEPOSITION, this member is the x offset of the upper left corner of a window if a new window is created, in pixels.
		/// Otherwise, this member is ignored.
		/// The offset is from the upper left corner of the screen.For GUI processes, the specified position is used the first time the new process calls CreateWindow to create an overlapped window if the x parameter of CreateWindow is CW_USEDEFAULT.
		/// </summary>
		public uint dwX;

		/// <summary>
		/// If dwFlags specifies STARTF_USEPOSITION, this member is the y offset of the upper left corner of a window if a new window is created, in pixels.
		/// Otherwise, this member is ignored.
		/// The offset is from the upper left corner of the screen.For GUI processes, the specified position is used the first time the new process calls CreateWindow to create an overlapped window if the y parameter of CreateWindow is CW_USEDEFAULT.
		/// </summary>
		public uint dwY;

		/// <summary>
		/// If dwFlags specifies STARTF_USESIZE, this member is the width of the window if a new window is created, in pixels.
		/// Otherwise, this member is ignored.
		/// dwXSize is used only the first time the new process calls CreateWindow to create an overlapped window if the nWidth parameter of CreateWindow is CW_USEDEFAULT.
		/// </summary>
		public uint dwXSize;

		/// <summary>
		/// If dwFlags specifies STARTF_USESIZE, this member is the height of the window if a new window is created, in pixels.
		/// Otherwise, this member is ignored.
		/// dwYSize is used only the first time the new process calls CreateWindow to create an overlapped window if the nHeight parameter of CreateWindow is CW_USEDEFAULT.
		/// </summary>
		public uint dwYSize;

		/// <summary>
		/// If dwFlags specifies STARTF_USECOUNTCHARS, if a new console window is created in a console process, this member specifies the screen buffer width, in character columns.
		/// Otherwise, this member is ignored.
		/// </summary>
		public uint dwXCountChars;

		/// <summary>
		/// If dwFlags specifies STARTF_USECOUNTCHARS, if a new console window is created in a console process, this member specifies the screen buffer height, in character rows.
		/// Otherwise, this member is ignored.
		/// </summary>
		public uint dwYCountChars;

		/// <summary>
		/// If dwFlags specifies STARTF_USEFILLATTRIBUTE, this member is the initial text and background colors if a new console window is created in a console application.
		/// These values are ignored in GUI applications. Otherwise, this member is ignored.
		/// </summary>
		public uint dwFillAttribute;

		/// <summary>
		/// A bitfield that determines whether certain STARTUPINFO members are used when the process creates a window.
		/// </summary>
		public uint dwFlags;

		/// <summary>
		/// showWnd from ShowWindow().
		/// If dwFlags specifies STARTF_USESHOWWINDOW, this member can be any of the values that can be specified in the nCmdShow parameter for the ShowWindow function, except for SW_SHOWDEFAULT.
		/// Otherwise, this member is ignored.
		/// </summary>
		public short wShowWindow;

		/// <summary>
		/// Reserved; must be zero.
		/// </summary>
		public short cbReserved2;

		/// <summary>
		/// Reserved; must be null.
		/// </summary>
		public IntPtr lpReserved2;

		/// <summary>
		/// HStdInput is the standard input handle for the process.
		/// </summary>
		public IntPtr hStdInput;

		/// <summary>
		/// HStdOutput is the standard output handle for the process.
		/// </summary>
		public IntPtr hStdOutput;

		/// <summary>
		/// HStdError is the standard error handle for the process.
		/// </summary>
		public IntPtr hStdError;

		/// <inheritdoc/>
		public void Serialize(System.Collections.Generic.IList<string> args) {
			// Eighteen entries in a fixed order that Deserialize mirrors one for one. Adding or
			// moving a field means changing both methods.
			args.Add(cb.ToString());
			args.Add(lpReserved.Serialize());
			args.Add(lpDesktop.Serialize());
			args.Add(lpTitle.Serialize());
			args.Add(dwX.ToString());
			args.Add(dwY.ToString());
			args.Add(dwXSize.ToString());
			args.Add(dwYSize.ToString());
			args.Add(dwXCountChars.ToString());
			args.Add(dwYCountChars.ToString());
			args.Add(dwFillAttribute.ToString());
			args.Add(dwFlags.ToString());
			args.Add(wShowWindow.ToString());
			args.Add(cbReserved2.ToString());
			args.Add(lpReserved2.ToInt32().ToString());
			args.Add(hStdInput.ToInt32().ToString());
			args.Add(hStdOutput.ToInt32().ToString());
			args.Add(hStdError.ToInt32().ToString());
		}

		/// <inheritdoc/>
		public void Deserialize(System.Collections.Generic.IList<string> args, ref int currentIndex) {
			// The transmitted cb is skipped rather than parsed. It is recomputed from the
			// marshalled size at the end.
			currentIndex++;
			lpReserved = args[currentIndex++].Deserialize();
			lpDesktop = args[currentIndex++].Deserialize();
			lpTitle = args[currentIndex++].Deserialize();
			dwX = uint.Parse(args[currentIndex++]);
			dwY = uint.Parse(args[currentIndex++]);
			dwXSize = uint.Parse(args[currentIndex++]);
			dwYSize = uint.Parse(args[currentIndex++]);
			dwXCountChars = uint.Parse(args[currentIndex++]);
			dwYCountChars = uint.Parse(args[currentIndex++]);
			dwFillAttribute = uint.Parse(args[currentIndex++]);
			dwFlags = uint.Parse(args[currentIndex++]);
			wShowWindow = short.Parse(args[currentIndex++]);
			cbReserved2 = short.Parse(args[currentIndex++]);
			lpReserved2 = new IntPtr(int.Parse(args[currentIndex++]));
			hStdInput = new IntPtr(int.Parse(args[currentIndex++]));
			hStdOutput = new IntPtr(int.Parse(args[currentIndex++]));
			hStdError = new IntPtr(int.Parse(args[currentIndex++]));
			// Set last so the size reflects this side's layout, whatever value the sender wrote.
			cb = (uint)Marshal.SizeOf<StartupInfo>(this);
		}
	}

	/// <summary>
	/// Starts a new process using the specified file name 
	/// and command-line arguments, and then waits for the 
	/// process to terminate, supplying an integer error code once the process has exited.
	/// </summary>
	public static class ProcessStarter {

		/// <summary>
		/// Represents the method that enables another class to signal an event of interest to subscribers of the event.
		/// </summary>
		public delegate void SimpleDelegate();

		/// <summary>
		/// These are the return values of WaitForSingleObject. WAIT_FAILED is uint because
		/// 0xFFFFFFFF does not fit an int, and the int wrapper below sees it as -1.
		/// </summary>
		public const int WAIT_ABANDONED = 0x00000080;
		public const int WAIT_OBJECT_0 = 0x00000000;
		public const int WAIT_TIMEOUT = 0x00000102;
		public const uint WAIT_FAILED = 0xFFFFFFFF;

		/// <summary>
		/// The process creation flags.
		/// </summary>
		[Flags]
		public enum CreationFlags {
			DEBUG_PROCESS = 0x00000001,
			DEBUG_ONLY_THIS_PROCESS = 0x00000002,
			CREATE_SUSPENDED = 0x00000004,
			DETACHED_PROCESS = 0x00000008,
			CREATE_NEW_CONSOLE = 0x00000010,
			NORMAL_PRIORITY_CLASS = 0x00000020,
			IDLE_PRIORITY_CLASS = 0x00000040,
			HIGH_PRIORITY_CLASS = 0x00000080,
			REALTIME_PRIORITY_CLASS = 0x00000100,
			CREATE_NEW_PROCESS_GROUP = 0x00000200,
			CREATE_UNICODE_ENVIRONMENT = 0x00000400,
			CREATE_SEPARATE_WOW_VDM = 0x00000800,
			CREATE_SHARED_WOW_VDM = 0x00001000,
			CREATE_FORCEDOS = 0x00002000,
			CREATE_DEFAULT_ERROR_MODE = 0x04000000,
			CREATE_NO_WINDOW = 0x08000000,
		}
		/// <summary>
		/// Default for CreateProcess: the child gets its own console and normal priority.
		/// </summary>
		public const CreationFlags NormalCreationFlags = CreationFlags.CREATE_NEW_CONSOLE | CreationFlags.NORMAL_PRIORITY_CLASS;


		/// <summary>
		/// User32 flags that specify how the window is to be shown.
		/// </summary>
		public enum ShowWindow {
			/// <summary>
			/// Several names share a value (SW_NORMAL and SW_SHOWNORMAL, SW_MAX and
			/// SW_SHOWDEFAULT), so turning a value back into a name can yield either alias.
			/// </summary>
			SW_HIDE = 0x00,
			SW_SHOWNORMAL = 0x01,
			SW_NORMAL = 0x01,
			SW_SHOWMINIMIZED = 0x02,
			SW_SHOWMAXIMIZED = 0x03,
			SW_MAXIMIZE = 0x03,
			SW_SHOWNOACTIVATE = 0x04,
			SW_SHOW = 0x05,
			SW_MINIMIZE = 0x06,
			SW_SHOWMINNOACTIVE = 0x07,
			SW_SHOWNA = 0x08,
			SW_RESTORE = 0x09,
			SW_SHOWDEFAULT = 0x0A,
			SW_MAX = 0x0A,
		}

		/// <summary>
		/// For use with StartupInfo.
		/// </summary>
		// ReSharper disable once InconsistentNaming
		// ReSharper disable once IdentifierTypo
		[Flags]
		public enum StartupInfoDwFlags {
			/// <summary>
			/// CreateProcess reads an optional member only when its flag is set here.
			/// GetStartupInfo(ShowWindow) sets STARTF_USESHOWWINDOW so that wShowWindow takes
			/// effect.
			/// </summary>
			STARTF_USESHOWWINDOW = 0x00000001,
			STARTF_USESIZE = 0x00000002,
			STARTF_USEPOSITION = 0x00000004,
			STARTF_USECOUNTCHARS = 0x00000008,
			STARTF_USEFILLATTRIBUTE = 0x00000010,
			STARTF_RUNFULLSCREEN = 0x00000020,
			STARTF_FORCEONFEEDBACK = 0x00000040,
			STARTF_FORCEOFFFEEDBACK = 0x00000080,
			STARTF_USESTDHANDLES = 0x00000100,
			STARTF_USEHOTKEY = 0x00000200
		}

		/// <summary>
		/// Retrieves the termination status of the specified process.
		/// If the process stops for some reason, GetExitCodeProcess returns the exit code and GetLastError returns 0. 
		/// Otherwise, GetExitCodeProcess returns STILL_ACTIVE and GetLastError returns ERROR_IO_PENDING.
		///	Doplnek k CreateProcess().
		/// </summary>
		/// <param name="hprocess">HProcess is the process handle.</param>
		/// <param name="lpexitcode">LpExitCode receives the termination status of the process.</param>
		/// <returns> 0=fail, not 0=success</returns>
		[DllImport("kernel32.dll", EntryPoint = "GetExitCodeProcess", CharSet = CharSet.Unicode)]
		private static extern Int16 GetExitCodeProcessDll(uint hprocess, ref uint lpexitcode);

		/// <summary>
		/// GetLastError retrieves the calling thread's last-error code value.
		/// The last-error code is maintained on a per-thread basis
		/// </summary>
		/// <returns></returns>
		// ReSharper disable once InconsistentNaming
		[DllImport("kernel32.dll", EntryPoint = "GetLastError")]
		private static extern uint GetLastError();

		/// <summary>
		/// ShellExecute runs an executable file.
		/// </summary>
		/// <param name="xhwnd">XHwnd is handle to parent window.</param>
		/// <param name="lpszop">LpszOp points to a string which specifies the operation to perform.</param>
		/// <param name="lpszfile">LpszFile points to a string which specifies the file to execute.</param>
		/// <param name="lpszparams">LpszParams points to a string which specifies parameters to pass to the program if lpszFile specifies an executable file.</param>
		/// <param name="lpszdir">LpszDir points to a string which specifies the default directory.</param>
		/// <param name="wshowcmd">WShowCmd specifies whether the executable file is to be shown when it is opened.</param>
		/// <returns>Returns &gt;31 if successful, otherwise error as follows:
		///   <para>The value 0 indicates out of memory, .EXE corrupted, or relocations are invalid.</para>
		///   <para>2 indicates file not found.</para>
		///   <para>3 indicates path not found.</para>
		///   <para>5 indicates access denied.</para>
		///   <para>8 indicates out of memory.</para>
		///   <para>10 indicates incorrect Windows version.</para>
		///   <para>11 indicates invalid EXE file or error in EXE image.</para>
		///   <para>12 indicates application was designed for a different operating system.</para>
		///   <para>13 indicates application was designed for MS-DOS 4.0.</para>
		///   <para>15 indicates attempt to load real-mode application (developed for an earlier version of Windows).</para>
		///   <para>16 indicates attempt to load second instance of an executable file containing multiple data segments that were not marked read-only.</para>
		///   <para>19 indicates attempt to load a compressed application file.</para>
		///   <para>20 indicates dynamic-link library (DLL) file error.</para>
		///   <para>26 indicates sharing or network-protection error.</para>
		///   <para>27 indicates file name association incomplete or invalid.</para>
		///   <para>28 indicates DDE time-out.</para>
		///   <para>29 indicates DDE transaction failed.</para>
		///   <para>30 indicates DDE busy.</para>
		///   <para>31 indicates file name association not available.</para>
		///   <para>32 indicates dynamic-link library (DLL) not found.</para></returns>
		// ReSharper disable once InconsistentNaming
		[DllImport("shell32.dll", EntryPoint = "ShellExecuteW", CharSet = CharSet.Unicode)]
		private static extern uint ShellExecuteADll(int xhwnd, StringBuilder lpszop, StringBuilder lpszfile, StringBuilder lpszparams, StringBuilder lpszdir, uint wshowcmd);

		/// <summary>
		/// WinExec runs the specified application.
		/// </summary>
		/// <param name="lpszcmdline">LpszCmdLine points to a null-terminated string that specifies the command line for the application to be executed.</param>
		/// <param name="fucmdshow">FuCmdShow specifies how a Windows-based application is to be shown when it is initially displayed.</param>
		/// <returns>If the function succeeds, the return value is greater than 31.
		/// If the function fails, the return value is one of the following values for file failure.
		///	<para>0 The system is out of memory or resources.</para>
		///	<para>2 The .EXE file was not found.</para>
		///	<para>3 The specified path was not found.</para>
		///	<para>10 The Windows version is incorrect.</para></returns>
		// ReSharper disable once InconsistentNaming
		[DllImport("kernel32.dll", EntryPoint = "WinExec", CharSet = CharSet.Ansi)]
		private static extern uint WinExecDll(StringBuilder lpszcmdline, uint fucmdshow);

		/// <summary>
		/// https://docs.microsoft.com/en-us/windows/win32/api/processthreadsapi/ns-processthreadsapi-startupinfoa
		/// </summary>
		/// <returns></returns>
		public static StartupInfo GetStartupInfo() {
			// Only cb is set. dwFlags stays zero, so none of the optional members are honoured.
			StartupInfo lpStartupInfo = new StartupInfo {
				cb = (uint)Marshal.SizeOf(typeof(StartupInfo)),
			};
			return lpStartupInfo;
		}

		/// <summary>
		/// https://docs.microsoft.com/en-us/windows/win32/api/processthreadsapi/ns-processthreadsapi-startupinfoa
		/// </summary>
		/// <param name="showWindow">ShowWindow flags that specify how the window is to be shown.</param>
		/// <returns></returns>
		public static StartupInfo GetStartupInfo(ShowWindow showWindow) {
			// Here cb is the marshalled size, as in the parameterless overload.
			StartupInfo lpStartupInfo = new StartupInfo {
				cb = (uint)Marshal.SizeOf(typeof(StartupInfo)),
				dwFlags = (uint)StartupInfoDwFlags.STARTF_USESHOWWINDOW,
				wShowWindow = (short)showWindow
			};
			return lpStartupInfo;
		}

		/// <summary>
		/// Creates a new process and its primary thread. 
		/// The new process runs the specified executable file.
		/// </summary>
		/// <param name="lpApplicationName">The name of the module to be executed.</param>
		/// <param name="lpCommandLine">The command line to be executed.</param>
		/// <param name="lpProcessInformation">The process information.</param>
		/// <param name="lpCurrentDirectory">The full path to the current directory for the process.</param>
		/// <param name="lpStartupInfo">A structure that specifies additional properties for the process.</param>
		/// <param name="lpProcessAttributes">A SECURITY_ATTRIBUTES structure that specifies a security descriptor for the new process object and determines whether child processes can inherit the returned handle to the process. Nastavit NULL.</param>
		/// <param name="lpThreadAttributes">A SECURITY_ATTRIBUTES structure that specifies a security descriptor for the new thread object and determines whether child processes can inherit the returned handle to the thread. Nastavit NULL.</param>
		/// <param name="bInheritHandles">If this parameter is <see langword="true"/>, each inheritable handle in the calling process is inherited by the new process. Nastavit FALSE.</param>
		/// <param name="dwCreationFlags">The flags that control the priority class and the creation of the process.</param>
		/// <param name="lpEnvironment">A pointer to the environment block for the new process. Nastavit NULL.</param>
		/// <returns>True if the process was created successfully, false otherwise. 
		/// If this function fails, call Marshal.GetLastWin32Error() to get additional error information.</returns>
		[DllImport("kernel32.dll", EntryPoint = "CreateProcess", SetLastError = true)]
		private static extern bool CreateProcessDll(
		   string lpApplicationName,
		   string lpCommandLine,
		   IntPtr lpProcessAttributes,
		   IntPtr lpThreadAttributes,
		   bool bInheritHandles,
		   uint dwCreationFlags,
		   IntPtr lpEnvironment,
		   string lpCurrentDirectory,
		   ref StartupInfo lpStartupInfo,
		   out ProcessInformation lpProcessInformation
		);

		/// <summary>
		/// Creates a new process and its primary thread. 
		/// The new process runs the specified executable file.
		/// </summary>
		/// <param name="lpApplicationName">The name of the module to be executed.</param>
		/// <param name="lpCommandLine">The command line to be executed.</param>
		/// <param name="lpProcessInformation">[out] The process information.</param>
		/// <param name="errorNumber">[out] The error number.</param>
		/// <param name="errorMessage">[out] The error message.</param>
		/// <param name="lpCurrentDirectory">The full path to the current directory for the process.</param>
		/// <param name="lpStartupInfo">A structure that specifies additional properties for the process.</param>
		/// <param name="lpProcessAttributes">A SECURITY_ATTRIBUTES structure that specifies a security descriptor for the new process object and determines whether child processes can inherit the returned handle to the process. Nastavit NULL.</param>
		/// <param name="lpThreadAttributes">A SECURITY_ATTRIBUTES structure that specifies a security descriptor for the new thread object and determines whether child processes can inherit the returned handle to the thread. Nastavit NULL.</param>
		/// <param name="bInheritHandles">If this parameter is <see langword="true"/>, each inheritable handle in the calling process is inherited by the new process. Nastavit FALSE.</param>
		/// <param name="dwCreationFlags">The flags that control the priority class and the creation of the process.</param>
		/// <param name="lpEnvironment">A pointer to the environment block for the new process. Nastavit NULL.</param>
		/// <returns>True if the process was created successfully, false otherwise. 
		/// If this function fails, call Marshal.GetLastWin32Error() to get additional error information.</returns>
		public static bool CreateProcess(
		   string lpApplicationName,
		   string lpCommandLine,
		   out ProcessInformation lpProcessInformation,
		   out int errorNumber,
		   out string errorMessage,
		   string lpCurrentDirectory = null,
		   StartupInfo lpStartupInfo = default,
		   int lpProcessAttributes = default,
		   int lpThreadAttributes = default,
		   bool bInheritHandles = default,
		   CreationFlags dwCreationFlags = NormalCreationFlags,
		   int lpEnvironment = default) {
			try {
				// A defaulted struct has cb 0 and is replaced with one carrying the real size. A
				// caller-built struct is passed as is, so its cb must already be set.
				if (lpStartupInfo.cb == default) {
					lpStartupInfo = GetStartupInfo();
				}
				// The int attribute and environment arguments become IntPtr, and their default 0
				// passes a null pointer.
				bool result = CreateProcessDll(lpApplicationName, lpCommandLine,
					new IntPtr(lpProcessAttributes), new IntPtr(lpThreadAttributes),
					bInheritHandles, (uint)dwCreationFlags, new IntPtr(lpEnvironment),
					lpCurrentDirectory, ref lpStartupInfo, out lpProcessInformation);
				if (result) {
					errorNumber = 0;
					errorMessage = null;
				} else {
					// This is valid only because the import sets SetLastError. It is read here
					// before any other call can overwrite it.
					errorNumber = Marshal.GetLastWin32Error();
					errorMessage = new System.ComponentModel.Win32Exception(errorNumber).Message;
				}
				return result;
			} catch (DllNotFoundException) {
				// Every failure, including P/Invoke load errors, reaches the caller as
				// ApplicationException. Only ThreadAbortException passes through unchanged.
				throw new ApplicationException("dll not found: kernel32.dll");
			} catch (EntryPointNotFoundException) {
				throw new ApplicationException("entry point not found: CreateProcess");
			} catch (System.Threading.ThreadAbortException) {
				throw;
			} catch (Exception ex) {
				throw new ApplicationException(ex.Message);
			}
		}

		/// <summary>
		/// Retrieves the termination status of the specified process.
		///	Doplnek k CreateProcess().
		/// </summary>
		/// <param name="hprocess">HProcess is the process handle.</param>
		/// <param name="lpexitcode">LpExitCode receives the termination status of the process.</param>
		/// <returns>Non-zero if successful, def False if not</returns>
		public static bool GetExitCodeProcess(int hprocess, ref int lpexitcode) {
			try {
				// The int handle is reinterpreted as uint for the call, and the exit code makes
				// the same round trip.
				uint pr_handle = (uint)hprocess;
				uint ex_code = (uint)lpexitcode;
				Int16 ret = GetExitCodeProcessDll(pr_handle, ref ex_code);
				lpexitcode = (int)ex_code;
				// Win32 BOOL: any nonzero value means success. On success, an exit code of 259
				// means the process is still running.
				return ret != 0;
			} catch (DllNotFoundException) {
				throw new ApplicationException("dll not found: kernel32.dll");
			} catch (EntryPointNotFoundException) {
				throw new ApplicationException("entry point not found: GetExitCodeProcess");
			}
		}

		/// <summary>
		/// Waits until the specified object is signaled or the time-out interval elapses.
		/// </summary>
		/// <param name="ul_notification">Handle of the object to wait for.</param>
		/// <param name="lmillisecs">LmilliSecs contains optional value with the time-out interval, in milliseconds. If you do not specify the time-out interval, the WaitForSingleObject function waits indefinitely.</param>
		/// <returns>If the function succeeds, the return value indicates the event that caused the function to return. 
		///	If the function fails, it returns -1.</returns>
		[DllImport("kernel32.dll", EntryPoint = "WaitForSingleObject", CharSet = CharSet.Unicode)]
		private static extern Int32 WaitForSingleObjectDll(uint ul_notification, Int32 lmillisecs);

		/// <summary>
		/// Waits until the specified object is signaled or the time-out interval elapses.
		/// </summary>
		/// <param name="ul_notification">Handle of the object to wait for.</param>
		/// <param name="lmillisecs">LmilliSecs contains optional value with the time-out interval, in milliseconds. If you do not specify the time-out interval, the WaitForSingleObject function waits indefinitely.</param>
		/// <returns>If the function succeeds, the return value indicates the event that caused the function to return. 
		///	If the function fails, it returns -1.</returns>
		public static int WaitForSingleObject(int ul_notification, int lmillisecs = -1) {
			try {
				// The checked cast throws OverflowException for a negative handle. The default -1
				// reaches the API as INFINITE, and WAIT_FAILED comes back as -1.
				int ret = WaitForSingleObjectDll(checked((uint)ul_notification), lmillisecs);
				return ret;
			} catch (DllNotFoundException) {
				throw new ApplicationException("dll not found: kernel32.dll");
			} catch (EntryPointNotFoundException) {
				throw new ApplicationException("entry point not found: WaitForSingleObject");
			}
		}

		/// <summary>
		/// No documentation, externally called.
		/// </summary>
		/// <param name="xhwnd"></param>
		/// <param name="lpszop"></param>
		/// <param name="lpszfile"></param>
		/// <param name="lpszparams"></param>
		/// <param name="lpszdir"></param>
		/// <param name="wshowcmd"></param>
		/// <returns></returns>
		public static int ShellExecute(int xhwnd, string lpszop, string lpszfile, string lpszparams, string lpszdir, int wshowcmd) {
			try {
				int xhwnd2 = xhwnd;
				// Null arguments stay null and reach the API as null pointers. Other strings are
				// copied into builders sized to their length.
				StringBuilder lpszop2 = lpszop == null ? null : new StringBuilder(lpszop.Length);
				lpszop2?.Append(lpszop);
				StringBuilder lpszfile2 = lpszfile == null ? null : new StringBuilder(lpszfile.Length);
				lpszfile2?.Append(lpszfile);
				StringBuilder lpszparams2 = lpszparams == null ? null : new StringBuilder(lpszparams.Length);
				lpszparams2?.Append(lpszparams);
				StringBuilder lpszdir2 = lpszdir == null ? null : new StringBuilder(lpszdir.Length);
				lpszdir2?.Append(lpszdir);
				// Checked casts: a negative show command, or a result above int.MaxValue, throws
				// OverflowException.
				uint wshowcmd2 = checked((uint)wshowcmd);
				// Per the summary above, results greater than 31 mean success, and smaller values
				// are error codes.
				uint ret = ShellExecuteADll(xhwnd2, lpszop2, lpszfile2, lpszparams2, lpszdir2, wshowcmd2);
				if (lpszop2 != null) lpszop = lpszop2.ToString();
				if (lpszfile2 != null) lpszfile = lpszfile2.ToString();
				if (lpszparams2 != null) lpszparams = lpszparams2.ToString();
				if (lpszdir2 != null) lpszdir = lpszdir2.ToString();
				return checked((int)ret);
			} catch (DllNotFoundException) {
				throw new ApplicationException("dll not found: shell32.dll");
			} catch (EntryPointNotFoundException) {
				throw new ApplicationException("entry point not found: ShellExecuteA;Ansi");
			}
		}

		/// <summary>
		/// No documentation, externally called.
		/// </summary>
		/// <param name="xexe"></param>
		/// <param name="showtype"></param>
		/// <returns></returns>
		public static int WinExec(ref string xexe, int showtype) {
			try {
				// Marshalled as ANSI, so characters outside the system code page do not survive.
				// The builder's contents are copied back into xexe after the call.
				StringBuilder xexesb = xexe == null ? null : new StringBuilder(xexe.Length);
				xexesb?.Append(xexe);
				uint showtypeUint = checked((uint)showtype);
				uint ret = WinExecDll(xexesb, showtypeUint);
				if (xexesb != null) xexe = xexesb.ToString();
				// Above 31 means success. The checked cast throws if the result exceeds
				// int.MaxValue.
				return checked((int)ret);
			} catch (DllNotFoundException) {
				throw new ApplicationException("dll not found: kernel32.dll");
			} catch (EntryPointNotFoundException) {
				throw new ApplicationException("entry point not found: WinExec;Ansi");
			}
		}

		/// <summary>
		/// No documentation, externally called.
		/// </summary>
		/// <param name="ifUnlock"></param>
		/// <param name="aIfUnlock"></param>
		/// <param name="ifChange"></param>
		/// <param name="aIfChange"></param>
		/// <param name="ifClose"></param>
		/// <param name="aIfClose"></param>
		/// <param name="processHandle"></param>
		/// <param name="fileName"></param>
		/// <param name="fileDateTime"></param>
		/// <param name="rotsek"></param>
		/// <param name="intimer"></param>
		/// <param name="stWork"></param>
		/// <param name="close"></param>
		/// <returns></returns>
		public static int RunTimer(ref bool ifUnlock, ref bool aIfUnlock, ref bool ifChange, ref bool aIfChange, ref bool ifClose,
			ref bool aIfClose, int processHandle, string fileName, ref string fileDateTime,
			ref int rotsek, ref bool intimer, ref string stWork, SimpleDelegate close, SimpleDelegate action) {
			// Called once per timer tick. Each watch has two flags: the if* flag runs close and
			// ends the tick, and the aIf* flag runs action. When both are set, action runs before
			// close. Always returns 0.
			LogManager.Log(null, LogMessageLevel.Debug, LogMessageType.TaltatiaStart, "RunTimer() START");
			var ret = 0;
			// intimer stays true whenever close runs, because those paths return before it is
			// reset at the end.
			intimer = true;
			// On every fifth call, stWork advances to the next character of a fixed cycle.
			if (++rotsek >= 5) {
				rotsek = 0;
				// The first character is repeated at the end, so the step after the last distinct
				// one wraps back to the first. PBMid takes the character after the position of
				// stWork's first character.
				var s = 252.PBCharStr() + 253.PBCharStr() + 254.PBCharStr() + 252.PBCharStr();
				stWork = s.PBMid(s.PBPos(stWork.PBLeft(1)) + 1, 1);
			}

			if (ifUnlock || aIfUnlock)
            {
				int fileHandle = int.MinValue;
				// Opening for write with a read/write lock succeeds only when no other handle
				// holds the file, and that counts as unlocked. The handle is closed at once.
				if ((fileHandle = PBFileHandler.FileOpen(fileName, PBFileMode.StreamMode, PBFileAccess.Write, PBFileLock.LockReadwrite, PBWriteMode.Append))
					!= -1) {
					PBFileHandler.FileClose(fileHandle);
					if (aIfUnlock) action(); // Udalost: This.Action
					if (ifUnlock) {
						close(); // Udalost: This.Close
						return ret; // Exit Function
					} else {
						// With only aIfUnlock set, both flags are cleared so the action fires
						// once.
						aIfUnlock = false;
						ifUnlock = false;
					}
				}
			}

			if (ifChange || aIfChange) {
				// Last-write times are compared as tick strings, so fileDateTime must start with
				// the current value or the first tick reports a change. A missing file yields a
				// fixed time instead of throwing.
				string newfiledatetim = System.IO.File.GetLastWriteTime(fileName).Ticks.ToString();
				if (fileDateTime != newfiledatetim) {
					fileDateTime = newfiledatetim;
					if (aIfChange) action(); // Udalost: This.Action
					// Unlike the unlock and close checks, the flags stay set here, so action fires
					// on every later change.
					if (ifChange) {
						close(); // Udalost: This.Close
						return ret; // Exit Function
					}
				}
			}

			if (ifClose || aIfClose) {
				int exitCode = 0;
				if (GetExitCodeProcess(processHandle, ref exitCode)) {
					// 259 is STILL_ACTIVE. Any other code means the process has ended.
					if (exitCode != 259) { // STILL_ACTIVE
						if (aIfClose) action(); // Udalost: This.Action
						if (ifClose) {
							close(); // Udalost: This.Close
							return ret; // Exit Function
						} else {
							aIfClose = false;
							ifClose = false;
						}
					}
				} else {
					// When the exit code cannot be read, for example because the handle is
					// invalid, the process is treated as ended.
					if (aIfClose) action(); // Udalost: This.Action

					if (ifClose) {
						close(); // Udalost: This.Close
						return ret; // Exit Function
					} else {
						aIfClose = false;
						ifClose = false;
					}
				}
			}
			intimer = false;
			LogManager.Log(null, LogMessageLevel.Debug, LogMessageType.TaltatiaEnd, "RunTimer() END");
			return ret;
		}
	}
}

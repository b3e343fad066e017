/*
 * Connects the loader to the first reachable server in a list while keeping a splash screen
 * painted, then loads a visual loader assembly from disk and hands it the open connection.
 * ConnectServer runs the connection attempts on a background thread through tcpConnectionStarter
 * and repaints the splash on the calling thread until that worker signals it is done. The worker's
 * public fields are read only after that signal. ProcessVisualLoader installs an assembly resolver
 * that looks in versioned folders, then creates the loaded type by name and calls its Run method
 * dynamically.
 */
using System;
using Microsoft.Win32;
using System.IO.Compression;
using System.Reflection;
using SyviRo.Loader.CommunicationCore.Tcp.Shared;
using System.Collections.Generic;

namespace SyviRo.Loader.CommunicationCore {

  public static class NonvisualLoaderHelper {

    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SetWindowPos")]
    private static extern bool SetWindowPos(int hWnd, int hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);
    private const int SW_SHOWNOACTIVATE = 4;
    private const int HWND_TOPMOST = -1;
    private const uint SWP_NOACTIVATE = 0x0010;

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
    /// <summary>
    /// Blocks the caller until one server accepts or all have been tried. A null splash argument
    /// makes the method create its own splash page or window, chosen by isWeb. A supplied splash is
    /// used through dynamic dispatch.
    /// </summary>
    public static bool ConnectServer(List<SyviRo.Loader.CommunicationCore.LoaderCore.ServerAddress> servers, string addresses, string loaderXmlPath, out SyviRo.Loader.CommunicationCore.LoaderCore.ServerAddress serverAddress, out LoaderCommunicationTcpClient tcpLoaderClient, bool isWeb, object loaderSplashWindow, object loaderSplashPage) {
      // The worker sets this in a finally block once it stops trying. repaintWaitHandle is handed
      // to the splash with each status text.
      System.Threading.ManualResetEvent connectionWaitHandle = new System.Threading.ManualResetEvent(false);
      System.Threading.ManualResetEvent repaintWaitHandle = new System.Threading.ManualResetEvent(false);

      object loaderSplash = null;
      if(isWeb) {
        if(loaderSplashPage == null) {
          var win = new SyviRo.Loader.FastSplash.LoaderFastSplashPage();
          loaderSplash = win.GetSplashControl();
          loaderSplashPage = win;
        } else {
          loaderSplash = ((dynamic)loaderSplashPage).GetSplashControl();
        }
      } else {
        if(loaderSplashWindow == null) {
          var win = new SyviRo.Loader.FastSplash.LoaderFastSplashWindow();
          loaderSplash = win.GetSplashControl();
          loaderSplashWindow = win;
        } else {
          loaderSplash = ((dynamic)loaderSplashWindow).GetSplashControl();
        }
      }

      tcpLoaderClient = null;
      serverAddress = null;

      tcpConnectionStarter starter = new tcpConnectionStarter(connectionWaitHandle, repaintWaitHandle, loaderSplash, servers);
      var thread = new TaltatiaThread(starter.TryConnect,"TcpConnectionStarter");
      thread.IsBackground = true;
      thread.Start();
      // Connections that finish within 500 ms skip the topmost call and the repaint loop entirely.
      if(!connectionWaitHandle.WaitOne(500)) {
        if(!isWeb) {
          try {
            ShowInactiveTopmost(loaderSplashWindow);
          } catch { }
        }
        // WaitAny reports the lowest signaled index, so it returns 0 once the connection event is
        // set, even if a repaint is also pending. A repaint signal (1) or the 50 ms timeout both
        // lead to a repaint, so the splash is redrawn at least every 50 ms.
        while(System.Threading.WaitHandle.WaitAny(new System.Threading.WaitHandle[] { connectionWaitHandle, repaintWaitHandle }, 50) != 0) {
          // Reset comes before painting, so a status change signaled during the repaint causes
          // another pass.
          repaintWaitHandle.Reset();
          if(loaderSplash is SyviRo.Loader.FastSplash.LoaderFastSplashControl) {
            ((SyviRo.Loader.FastSplash.LoaderFastSplashControl)loaderSplash).DoRepaint();
          } else {
            ((dynamic)loaderSplash).DoRepaint();
          }
        }
      }

      tcpLoaderClient = starter.TcpLoaderClient;
      serverAddress = starter.ServerAddress;
      int addressCount = starter.AddressCount;
      string addressInfo = starter.AddressInfo;
      starter = null;

      // An empty server list is logged and reported as false. A list where every address failed is
      // logged and then raises ApplicationException carrying each address and its error.
      if(serverAddress == null) {
        if(addressCount == 0) {
          // No server address is specified to connect to
          WindowsLog.WriteClientWindowsApplicationLog("Server is not specified", new object(), 2007, "Nordwell Client", "Application");
        } else {
          // run out of address and can't connect to any frontier
          WindowsLog.WriteClientWindowsApplicationLog("Unable to connect to any of the servers.\r\n" + addressInfo, new object(), 2008, "Nordwell Client", "Application");
          throw new ApplicationException("Unable to connect to any of the servers.\r\n" + addressInfo);
        }
        return false;
      }
      return true;
    }

    public static bool ConnectServer(List<SyviRo.Loader.CommunicationCore.LoaderCore.ServerAddress> servers, string addresses, string loaderXmlPath, out SyviRo.Loader.CommunicationCore.LoaderCore.ServerAddress serverAddress, out LoaderCommunicationTcpClient tcpLoaderClient, bool isWeb) {
      return ConnectServer(servers, addresses, loaderXmlPath, out serverAddress, out tcpLoaderClient, isWeb, null, null);
    }

    public static LoaderCommunicationTcpClient ConnectTcpServer(SyviRo.Loader.CommunicationCore.LoaderCore.ServerAddress serverAddress) {
      // Any exception from GetEndpoint or InitializeContract propagates to TryConnect, which
      // records it and moves on to the next address.
      var tcpLoaderClient = new LoaderCommunicationTcpClient(SyviRo.Loader.CommunicationCore.Tcp.Client.TaltatiaTcpClientManager.GetEndpoint(serverAddress, 6));
      tcpLoaderClient.InitializeContract();
      return tcpLoaderClient;
    }
    /// <summary>
    /// Returns the names of immediate subfolders that contain SyviRo.Loader.Visual.dll, sorted as
    /// strings, so a folder named 10 comes before one named 9.
    /// </summary>
    public static List<string> GetVisLoaderVersions(string userFolderPathLoader) {
      var versionList = new List<string>();
      var sortedList = new List<string>(System.IO.Directory.GetDirectories(userFolderPathLoader, "*", System.IO.SearchOption.TopDirectoryOnly));
      sortedList.Sort();
      foreach(var dir in sortedList) {
        var folderName = System.IO.Path.GetFileName(dir);
        if(!string.IsNullOrEmpty(folderName) && System.IO.File.Exists(System.IO.Path.Combine(dir, "SyviRo.Loader.Visual.dll"))) {
          versionList.Add(folderName);
        }
      }
      return versionList;
    }

    public static bool ProcessVisualLoader(LoaderCommunicationTcpClient tcpLoaderClient, SyviRo.Loader.CommunicationCore.LoaderCore.ServerAddress serverAddress, List<string> loaderVersions, string userFolderPathLoader, bool isWeb, string[] args) {

      // The callback receives the path of the visual loader assembly. The resolver is registered
      // before LoadFile so that this assembly's dependencies can be found. The result is true when
      // ProxyProcessLoader returns a null or empty error message.
      var errorMessage = Communication.ProxyProcessLoader(tcpLoaderClient, serverAddress, loaderVersions, userFolderPathLoader, isWeb, args, true, (newVisualLoader, commLoaderVersion, clientInfoRequest, clientInfoResponse) => {

        AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(ad_AssemblyResolve);
        System.Reflection.Assembly asmVisLoader = System.Reflection.Assembly.LoadFile(newVisualLoader);
        string typeName = "SyviRo.Loader.Visual.TaltatiaVisualLoaderArgs";
        var visualLoaderArgs = asmVisLoader.GetType(typeName);
        if(visualLoaderArgs == null) {
          throw new ApplicationException(string.Format("Object class [{0}] not found", typeName));
        }
        var ins = Activator.CreateInstance(visualLoaderArgs);
        ((dynamic)ins).Run(tcpLoaderClient, serverAddress, clientInfoRequest, clientInfoResponse, isWeb, args);
      });
      return String.IsNullOrEmpty(errorMessage);
    }
    private static System.Reflection.Assembly ad_AssemblyResolve(object sender, ResolveEventArgs args) {
      Assembly assembly = null;
      AppDomain domain = (AppDomain)sender;
      string folder = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Nordwell Software", "Nordwell Client", "VisLoader");
      folder = folder.Replace("file:\\", "");
      System.Reflection.AssemblyName assemblyName = new System.Reflection.AssemblyName(args.Name);
      string assemblyFile = string.Format("{0}.dll", assemblyName.Name);
      // This one assembly is looked for beside the application instead. When BaseDirectory ends
      // with a separator, GetDirectoryName yields that directory itself.
      if(assemblyName.Name == "Microsoft.Windows.Shell") {
        folder = System.IO.Path.GetDirectoryName(domain.BaseDirectory);
      }
      if(assemblyName.Version != null) {
        folder = System.IO.Path.Combine(folder, assemblyName.Version.ToString());
      }
      string expectedPath = System.IO.Path.Combine(folder, assemblyFile);
      if(System.IO.File.Exists(expectedPath)) {
        try {
          assembly = Assembly.LoadFrom(expectedPath);
        } catch {
        }
      }

      return assembly;
    }

    public static void ShowInactiveTopmost(object win) {
    }

    public enum ClientType { Web = 0, Win = 1, Proxy = 2 }

    /// <summary>
    /// Runs on the background thread. Its public fields are written here and read by ConnectServer
    /// only after connectionWaitHandle is set.
    /// </summary>
    class tcpConnectionStarter {
      System.Threading.ManualResetEvent connectionWaitHandle;
      System.Threading.ManualResetEvent repaintWaitHandle;
      object loaderSplash;
      List<SyviRo.Loader.CommunicationCore.LoaderCore.ServerAddress> servers;
      public LoaderCommunicationTcpClient TcpLoaderClient;
      public SyviRo.Loader.CommunicationCore.LoaderCore.ServerAddress ServerAddress;
      public int AddressCount;
      public string AddressInfo = "";
      public tcpConnectionStarter
      (
       System.Threading.ManualResetEvent connectionWaitHandle,
       System.Threading.ManualResetEvent repaintWaitHandle,
       object loaderSplash,
       List<SyviRo.Loader.CommunicationCore.LoaderCore.ServerAddress> servers
      ) {
        this.connectionWaitHandle = connectionWaitHandle;
        this.repaintWaitHandle = repaintWaitHandle;
        this.loaderSplash = loaderSplash;
        this.servers = servers;
      }
      /// <summary>
      /// Tries servers in list order and stops at the first that connects. AddressInfo collects
      /// every address tried, each failure followed by its message in parentheses. AddressCount
      /// counts the tries, so zero means the list was empty.
      /// </summary>
      public void TryConnect() {
        try {
          TcpLoaderClient = null;
          ServerAddress = null;

          AddressInfo = "\r\n";
          AddressCount = 0;
          foreach(var addr in servers) {
            AddressInfo += "\r\n" + addr.ToString();
            AddressCount++;
            try {
              setTextStatus("Connecting to:   " + addr.ToString());
              TcpLoaderClient = NonvisualLoaderHelper.ConnectTcpServer(addr);
              ServerAddress = addr;
              setTextStatus("Connected to:   " + addr.ToString());
              return;
            } catch(Exception ex) {
              TaltatiaTcpShared.Fail("NonvisualLoaderHelper.TryConnect {0}", ex);
              AddressInfo += " (" + ex.Message + ")";
            }
          }
        } finally {
          // Setting the event in finally releases ConnectServer's wait on an empty list, on all
          // failures and on an unexpected exception. Without it that loop would keep repainting
          // forever.
          connectionWaitHandle.Set();
        }
      }
      /// <summary>
      /// Hands the repaint event over with the text, and ConnectServer repaints whenever it is
      /// signaled. Splashes of other types are called through dynamic dispatch.
      /// </summary>
      private void setTextStatus(string message) {
        if(loaderSplash is SyviRo.Loader.FastSplash.LoaderFastSplashControl) {
          ((SyviRo.Loader.FastSplash.LoaderFastSplashControl)loaderSplash).SetTextStatus(message, repaintWaitHandle);
        } else {
          ((dynamic)loaderSplash).SetTextStatus(message, repaintWaitHandle);
        }
      }
    }

  }


}

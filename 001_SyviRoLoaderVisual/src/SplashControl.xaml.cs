/*
 * A WPF splash control that shows download and loading progress on two bars, bound through
 * INotifyPropertyChanged with the control itself as the data context. InitializeStyle picks a
 * style resource from the skin and color scheme in the start arguments. SetSize should run before
 * Progress, because it supplies the byte total and server text that Progress formats into Info.
 * Progress drives the first bar in bytes, while Progress2 and Progress3 share the second bar,
 * which runs from 0 to 200. Each progress call pumps the dispatcher so the new values can render
 * while the caller keeps working.
 */
using SyviRo.Loader.CommunicationCore;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace SyviRo.Loader.Visual
{
    public partial class SplashControl : UserControl, INotifyPropertyChanged
    {
        #region Fields

        private string ClientVersion;
        /// <summary>
        /// Server text shown in Info; it stays null until SetSize, and string.Format prints a null
        /// argument as empty.
        /// </summary>
        private string host;

        #endregion Fields

        #region Constructors

        public SplashControl()
        {
            this.InitializeComponent();
            // The XAML bindings on splash resolve against this control's own properties.
            this.splash.DataContext = this;
            // Bar 1 starts at 100 only until SetSize replaces it with the byte total.
            this.ProgressBar1Max = 100;
            // 200 leaves room for Progress2 (0 to 100) followed by Progress3, which adds 100 to
            // its value.
            this.ProgressBar2Max = 200;
        }

        #endregion Constructors

        public void InitializeStyle(string[] args)
        {
            string skin_name = ClientHelperVisual.GetSkinName(args);
            string ColorScheme = ClientHelperVisual.GetColorScheme(args);
            // Terminal applies when the main window is at most 600 wide or at most 400 high
            // (800x400 qualifies). It is used only when the composed style key is not found.
            bool terminal = false;
            if (Application.Current != null && Application.Current.MainWindow != null)
            {
                double width = Application.Current.MainWindow.ActualWidth;
                double height = Application.Current.MainWindow.ActualHeight;
                if (width <= 600 || height <= 400)
                {
                    terminal = true;
                }
            }
            string cs = ColorScheme;
            if (!String.IsNullOrEmpty(skin_name))
            {
                if (skin_name.StartsWith("SkinSimple"))
                {
                    // SkinSimple skins drop the Terminal suffix, so "DarkTerminal" becomes "Dark"
                    // and the key becomes "SplashSkinSimpleDark".
                    if (cs.EndsWith("Terminal"))
                    {
                        cs = cs.Replace("Terminal", String.Empty);
                    }
                }
            }
            else
            {
                // With no skin, the scheme from the arguments is ignored and the key becomes
                // "SplashSkinSimpleLight".
                skin_name = "SkinSimple";
                cs = "Light";
            }
            string check_style = "Splash" + skin_name + cs;
            Style style = TryFindResource(check_style) as Style;
            // The fallback depends on window size; if neither key exists, the style assigned below
            // stays null.
            if (style == null)
            {
                if (terminal)
                {
                    style = TryFindResource("SplashTerminal") as Style;
                }
                else
                {
                    style = TryFindResource("SplashSkinSimpleLight") as Style;
                }
            }
            this.splash.Style = style;
        }

        /// <summary>
        /// length is the total byte count for bar 1. If the control sits directly in a Window, that
        /// window stops being topmost.
        /// </summary>
        public void SetSize(double length, string client_version, CommunicationCore.LoaderCore.ServerAddress serverAddress)
        {
            ProgressBar1Max = length;
            ClientVersion = client_version;
            host = serverAddress.ToString();
            if (this.Parent is System.Windows.Window)
            {
                ((System.Windows.Window)this.Parent).Topmost = false;
            }
        }

        /// <summary>
        /// value is bytes downloaded so far. Info gets a server line followed by the kB and percent
        /// description.
        /// </summary>
        public void Progress(double value, string f_name)
        {
            ProgressBar1Value = value;
            string s = "";
            DownloadDll = f_name;
            s = string.Format("Server: {0}", host);
            Info = string.Format("{0}\r\n{1}", s, GetDesctiptionByProgress(value));
            ClearDispatcher();
        }

        public void Progress2(double value, string f_name)
        {
            LoadingProgressInfo = BuildLoadingProgressText(f_name);
            ProgressBar2Value = value;
            ClearDispatcher();
        }

        /// <summary>
        /// Percent is computed in decimal and truncated to int: 512000 of 1024000 gives 50. A zero
        /// or negative maximum reports 100, which selects the starting message.
        /// </summary>
        private string GetDesctiptionByProgress(double value)
        {
            int percentValue;
            if (ProgressBar1Max > 0)
            {
                percentValue = (int)((decimal)value / (decimal)ProgressBar1Max * 100);
            }
            else
            {
                percentValue = 100;
            }

            return BuildDownloadProgressDescription(value, percentValue);
        }

        /// <summary>
        /// Fills the second half of bar 2, so a value of 40 shows as 140 of 200.
        /// </summary>
        public void Progress3(double value, string text)
        {
            LoadingProgressInfo = text;
            ProgressBar2Value = 100 + value;
            ClearDispatcher();
        }

        /// <summary>
        /// Uses the Czech wording when the calling thread's UI culture is Czech, and English
        /// otherwise.
        /// </summary>
        private static string BuildLoadingProgressText(string fileName)
        {
            return IsCzechUiCulture() ? "Načítaní " + fileName : "Loading " + fileName;
        }

        private string BuildDownloadProgressDescription(double downloadedBytes, int percentValue)
        {
            // Integer division truncates, so 1536 bytes shows as 1 kB.
            long downloadedKilobytes = (long)downloadedBytes / 1024;
            long maxKilobytes = (long)ProgressBar1Max / 1024;
            if (IsCzechUiCulture())
            {
                // At exactly 100 percent, an extra line announces that startup is beginning.
                return percentValue == 100
                    ? string.Format("Staženo: {0} kB z {1}  kB \r\n{2}  % ...\r\nSpouštění...", downloadedKilobytes, maxKilobytes, percentValue)
                    : string.Format("Staženo: {0} kB z {1} kB \r\n{2} % ...", downloadedKilobytes, maxKilobytes, percentValue);
            }

            return percentValue == 100
                ? string.Format("Downloaded: {0} kB from {1}  kB \r\n{2}  % ...\r\nStarting...", downloadedKilobytes, maxKilobytes, percentValue)
                : string.Format("Downloaded: {0} kB from {1} kB \r\n{2} % ...", downloadedKilobytes, maxKilobytes, percentValue);
        }

        private static bool IsCzechUiCulture()
        {
            // Reads the UI culture of the calling thread, not the application's.
            return string.Equals(System.Threading.Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName, "cs", StringComparison.OrdinalIgnoreCase);
        }


        #region Properties

        double progressBar1Max;

        public double ProgressBar1Max
        {
            get { return progressBar1Max; }
            set
            {
                // Equal values return early without raising PropertyChanged; every setter below
                // follows the same rule.
                if (progressBar1Max == value) return;
                progressBar1Max = value;
                this.OnPropertyChanged("ProgressBar1Max");
            }
        }

        double progressBar1Value;

        public double ProgressBar1Value
        {
            get { return progressBar1Value; }
            set
            {
                if (progressBar1Value == value) return;
                progressBar1Value = value;
                this.OnPropertyChanged("ProgressBar1Value");
            }
        }

        double progressBar2Max;

        public double ProgressBar2Max
        {
            get { return progressBar2Max; }
            set
            {
                if (progressBar2Max == value) return;
                progressBar2Max = value;
                this.OnPropertyChanged("ProgressBar2Max");
            }
        }

        double progressBar2Value;

        public double ProgressBar2Value
        {
            get { return progressBar2Value; }
            set
            {
                if (progressBar2Value == value) return;
                progressBar2Value = value;
                this.OnPropertyChanged("ProgressBar2Value");
            }
        }

        string downloadDll;

        public string DownloadDll
        {
            get { return downloadDll; }
            set
            {
                if (downloadDll == value) return;
                downloadDll = value;
                this.OnPropertyChanged("DownloadDll");
            }
        }

        string info;

        public string Info
        {
            get { return info; }
            set
            {
                if (info == value) return;
                info = value;
                this.OnPropertyChanged("Info");
            }
        }

        string loadingProgressInfo;

        public string LoadingProgressInfo
        {
            get { return loadingProgressInfo; }
            set
            {
                if (loadingProgressInfo == value) return;
                loadingProgressInfo = value;
                this.OnPropertyChanged("LoadingProgressInfo");
            }
        }

        #endregion Properties

        #region INotifyPropertyChanged Implementation

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string propertyName)
        {
            // PropertyChanged stays null until a binding or other handler subscribes.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        #endregion

        #region clear dispatcher

        /// <summary>
        /// Invoking an empty action at Background priority blocks until the dispatcher has handled
        /// queued work of higher priority, such as binding updates and rendering. This lets bar
        /// changes show while the caller is still busy.
        /// </summary>
        public static void ClearDispatcher()
        {
            if (Application.Current != null && Application.Current.Dispatcher != null)
            {
                try
                {
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                    }), DispatcherPriority.Background, new object[] { });
                }
                catch (Exception ex)
                {
                    // Any exception from Invoke is written to the Windows Application event log
                    // and not rethrown, so progress calls do not fail here.
                    WriteWindowsApplicationLog("ClearDispatcherError\r\n" + ex.ToString(), System.Diagnostics.EventLogEntryType.Error,
                            @"DalroTec", @"Application");
                }
            }
        }
        #endregion
        #region Log Windows
        /// <summary>
        /// Forwards to WindowsLog, adding its LoaderMessage value; source and log name default to
        /// the values shown.
        /// </summary>
        public static void WriteWindowsApplicationLog(string message, System.Diagnostics.EventLogEntryType logType
                    , string sourceName = "DalroTec"
                    , string logName = "Application")
        {
            WindowsLog.WriteLoaderWindowsApplicationLog(message, logType, WindowsLog.LoaderMessage, sourceName, logName);
        }
        #endregion

    }
}

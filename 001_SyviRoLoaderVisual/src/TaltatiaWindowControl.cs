using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using SyviRo.Loader.CommunicationCore.Tcp.Shared;
using static SyviRo.Loader.CommunicationCore.LoaderSharedHelpers;

namespace SyviRo.Loader.Visual
{
    /// <summary>
    /// Main window of the visual loader: it shows the splash and then the client's content inside
    /// the grid named PART_TaltatiaGrid, and keeps its placement per user under its window name in
    /// WinSettings.xml of the user folder.
    /// </summary>
    public class TaltatiaWindowControl : Window, IMainContent
    {
        private const string SettingsFileName = "WinSettings.xml";

        private readonly string settingsFilePath;
        private readonly string windowName;
        private readonly bool isTerminal;
        private readonly Stopwatch nonVisualLoaderStartStopwatch;
        private readonly Stopwatch visualLoaderStartStopwatch;

        /// <summary>
        /// The web and tab-bar variants belong to the client's own windows; this loader window
        /// takes the flags for the same call shape and has neither.
        /// </summary>
        public TaltatiaWindowControl(bool isWeb, string userFolder, string windowName, bool isTabBarVisible, bool isTerminal)
        {
            nonVisualLoaderStartStopwatch = ClassStartStopwatch.StartStopwatch;
            visualLoaderStartStopwatch = TaltatiaVisualLoaderArgs.ClassStartStopwatch.StartStopwatch;
            this.windowName = windowName;
            this.isTerminal = isTerminal;
            settingsFilePath = string.IsNullOrWhiteSpace(userFolder) || string.IsNullOrWhiteSpace(windowName)
                ? null
                : Path.Combine(userFolder, SettingsFileName);

            // The same layout as TaltatiaPageControl: the content sits in a grid named
            // PART_TaltatiaGrid that OnApplyTemplate hands out as MainGrid.
            var root = new FrameworkElementFactory(typeof(AdornerDecorator));
            var visualsGrid = new FrameworkElementFactory(typeof(Grid))
            {
                Name = "PART_TaltatiaGrid"
            };
            visualsGrid.SetValue(Panel.BackgroundProperty, new TemplateBindingExtension(BackgroundProperty));
            root.AppendChild(visualsGrid);
            visualsGrid.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
            Template = new ControlTemplate(typeof(TaltatiaWindowControl))
            {
                VisualTree = root
            };

            RestorePlacement();
            Closing += (sender, e) => SavePlacement();
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            MainGrid = GetTemplateChild("PART_TaltatiaGrid") as Grid;
        }

        public Grid MainGrid { get; private set; }

        public string[] StartArgs { get; set; }

        public string SkinName => ClientHelperVisual.GetSkinName(StartArgs);

        public string ColorScheme => ClientHelperVisual.GetColorScheme(StartArgs);

        public bool IsTerminal => isTerminal || ClientHelperVisual.IsTerminal(StartArgs);

        public Stopwatch NonVisualLoaderStartStopwatch => nonVisualLoaderStartStopwatch;

        public Stopwatch VisualLoaderStartStopwatch => visualLoaderStartStopwatch;

        /// <summary>
        /// A missing or unreadable value keeps the window's default for it.
        /// </summary>
        private void RestorePlacement()
        {
            if (settingsFilePath == null || !File.Exists(settingsFilePath))
            {
                return;
            }

            try
            {
                var winSettings = ClientHelperVisual.CreateDocument(settingsFilePath);
                if (TryReadDouble(winSettings, "Width", out double width) && width > 0)
                    Width = width;
                if (TryReadDouble(winSettings, "Height", out double height) && height > 0)
                    Height = height;
                if (TryReadDouble(winSettings, "Left", out double left) && TryReadDouble(winSettings, "Top", out double top))
                {
                    WindowStartupLocation = WindowStartupLocation.Manual;
                    Left = left;
                    Top = top;
                }
                if (Enum.TryParse(ClientHelperVisual.GetXmlString(winSettings, windowName, "WindowState", string.Empty), out WindowState state) && state != WindowState.Minimized)
                    WindowState = state;
            }
            catch (Exception ex)
            {
                TaltatiaTcpShared.Fail("TaltatiaWindowControl.RestorePlacement failed for '{0}': {1}", settingsFilePath, ex);
            }
        }

        private bool TryReadDouble(System.Xml.XmlDocument winSettings, string key, out double value)
        {
            return double.TryParse(ClientHelperVisual.GetXmlString(winSettings, windowName, key, string.Empty), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// A maximized window keeps the bounds it returns to when restored.
        /// </summary>
        private void SavePlacement()
        {
            if (settingsFilePath == null)
            {
                return;
            }

            try
            {
                Rect bounds = WindowState == WindowState.Normal ? new Rect(Left, Top, ActualWidth, ActualHeight) : RestoreBounds;
                var winSettings = ClientHelperVisual.CreateDocument(settingsFilePath);
                ClientHelperVisual.WriteXmlString(ref winSettings, windowName, "Left", bounds.Left.ToString(CultureInfo.InvariantCulture));
                ClientHelperVisual.WriteXmlString(ref winSettings, windowName, "Top", bounds.Top.ToString(CultureInfo.InvariantCulture));
                ClientHelperVisual.WriteXmlString(ref winSettings, windowName, "Width", bounds.Width.ToString(CultureInfo.InvariantCulture));
                ClientHelperVisual.WriteXmlString(ref winSettings, windowName, "Height", bounds.Height.ToString(CultureInfo.InvariantCulture));
                ClientHelperVisual.WriteXmlString(ref winSettings, windowName, "WindowState", WindowState == WindowState.Maximized ? "Maximized" : "Normal");
                winSettings.Save(settingsFilePath);
            }
            catch (Exception ex)
            {
                TaltatiaTcpShared.Fail("TaltatiaWindowControl.SavePlacement failed for '{0}': {1}", settingsFilePath, ex);
            }
        }
    }
}

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;

namespace MELTETIX.SimpleTestGUI.Utilities
{
    /// <summary>Finds the window a dialog opened from a control belongs to.</summary>
    public static class DialogOwner
    {
        /// <summary>The control's own window, else the main window.</summary>
        public static Window Resolve(Visual visual)
        {
            if (TopLevel.GetTopLevel(visual) is Window window)
                return window;
            return (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
        }
    }
}

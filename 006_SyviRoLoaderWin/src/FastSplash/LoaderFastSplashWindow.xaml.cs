using System.Windows;

namespace SyviRo.Loader.Win.FastSplash;

/// <summary>
/// Borderless window that hosts the fast splash while the loader connects to the service.
/// </summary>
public partial class LoaderFastSplashWindow : Window
{
    public LoaderFastSplashWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Exposes the hosted splash control so the start-up code can update the status text.
    /// </summary>
    public LoaderFastSplashControl SplashControl=>splashControl;

    /// <summary>
    /// Shows the window above other windows without taking the focus from the active one.
    /// </summary>
    public void ShowInactiveTopmost()
    {
        ShowActivated=false;
        Topmost=true;
        Show();
    }
}

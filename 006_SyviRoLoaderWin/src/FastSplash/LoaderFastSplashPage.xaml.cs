/*
 * A page hosts the splash control and exposes its XAML-named instance through SplashControl, so
 * code holding the page can call its status methods.
 */
using System.IO.Pipes;
using System.Windows.Threading;
using Microsoft.Win32;
using System.Net.NetworkInformation;

using SyviRo.Loader.Win.ServerSelection;
using SyviRo.Loader.Win.NamedPipes;
using SyviRo.Loader.Win.Properties;
using System.Text.Json;
using SyviRo.Loader.Win.Utils;
using System.Windows.Controls;
using System.Windows;


namespace SyviRo.Loader.Win.FastSplash;

public partial class LoaderFastSplashPage
{
    public LoaderFastSplashPage()
    {
        InitializeComponent();
    }
    public LoaderFastSplashControl SplashControl=>splashControl;
}

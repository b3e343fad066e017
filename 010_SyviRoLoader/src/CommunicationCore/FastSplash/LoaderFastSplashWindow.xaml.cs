using System.Windows;

namespace SyviRo.Loader.CommunicationCore.FastSplash
{
    /// <summary>
    /// Borderless window that hosts the fast splash while NonvisualLoaderHelper.ConnectServer
    /// connects to a server.
    /// </summary>
    public partial class LoaderFastSplashWindow : Window
    {
        public LoaderFastSplashWindow()
        {
            InitializeComponent();
        }

        public LoaderFastSplashControl SplashControl => splashControl;
    }
}

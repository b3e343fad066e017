/*
 * Shows a status line that can be updated from any thread. On the UI thread the text changes and
 * redraws at once; elsewhere the change is queued and an optional wait handle is signalled so the
 * dispatcher's own thread can run a repaint.
 */
using System.Threading;
using System.Windows.Controls;

namespace SyviRo.Loader.CommunicationCore.FastSplash
{
    /// <summary>
    /// Логика взаимодействия для LoaderFastSplashControl.xaml
    /// </summary>
    public partial class LoaderFastSplashControl : UserControl
    {
        public LoaderFastSplashControl()
        {
            InitializeComponent();
        }

        public void SetTextStatus(string text, ManualResetEvent repaintWaitHandle = null)
        {
            if (System.Threading.Thread.CurrentThread == this.Dispatcher.Thread)
            {
                this.StatusText.Text = text;
                DoRepaint();
                return;
            }
            this.Dispatcher.BeginInvoke(new System.Action(() =>
            {
                this.StatusText.Text = text;
            }), System.Windows.Threading.DispatcherPriority.Normal);
            // The handle is set before the queued update runs, but the waiter's
            // Background-priority repaint still follows it, since Normal outranks Background.
            if (repaintWaitHandle != null)
                repaintWaitHandle.Set();
        }

        public void DoRepaint()
        {
            // An empty delegate at Background priority runs only after pending higher-priority
            // work, such as layout and rendering, so the call returns once that work is done.
            this.Dispatcher.Invoke(
                    new System.Action(delegate { }),
                     System.Windows.Threading.DispatcherPriority.Background, System.Array.Empty<object>());
        }
    }
}

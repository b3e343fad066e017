/*
 * A splash control shows one status line that callers on any thread can update.
 */
using System;
using System.IO.Pipes;
using System.Threading;
using System.Windows.Threading;
using Microsoft.Win32;
using System.Net.NetworkInformation;

using SyviRo.Loader.Win.ServerSelection;
using SyviRo.Loader.Win.NamedPipes;
using SyviRo.Loader.Win.Properties;
using System.Text.Json;

using SyviRo.Loader.Win.Utils;


namespace SyviRo.Loader.Win.FastSplash;

public partial class LoaderFastSplashControl
{
    public LoaderFastSplashControl()
    {
        InitializeComponent();
        StatusText.Text=Resource.starting;
    }
    	
    public void SetTextStatus(string text, ManualResetEvent repaintWaitHandle=null)
    {
        // On the UI thread the text is set directly and a repaint is forced, so the text is drawn
        // before the caller goes on.
        if (System.Threading.Thread.CurrentThread==this.Dispatcher.Thread)
        {
            this.StatusText.Text = text;
            DoRepaint();
        }
        else
        {
            // From another thread the update is only queued, and the handle is signalled once it
            // is queued, not once it is drawn.
            this.Dispatcher.BeginInvoke(new Action(()=>{StatusText.Text = text;}), DispatcherPriority.Normal);
            repaintWaitHandle?.Set();
        }
    }
    public void DoRepaint()
    {
        // Invoking an empty action at Background priority waits until all higher-priority
        // dispatcher work, including rendering, has run.
        this.Dispatcher.Invoke(new Action(()=>{}), DispatcherPriority.Background);
    }
}

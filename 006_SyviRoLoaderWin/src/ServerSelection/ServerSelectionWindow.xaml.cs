/*
 * Presents the servers and their firms as one flat list in a modal window and reports which row
 * was accepted. Initialize builds a row for each server, followed by a row for each of its firms,
 * binds the rows and calls ShowDialog, so it returns only after the window closes. The caller then
 * reads DialogResult and SelectedItem. Releasing the left mouse button over the list, or pressing
 * Enter anywhere in the window, sets DialogResult to true and closes the window. Any other way of
 * closing does not set it to true.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.IO;

namespace SyviRo.Loader.Win.ServerSelection
{
    /// <summary>
    /// Interaction logic for ServerSelectionWindow.xaml
    /// </summary>
    public partial class ServerSelectionWindow : Window
    {
        public ServerSelectionWindow()
        {
            InitializeComponent();

            this.listBox.MouseLeftButtonUp += new System.Windows.Input.MouseButtonEventHandler(listBox_MouseLeftButtonUp);
            this.listBox.Loaded += new RoutedEventHandler(listBox_Loaded);

            // BitmapCacheOption.OnLoad decodes the icon fully while the stream is still open,
            // which lets the using block dispose the stream right after the first frame is taken.
            using (Stream iconStream = System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/SyviRo.Loader.Win;component/taltatia.ico")).Stream)
            {
                var dec = new IconBitmapDecoder(iconStream,BitmapCreateOptions.PreservePixelFormat,BitmapCacheOption.OnLoad);
                Icon = dec.Frames[0];
            }
        }

        void listBox_Loaded(object sender, RoutedEventArgs e)
        {
            if (listBox!=null && listBox.Items.Count > 0)
            {
                // The first row is selected and the layout is updated so that its container exists
                // before it receives focus. Arrow keys and Enter then act on that row straight
                // away.
                listBox.SelectedIndex = 0;
                listBox.UpdateLayout();
                (listBox.ItemContainerGenerator.ContainerFromItem(listBox.SelectedItem) as ListBoxItem).Focus();
            }
        }

        void listBox_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            this.DialogResult = true;
            this.Close();
        }

        protected override void OnPreviewKeyDown(System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                // Enter accepts whatever row is selected, and the base handler still runs
                // afterwards.
                this.DialogResult = true;
                this.Close();
            }
            base.OnPreviewKeyDown(e);
        }

        public void Initialize(List<AppServerInfo> appServerInfos)
        {
            List<ConnectServerItem> connectServerItems = new List<ConnectServerItem>();

            foreach (var appServerInfo in appServerInfos)
            {
                ConnectServerItem item = new ConnectServerItem()
                {
                    AppServerInfo = appServerInfo
                };

                connectServerItems.Add(item);
                // Firm rows follow their server row and keep a reference to it, so the caller can
                // build the firm id and the server alias from a single row.
                foreach (var firmInfo in appServerInfo.FirmInfos)
                {
                    ConnectServerItem item2 = new ConnectServerItem()
                    {
                        AppServerInfo = appServerInfo,
                        FirmInfo=firmInfo
                    };
                    connectServerItems.Add(item2);
                }
            }

            this.listBox.ItemsSource = connectServerItems;
            this.ShowDialog();
        }

        public ConnectServerItem? SelectedItem
        {
            get
            {
                return this.listBox?.SelectedItem as ConnectServerItem;
            }
        }
    }
    /// <summary>
    /// One list row: a server, or a firm under that server when FirmInfo is set. Text uses the firm
    /// label first, then the server label, then a fallback. ToString returns Text, and IsFirm tells
    /// firm rows apart from server rows.
    /// </summary>
    public class ConnectServerItem
    {
        public AppServerInfo? AppServerInfo;
        public FirmInfo? FirmInfo;

        public string Text
        {
            get
            {
                if (this.FirmInfo != null)
                {
                    return this.FirmInfo.Label;
                }
                if (this.AppServerInfo != null)
                {
                    return this.AppServerInfo.Label;
                }
                return Resource.notDefined;
            }
        }
        public bool IsFirm
        {
            get
            {
                return (this.FirmInfo != null);
            }
        }

        public override string ToString()
        {
            return this.Text;
        }
    }
}

using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Interactivity;

namespace MELTETIX.SimpleTestGUI.Views
{
    public partial class WorkingDialog : Window
    {
        /// <summary>Dialog that starts with the given status text.</summary>
        public WorkingDialog(string status) : this()
        {
            StatusText.Text = status;
        }

        /// <summary>The cancellation source under the name the analysis handlers use.</summary>
        public CancellationTokenSource TokenSource => CancellationSource;

        /// <summary>
        /// Shows the dialog over the main window without waiting for it to close, so the caller can
        /// run its work and close the dialog afterwards.
        /// </summary>
        public Task ShowDialog()
        {
            var owner = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
            if (owner != null && owner.IsVisible)
                Show(owner);
            else
                Show();
            return Task.CompletedTask;
        }

        public void CloseDialogOnClick(object sender, RoutedEventArgs e) => Close();
    }
}

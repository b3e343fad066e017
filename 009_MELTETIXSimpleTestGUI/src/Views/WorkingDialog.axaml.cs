/*
 * Shows a working status and offers a Stop button. Stop cancels the exposed token source so the
 * running work can end, then closes the window.
 */
using Avalonia.Controls;
using System.Threading;
using System.Threading.Tasks;

namespace MELTETIX.SimpleTestGUI.Views
{
    public partial class WorkingDialog : Window
    {
        public CancellationTokenSource CancellationSource { get; } = new CancellationTokenSource();
        
        public WorkingDialog()
        {
            InitializeComponent();

            StopButton.Click += (_, _) =>
            {
                CancellationSource.Cancel(); // nastaví token na true
                Close(); // zavře okno
            };
        }

        public async Task UpdateStatusAsync(string text)
        {
            // Routing the assignment through the UI dispatcher lets background work update the
            // label safely.
            await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
            {
                StatusText.Text = text;
            });
        }
    }
}

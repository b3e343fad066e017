/*
 * Asks for a password and passes a result to the code that opened the window. Non-empty input is
 * decoded and compared with a fixed string. Only a match closes with true. A mismatch, the Enter
 * key or the title bar closes with no result. Empty input or Cancel closes with false.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using SoltaVo.Standard;

namespace MELTETIX.SimpleTestGUI.Views
{
    public partial class PasswordPrompt : Window
    {
        /// <summary>
        /// Returns the raw typed text, not the decoded value.
        /// </summary>
        public string EnteredPassword => PasswordBox.Text;

        public PasswordPrompt()
        {
            InitializeComponent();
            Opened += (_, _) => PasswordBox.Focus();
            // Enter closes the window without running the check, so the caller gets no result.
            KeyDown += (_, e) => 
            {
                if (e.Key == Key.Enter)
                {
                    Close();
                }
            };
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrEmpty(PasswordBox.Text))
            {
                var decodepass = SoltaVo.Standard.MyCryptography.DecodeMeltetixPassword(PasswordBox.Text);
                if (decodepass == "!enc:!ENCODED_PASSWORD_PLACEHOLDER")
                {
                    Close(true);
                    return;
                }
                Close();
                return;
            }
            Close(false);
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            Close(false);
        }
    }
}

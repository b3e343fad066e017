/*
 * Edits a tree item's name. On open, the text box shows OldName, so OldName must be set before the
 * window opens. OK returns the edited text, while Cancel returns null. Enter also closes with no
 * result.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace MELTETIX.SimpleTestGUI.Views
{
    public partial class RenameTreeItemDialog : Window
    {
        public string OldName { get; set; }
        public RenameTreeItemDialog()
        {
            InitializeComponent();
            Opened += (_, _) =>
            {
                NameTextBox.Focus();
                NameTextBox.Text = OldName;
            };
            KeyDown += (_, e) =>
            {
                if (e.Key == Key.Enter)
                {
                    Close();
                }
            };
        }

        private void OnCancelClick(object sender, RoutedEventArgs e) 
            => Close(null);

        private void OnOkClick(object sender, RoutedEventArgs e) 
        {
            string newName = NameTextBox.Text;
            Close(newName);
        }
    }
}

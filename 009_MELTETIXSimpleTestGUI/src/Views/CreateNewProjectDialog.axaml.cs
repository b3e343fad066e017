/*
 * Asks for a new project's name. OK or Enter closes the window with the text box's text, Cancel
 * closes it with null, and the text box gets focus on opening.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;

namespace MELTETIX.SimpleTestGUI.Views;

public partial class CreateNewProjectDialog : Window
{
    public CreateNewProjectDialog()
    {
       InitializeComponent();
       Opened += (_, _) => NameTextBox.Focus();
       KeyDown += (_, e) => { if (e.Key == Key.Enter) Close(NameTextBox.Text); };
    }

    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        Close(null);
    }

    private void OnOkClick(object sender, RoutedEventArgs e)
    {
        string name = NameTextBox.Text;
        Close(name);
    }
}

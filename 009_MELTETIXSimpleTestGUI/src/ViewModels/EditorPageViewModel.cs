/*
 * Page view model with no state; the main window creates it for the editor entry.
 */
using Avalonia.Styling;
using Avalonia.Platform;

namespace MELTETIX.SimpleTestGUI.ViewModels
{
    public class EditorPageViewModel : ViewModelBase
    {
        public EditorPageViewModel()
        {
        }
    }
}

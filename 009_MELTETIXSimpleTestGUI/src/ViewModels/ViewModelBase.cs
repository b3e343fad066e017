using CommunityToolkit.Mvvm.ComponentModel;

namespace MELTETIX.SimpleTestGUI.ViewModels
{
    /// <summary>Base of the page view models; the ViewLocator turns each into its view.</summary>
    public class ViewModelBase : ObservableObject
    {
    }
}

/*
 * Page view model with no state, created for the login entry.
 */
namespace MELTETIX.SimpleTestGUI.ViewModels
{
    public class LoginPageViewModel : ViewModelBase
    {
        public LoginPageViewModel()
        {
        }
    }
}

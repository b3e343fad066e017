/*
 * Resets the app from the settings page: after a Yes confirmation it clears stored data through
 * SecureStorageHelper, starts the executable again and exits the current process.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using MsBox.Avalonia;
using MsBox.Avalonia.Enums;
using SoltaVo.Standard;

namespace MELTETIX.SimpleTestGUI.Views;

public partial class SettingsPageView : UserControl
{
    public SettingsPageView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The confirmation popup is attached to this control, and any answer other than Yes leaves
    /// everything untouched.
    /// </summary>
    private async void ResetBtn_OnClick(object sender, RoutedEventArgs e)
    {
        var result = await MessageBoxManager
            .GetMessageBoxStandard("Reset aplikace ",
                "Bude provedeno smazání stávajícího nastavení. Uložené projekty a volání zůstavají zachovány.\n\nSkutečně chcete pokračovat?",
                ButtonEnum.YesNo,
                Icon.None, WindowStartupLocation.CenterScreen)
            .ShowAsPopupAsync(this);

        if (result == ButtonResult.Yes)
        {
            // apply reset and restart app
            SecureStorageHelper.DeleteAll();

            // If the path is null or empty, the data is still cleared but no restart or exit
            // happens.
            var exePath = Environment.ProcessPath;
            if (!string.IsNullOrEmpty(exePath))
            {
                try
                {
                    System.Diagnostics.Process.Start(
                        new System.Diagnostics.ProcessStartInfo { FileName = exePath, UseShellExecute = true });
                    // Reached only after Process.Start returns without throwing, so this instance
                    // exits only once a new one has been launched.
                    Environment.Exit(0);
                }
                catch (Exception ex)
                {
                    // If the launch fails, this instance keeps running and shows the exception
                    // message in a separate dialog.
                    await MessageBoxManager
                        .GetMessageBoxStandard("Chyba", "Nepodařilo se restartovat aplikaci.\n\n" + ex.Message)
                        .ShowAsync();
                }
            }
        }
    }
}

/*
 * Opens the history-calls dialog modally, waits for it to close, then checks secure storage for a
 * selection saved under a fixed key. If a loaded item has an IntId, that record is fetched from
 * the HTTP API. A response with a non-empty error field is shown in a message box. Otherwise the
 * response goes to ApplyHistoryCallResponseAsync on the UI thread.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using MsBox.Avalonia;
using MsBox.Avalonia.Enums;
using MELTETIX.SimpleTestGUI.Utilities;
using SoltaVo.Standard;

namespace MELTETIX.SimpleTestGUI.Views;

public partial class HomePageView : UserControl
{
    private async void HistoryCallsBtnClick(object? sender, RoutedEventArgs e)
    {
        // The callback only logs the chosen item; MainTreeSelectedId is passed through to the
        // dialog.
        var win = new HistoryCallsWindow(item =>
        {
            Console.WriteLine(
                $"Vybrán záznam: {item.IntId} - {item.SourceDirs}"
            );
        },
        MainTreeSelectedId);

        // Získání okna pro dialog
        if (this.VisualRoot is not Avalonia.Controls.Window ownerWindow)
        {
            // Without a Window root there is no owner for a modal dialog, so nothing is shown or
            // loaded.
            return;
        }

        // Počkáme, až se okno zavře
        await win.ShowDialog(ownerWindow);

        // ---------------------------------------------------
        // CHYT SELECTED ITEMS
        // ---------------------------------------------------
        if (SecureStorageHelper.Exists("SelectedHistoryCallItem")
            && SecureStorageHelper.TryLoad<dynamic>("SelectedHistoryCallItem", out dynamic item))
        {
            // Because the item is dynamic, IntId is resolved at run time.
            if (item?.IntId != null)
            {
                var response = await HttpApiClientHelper.SendRequestAsync(
                    "call/history/get-item?int_id=" + item?.IntId,
                    HttpMethod.Get,
                    null
                    );

                if (!string.IsNullOrEmpty(response?["error"]?.ToString()))
                {
                    await LocalUtils.MessageBox("Chyba", response["error"]?.ToString() ?? "chyba(9)", ButtonEnum.Ok, Icon.Error);
                    // Returning here skips the Delete below, so the stored selection remains.
                    return;
                }

                await Dispatcher.UIThread.InvokeAsync(async () =>
                {
                    await ApplyHistoryCallResponseAsync(response);
                });
            }
        }

        // Clears the selection whether or not an item was loaded, so the next opening starts
        // clean.
        SecureStorageHelper.Delete("SelectedHistoryCallItem");
    }
}

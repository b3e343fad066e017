/*
 * Builds the home page's initial state, loads the saved call tree from the server for logged-in
 * users, and sends the request currently in the editors. The editor texts are joined into one
 * directive string, and the URL, method and timeout are read back from that string. The request
 * then runs on a background task while a modal working dialog blocks the window. Results, errors
 * and elapsed time go back to the editors through the UI dispatcher.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Interactivity;
using System.Diagnostics;
using System.Net.Http;
using MELTETIX.SimpleTestGUI.Functionality;
using MELTETIX.SimpleTestGUI.Utilities;
using System.Text.Json;
using Avalonia.Controls.Primitives;
using SoltaVo.Standard;
using Avalonia.Input;
using AvaloniaEdit.Indentation;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using System.Diagnostics.Metrics;
using AvaloniaEdit.Document;
using System.Web;
using AvaloniaEdit.Editing;
using Newtonsoft.Json.Linq;
using System.Net.Http.Headers;
using Avalonia.Threading;
using Avalonia.Controls.Presenters;
using MsBox.Avalonia;
using MsBox.Avalonia.Enums;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Avalonia.Data;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using TextBox = Avalonia.Controls.TextBox;

namespace MELTETIX.SimpleTestGUI.Views;

public partial class HomePageView : UserControl
{
 


    /// <summary>
    /// A new project is created before the base initialization runs. Any exception is shown in a
    /// message box that is not awaited, so initialization does not wait for the user to close it.
    /// </summary>
    protected override async void OnInitialized()
    {
        try {
            CreateNewProject(null, true);
            base.OnInitialized();
        } catch (Exception exc) {
            _ = LocalUtils.MessageBox("Chyba", exc.ToString(), ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.Error);
        }
    }




    /// <summary>
    /// Logged-out users get a collapsed, closed pane with history disabled, and the method returns
    /// before any server call. The result-directives editor is made read-only for all users.
    /// </summary>
    private async void UserControl_Loaded(object? sender, RoutedEventArgs e)
    {
        Init();
        NumericTextBoxBehavior.Attach(TimeOut);
        if (!IsLogged) {
            SplitViewHomePage.CompactPaneLength = 0;
            SplitViewHomePage.IsPaneOpen = false;
            ShowHistoryBtn.IsEnabled = false;
        }
        EditorResultDirectives.Editor.IsReadOnly = true;
        LoadActState(false);
        if (!IsLogged) return;

        var response = await HttpApiClientHelper.SendRequestAsync("calls-tree", HttpMethod.Get, "");
        // A non-empty "error" field in the response is shown to the user, and the tree is left
        // unloaded.
        if (!string.IsNullOrEmpty(response?["error"]?.ToString())) {
            await LocalUtils.MessageBox("Chyba", response?["error"]?.ToString() ?? "chyba(1)", ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.Error);
            return;
        }

        if (response is not null) {
            var wrapper = JsonSerializer.Deserialize<CallTreeWrapper>(response.ToString() ?? "{}");
            // Empty parent ids become null. Id and Name fall back to "" when missing.
            MainTreeItems = wrapper?.Items?.Select(item => new CallTreeItem {
                Id = item?.Id ?? "",
                Name = item?.Name ?? "",
                ParentId = string.IsNullOrEmpty(item?.ParentId) ? null : item.ParentId,
                Timeout = item.Timeout,
                SourceDirs = item.SourceDirs,
                SourceBody = item.SourceBody,
                ResultDirs = item.ResultDirs,
                ResultBody = item.ResultBody,
                Status = item.Status,
                Duration = item.Duration,
                Length = item.Length
            }).ToList();
            // Runs only after MainTreeItems has been replaced by the mapped list.
            LoadMyTree();
        }
    }

    private async void SendByHttpClientBtnClick(object? sender, RoutedEventArgs e)
    {
        // The current editor state is saved before the editors are read.
        SaveActState();
        // Detekcia http metody zo source directory
        var dir = MyStringExtensions.GetDirective(EditorSourceDirectives.Editor.Text + EditorSource.Editor.Text, "METHOD");
        if (dir.ContainsAny("GET", "POST", "PUT", "DELETE", "KAZAS_SOAP"))
            MethodComboBox.SelectedIndex = dir == "GET" ? 0 : dir == "POST" ? 1 : dir == "PUT" ? 2 : dir == "DELETE" ? 3 : 5;

        // The body is wrapped in BODY_DATA_BEGIN/END markers. A TIMEOUT directive is added only
        // for a numeric TimeOut box, so "5000" appends "#TIMEOUT=5000;".
        var s = EditorSourceDirectives.Editor.Text + "#BODY_DATA_BEGIN;" + EditorSource.Editor.Text + "#BODY_DATA_END;" + (TimeOut.Text.IsNumeric() ? "#TIMEOUT=" + TimeOut.Text + ";" : "");
        var urlx = MyStringExtensions.GetDirective(s, "URL");
        if (!urlx.StartsWith("http") && CallName.Text.StartsWith("http")) urlx = CallName.Text + urlx;

        if (string.IsNullOrEmpty(urlx)) {
            MessageBoxManager.GetMessageBoxStandard("Error", "Url is required!", ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.Error, WindowStartupLocation.CenterOwner).ShowAsync();
            return;
        }
        // The URL must pass both validators before the request is sent.
        if (!urlx.IsValidUrl() || !LocalUtils.IsValidUrl(urlx)) {
            MessageBoxManager.GetMessageBoxStandard("Error", "Url is not valid URL address!", ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.Error, WindowStartupLocation.CenterOwner).ShowAsync();
            return;
        }

        var dialog = new WorkingDialog() { WindowStartupLocation = WindowStartupLocation.CenterScreen };
        var mainWindow = this.FindAncestorOfType<Window>();
        var stopwatch = Stopwatch.StartNew();

        // Runs off the UI thread after a 300 ms wait. The task is not awaited; the dialog below is
        // what holds the handler.
        _ = Task.Run(async () => {
            await Task.Delay(300);
            try {
                var httpClient = new HttpClient();
                // The TIMEOUT directive is read in milliseconds, and an empty value means 60000,
                // which is 60 s.
                httpClient.Timeout = TimeSpan.FromMilliseconds(int.Parse(MyStringExtensions.GetDirective(s, "TIMEOUT").IfEmpty("60000")));

                var resp = await httpClient.DoHttpWebRequestAsync(s);
                httpClient.Dispose();

                // Editor and tab changes are marshalled to the UI thread because this code runs on
                // a pool thread.
                Dispatcher.UIThread.InvokeAsync(() => {
                    EditorResultDirectives.Editor.Text = resp.BodyAndHeaders;
                    EditorResult.Editor.Text = resp.Body;
                });

                _ = Dispatcher.UIThread.InvokeAsync(() => {
                    Tabs.IsSelected = false;
                    TabResponse.IsSelected = true;
                });
            }
            catch (Exception exc) {
                Dispatcher.UIThread.InvokeAsync(() => {
                    // The shown error is built from the top message, or the full exception text if
                    // that message is empty, plus up to four nested inner-exception messages, then
                    // decoded.
                    EditorResult.Editor.Text = (exc.Message.IfEmpty(exc.ToString()) + " -> " + exc.InnerException?.Message + ", " + exc.InnerException?.InnerException?.Message + ", " + exc.InnerException?.InnerException?.InnerException?.Message + ", " + exc.InnerException?.InnerException?.InnerException?.InnerException?.Message).Decode();
                });
            }
            finally {
                // Set through the dispatcher after success or failure alike; under one second the
                // text reads "... execute time".
                Dispatcher.UIThread.Post(() => EditorResultCounter.Content = (stopwatch.Elapsed.TotalSeconds <1?"... e":"E") + "xecute time: " + stopwatch.Elapsed.TotalSeconds + "s");
                // Closing the dialog completes the ShowDialog await below and ends the handler.
                Dispatcher.UIThread.InvokeAsync(() => dialog.CloseDialogOnClick(null, null));
            }
        });
        // The handler stays suspended here until the background task closes the dialog.
        await dialog.ShowDialog(mainWindow); // Show a Working Dialog while requesting...
    }
}

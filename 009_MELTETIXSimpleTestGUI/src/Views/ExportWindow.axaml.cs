/*
 * Builds the export once the window opens. It fetches the whole call tree from the calls-tree
 * endpoint and narrows it to the project of the selected call. HomePageView.BuildExportAsync then
 * loads each call's history through a callback and produces the JSON and the counts shown in the
 * window. Save writes the displayed text to the file the user chooses.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Interactivity;
using MELTETIX.SimpleTestGUI.Utilities;

namespace MELTETIX.SimpleTestGUI.Views
{
    /// <summary>
    /// Export of the project that holds the selected call (its calls with their history) in the
    /// same file format as the export for zCommander.
    /// </summary>
    public partial class ExportWindow : Window
    {
        private readonly string _selectedId;

        public ExportWindow() : this("")
        {
        }

        public ExportWindow(string selectedId)
        {
            InitializeComponent();
            _selectedId = selectedId;
            Opened += async (_, _) => await BuildAsync();
        }

        private async System.Threading.Tasks.Task BuildAsync()
        {
            try
            {
                var response = await HttpApiClientHelper.SendRequestAsync("calls-tree", HttpMethod.Get, "");
                if (!string.IsNullOrEmpty(response?["error"]?.ToString()))
                {
                    SummaryText.Text = response["error"].ToString();
                    return;
                }
                var items = JsonSerializer.Deserialize<CallTreeWrapper>(response?.ToString() ?? "{}")?.Items ?? new List<CallTreeItem>();
                var selected = items.FirstOrDefault(i => i.Id == _selectedId);
                // A call with a parent exports its parent project, and an item without a parent is
                // itself the project. Example: selecting call C with ParentId P gives projectId P,
                // so the list holds P and all of P's children. When no item matches _selectedId,
                // projectId is null and the list holds the items whose Id or ParentId is null.
                var projectId = string.IsNullOrEmpty(selected?.ParentId) ? selected?.Id : selected.ParentId;
                var project = items.Where(i => i.Id == projectId || i.ParentId == projectId).ToList();
                var result = await HomePageView.BuildExportAsync(project, async id =>
                {
                    // BuildExportAsync asks for one id at a time. The history is loaded with this
                    // window as owner and then read back from call.History as a list.
                    var call = project.First(i => i.Id == id);
                    await call.History.LoadHistoryAsync(call, this);
                    return call.History.ToList();
                });
                ExportText.Text = result.Json;
                SummaryText.Text = $"Projektů: {result.Projects}, volání: {result.Calls}, záznamů historie: {result.History}";
            }
            catch (Exception ex)
            {
                SummaryText.Text = ex.Message;
            }
        }

        private async void SaveBtn_OnClick(object sender, RoutedEventArgs e)
        {
            var dialog = new SaveFileDialog
            {
                Title = "Uložit export",
                InitialFileName = "export.zst-export.json",
                Filters = new List<FileDialogFilter> { new FileDialogFilter { Name = "JSON", Extensions = { "json" } } }
            };
            // A null or empty path from the dialog means nothing is written.
            var path = await dialog.ShowAsync(this);
            if (!string.IsNullOrEmpty(path))
                await File.WriteAllTextAsync(path, ExportText.Text ?? "");
        }

        private void CloseBtn_OnClick(object sender, RoutedEventArgs e) => Close();
    }
}

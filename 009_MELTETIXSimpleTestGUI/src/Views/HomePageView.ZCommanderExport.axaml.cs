/*
 * Exports the project tree, its calls and their history to a JSON file the user picks. The button
 * handler needs a window and a non-empty tree, asks for a path, and shows the loading indicator
 * while BuildExportAsync runs. That call gets the tree and LoadHistoryAsync as its history loader,
 * and the handler writes the returned Json and reports the counts. LoadHistoryAsync fetches one
 * call's history from the API. ResolveProjectId follows parent links up to the root item.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Selection;
using Avalonia.Input;
using Avalonia.Interactivity;
using AvaloniaEdit;
using MsBox.Avalonia.Enums;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading.Tasks;
using System.Web;
using MELTETIX.SimpleTestGUI.Utilities;

namespace MELTETIX.SimpleTestGUI.Views;

public partial class HomePageView : UserControl
{
	private static async Task<List<HistoryCallItem>> LoadHistoryAsync(string callId)
	{
		string historyEndpoint = "call/history?id=" + callId;
		JObject responseJson = await HttpApiClientHelper.SendRequestAsync(historyEndpoint, HttpMethod.Get);
		// A null response or a non-empty "error" field counts as no history, so the method returns
		// an empty list instead of throwing.
		if (responseJson == null || !string.IsNullOrEmpty(responseJson["error"]?.ToString()))
			return new List<HistoryCallItem>();
		if (string.IsNullOrEmpty(responseJson["items"]?.ToString()))
			return new List<HistoryCallItem>();
		// The whole response is serialized back to text and parsed with System.Text.Json; a null
		// result or null Items also gives an empty list.
		HistoryCallData? data = JsonSerializer.Deserialize<HistoryCallData>(responseJson.ToString());
		return data?.Items ?? new List<HistoryCallItem>();
	}

	private async void ExportAllForZCommanderBtnClick(object? sender, RoutedEventArgs e)
	{
		if (VisualRoot is not Window parentWindow)
			return;
		if (MainTreeItems == null || MainTreeItems.Count == 0)
		{
			await LocalUtils.MessageBox("Export pro zCommander", "Strom projektů je prázdný, není co exportovat.", ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.Info);
			return;
		}
		SaveFileDialog dialog = new SaveFileDialog();
		dialog.Title = "Exportovat projekty, volání a historii pro zCommander";
		dialog.InitialFileName = "SimpleTestGUI.zst-export.json";
		dialog.Filters = new List<FileDialogFilter>
		{
			new FileDialogFilter
			{
				Name = "Export pro zCommander",
				Extensions = { "json" }
			}
		};
		string outputFile = await dialog.ShowAsync(parentWindow);
		// A cancelled dialog gives null or empty, so nothing is written and the indicator is never
		// shown.
		if (string.IsNullOrEmpty(outputFile))
			return;
		TreeLoading.IsVisible = true;
		try
		{
			ExportResult result = await BuildExportAsync(MainTreeItems, LoadHistoryAsync);
			await System.IO.File.WriteAllTextAsync(outputFile, result.Json);
			await LocalUtils.MessageBox("Export pro zCommander", (string)("Uloženo do " + System.IO.Path.GetFileName(outputFile) + ".\n\nProjektů: " + result.Projects + "\nVolání: " + result.Calls + "\nZáznamů historie: " + result.History + "\n\nV zCommanderu: REST client → nabídka stromu → Importovat ze SimpleTestGUI…"), ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.Success);
		}
		catch (System.Exception ex)
		{
			// Failures from building or writing end up here, and the finally block hides the
			// indicator in every case.
			await LocalUtils.MessageBox("Export pro zCommander", "Export se nezdařil.\n\n" + ex.Message, ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.Error);
		}
		finally
		{
			TreeLoading.IsVisible = false;
		}
	}

	private static string? ResolveProjectId(CallTreeItem item, Dictionary<string, CallTreeItem> byId)
	{
		CallTreeItem current = item;
		int depth = 0;
		// The depth counter caps the walk at 100 hops, so a cycle such as A→B→A ends; current
		// still has a ParentId then, so the result is null.
		while (!string.IsNullOrEmpty(current.ParentId) && depth++ < 100)
		{
			// A parent id missing from byId also yields null.
			if (!byId.TryGetValue(current.ParentId, out var parent))
				return null;
			current = parent;
		}
		return string.IsNullOrEmpty(current.ParentId) ? current.Id : null;
	}
}

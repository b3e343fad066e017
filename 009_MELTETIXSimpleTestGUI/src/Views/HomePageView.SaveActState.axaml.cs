/*
 * Saves the home page's current editing session in three steps. It copies the form fields and
 * editor texts into the selected tree item. It then compares the screen with the last "ActState"
 * snapshot held in secure storage. Only if anything differs does it write a new snapshot and, for
 * a logged-in user, post a smaller copy to the server. Failures in the first step are silently
 * ignored so the snapshot step still runs.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using AvaloniaEdit;
using MsBox.Avalonia;
using MsBox.Avalonia.Enums;
using Newtonsoft.Json.Linq;
using PdfSharpCore.Pdf;
using PdfSharpCore.Pdf.IO;
using System;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using UglyToad.PdfPig;
using MELTETIX.SimpleTestGUI.Utilities;
using SoltaVo.Standard;

namespace MELTETIX.SimpleTestGUI.Views;

public partial class HomePageView : UserControl
{
	#region Act state

	// Act state
	private async Task SaveActState()
	{
		try
		{
			// If no tree item has the selected id, for example when nothing is selected, the item
			// update is skipped and only the snapshot logic runs.
			var treeItem = MainTreeItems.FirstOrDefault(x => x.Id == MainTreeSelectedId);
			if (treeItem != null)
			{
				treeItem.Name = CallName.Text;
				treeItem.Timeout = TimeOut.Text;
				// Editor texts over 400000 characters are stored compressed through CompressUTF,
				// while shorter ones are stored as they are. A 500000-character text is therefore
				// compressed, but a 1000-character text is kept raw.
				treeItem.SourceDirs = EditorSourceDirectives.Editor.Text.Length > 400000 ? MyUtilitySpecial.CompressUTF(EditorSourceDirectives.Editor.Text) : EditorSourceDirectives.Editor.Text;
				treeItem.SourceBody = EditorSource.Editor.Text.Length > 400000 ? MyUtilitySpecial.CompressUTF(EditorSource.Editor.Text) : EditorSource.Editor.Text;
				treeItem.ResultDirs = EditorResultDirectives.Editor.Text.Length > 400000 ? MyUtilitySpecial.CompressUTF(EditorResultDirectives.Editor.Text) : EditorResultDirectives.Editor.Text;
				treeItem.ResultBody = EditorResult.Editor.Text.Length > 400000 ? MyUtilitySpecial.CompressUTF(EditorResult.Editor.Text) : EditorResult.Editor.Text;
				treeItem.Status = ResultStatusCodeInfo.Text;
				treeItem.Duration = ResultDurationInfo.Text;
				treeItem.Length = ResultSizeInfo.Text;
			}
		}
		catch { }
		try
		{
			// The method assumes changes by default. If the snapshot cannot be loaded, or reading
			// a property on the dynamic object throws, the empty catch below leaves this true and
			// a fresh snapshot is written.
			var someChanges = true;
			try
			{
				if (SecureStorageHelper.TryLoad<dynamic>("ActState", out dynamic ActState))
				{
					var ActEditorSourceDirectives = ActState?.ActEditorSourceDirectives.ToString();
					var ActEditorSource = ActState?.ActEditorSource.ToString();
					var ActEditorResultDirectives = ActState?.ActEditorResultDirectives.ToString();
					var ActEditorResult = ActState?.ActEditorResult.ToString();

					// Every field must match for the save to be skipped, including the splitter
					// column and row sizes compared as strings. Resizing a single pane is enough
					// to trigger a new snapshot. The local snapshot holds raw editor texts, so
					// they are compared directly with the editors.
					if (
						   ActState?.ActMainTreeSelectedId.ToString() == MainTreeSelectedId
						&& ActState?.ActMainTreeSelectedParentId.ToString() == MainTreeSelectedParentId
						&& ActState?.ActCallName.ToString() == CallName.Text
						&& ActState?.ActTimeOut.ToString() == TimeOut.Text
						&& ActEditorSourceDirectives?.ToString() == EditorSourceDirectives.Editor.Text
						&& ActEditorSource?.ToString() == EditorSource.Editor.Text
						&& ActEditorResultDirectives?.ToString() == EditorResultDirectives.Editor.Text
						&& ActEditorResult?.ToString() == EditorResult.Editor.Text
						&& ActState?.ActResultStatusCodeInfo.ToString() == ResultStatusCodeInfo.Text
						&& ActState?.ActResultDurationInfo.ToString() == ResultDurationInfo.Text
						&& ActState?.ActResultSizeInfo.ToString() == ResultSizeInfo.Text
						&& ActState?.ActEditorsGridLeftCol.ToString() == EditorsGrid.ColumnDefinitions[0].Width.ToString()
						&& ActState?.ActLeftEditorGridTopRow.ToString() == LeftEditorsGrid.RowDefinitions[0].Height.ToString()
						&& ActState?.ActRightEditorGridTopRow.ToString() == RightEditorsGrid.RowDefinitions[0].Height.ToString()
					)
					{
						someChanges = false;
					}
				}
			}
			catch (Exception) { }
			if (someChanges)
			{
				// The local snapshot also stores the parent id and the three grid sizes, which is
				// why layout changes count as changes.
				SecureStorageHelper.Save("ActState", new
				{
					ActMainTreeSelectedId = MainTreeSelectedId,
					ActMainTreeSelectedParentId = MainTreeSelectedParentId,
					ActCallName = CallName.Text,
					ActTimeOut = TimeOut.Text,
					ActEditorSourceDirectives = EditorSourceDirectives.Editor.Text,
					ActEditorSource = EditorSource.Editor.Text,
					ActEditorResultDirectives = EditorResultDirectives.Editor.Text,
					ActEditorResult = EditorResult.Editor.Text,
					ActResultStatusCodeInfo = ResultStatusCodeInfo.Text,
					ActResultDurationInfo = ResultDurationInfo.Text,
					ActResultSizeInfo = ResultSizeInfo.Text,
					ActEditorsGridLeftCol = EditorsGrid.ColumnDefinitions[0].Width.ToString(),
					ActLeftEditorGridTopRow = LeftEditorsGrid.RowDefinitions[0].Height.ToString(),
					ActRightEditorGridTopRow = RightEditorsGrid.RowDefinitions[0].Height.ToString()
				});
				if (IsLogged)
				{
					// The server payload leaves out the parent id and grid sizes, and it applies
					// the same 400000-character compression rule as the tree item.
					var ActState = JsonSerializer.Serialize(new
					{
						ActMainTreeSelectedId = MainTreeSelectedId,
						ActCallName = CallName.Text,
						ActTimeOut = TimeOut.Text,
						ActEditorSourceDirectives = EditorSourceDirectives.Editor.Text.Length > 400000 ? MyUtilitySpecial.CompressUTF(EditorSourceDirectives.Editor.Text) : EditorSourceDirectives.Editor.Text,
						ActEditorSource = EditorSource.Editor.Text.Length > 400000 ? MyUtilitySpecial.CompressUTF(EditorSource.Editor.Text) : EditorSource.Editor.Text,
						ActEditorResultDirectives = EditorResultDirectives.Editor.Text.Length > 400000 ? MyUtilitySpecial.CompressUTF(EditorResultDirectives.Editor.Text) : EditorResultDirectives.Editor.Text,
						ActEditorResult = EditorResult.Editor.Text.Length > 400000 ? MyUtilitySpecial.CompressUTF(EditorResult.Editor.Text) : EditorResult.Editor.Text,
						ActResultStatusCodeInfo = ResultStatusCodeInfo.Text,
						ActResultDurationInfo = ResultDurationInfo.Text,
						ActResultSizeInfo = ResultSizeInfo.Text
					});
					JObject ActStateObject = await HttpApiClientHelper.SendRequestAsync("call/act-state", HttpMethod.Post, ActState);
					// A non-empty "error" value in the response shows an error box, with
					// "chyba(3)" as the fallback text. A null response yields null here, so no box
					// is shown.
					if (!string.IsNullOrEmpty(ActStateObject?["error"]?.ToString()))
					{
						await LocalUtils.MessageBox("Chyba", ActStateObject?["error"]?.ToString() ?? "chyba(3)", ButtonEnum.Ok, Icon.Error);
					}
				}
			}
		}
		catch (Exception ex)
		{
			// Exceptions from saving or from the request are only written to the console and not
			// rethrown, so the caller's await completes normally.
			Console.WriteLine(ex);
		}
	}
	#endregion
}

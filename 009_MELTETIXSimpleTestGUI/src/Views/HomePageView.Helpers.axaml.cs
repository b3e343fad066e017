using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.VisualTree;
using MsBox.Avalonia.Enums;
using Newtonsoft.Json.Linq;
using MELTETIX.SimpleTestGUI.Utilities;

namespace MELTETIX.SimpleTestGUI.Views;

public partial class HomePageView : UserControl
{
    /// <summary>
    /// Runs once the page is loaded: typing '#' in either source editor offers the directives.
    /// </summary>
    private void Init()
    {
        var provider = new DirectiveCompletionProvider(this.FindAncestorOfType<Window>());
        foreach (var editorView in new[] { EditorSourceDirectives, EditorSource })
        {
            var textArea = editorView.Editor.TextArea;
            textArea.TextEntered += (_, e) =>
            {
                if (e.Text == "#")
                    provider.ShowCompletion(textArea);
            };
        }
    }

    /// <summary>
    /// Whether a feature that needs a signed-in user may run; otherwise the message is shown and
    /// false returned.
    /// </summary>
    private bool Guard(string feature, string message, string title, bool isAsync = false)
    {
        if (IsLogged)
            return true;
        Console.WriteLine($"{feature}: {message}");
        _ = LocalUtils.MessageBox(title, message, ButtonEnum.Ok, Icon.Warning);
        return false;
    }

    /// <summary>Stores the editors before a long run starts, so the run can be repeated.</summary>
    private async Task GuardBeforeRunCmdAgents(string action)
    {
        Console.WriteLine("Spouštím " + action);
        await SaveActState();
    }

    /// <summary>Hides the toast message a few seconds after it was shown.</summary>
    private async Task HideToastAfterDelay()
    {
        await Task.Delay(TimeSpan.FromSeconds(4));
        ToastMessage.IsVisible = false;
    }

    /// <summary>Fills the page from a history record read from call/history/get-item.</summary>
    private Task ApplyHistoryCallResponseAsync(JObject response)
    {
        InitializeView(response);
        return Task.CompletedTask;
    }
}

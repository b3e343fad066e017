using System;
using Avalonia.Controls;
using AvaloniaEdit.Folding;
using AvaloniaEdit.Highlighting;
using MELTETIX.SimpleTestGUI.Utilities;
using SoltaVo.Standard;

namespace MELTETIX.SimpleTestGUI.Views;

/// <summary>
/// Text editor used on every page: the AvaloniaEdit editor (Editor) with formatting, highlighting
/// and folding for XML and JSON content.
/// </summary>
public partial class EditorView : UserControl
{
    private FoldingManager _foldingManager;
    private string _defaultText;

    /// <summary>Name the page gives the editor.</summary>
    public string ID { get; set; }

    /// <summary>
    /// Text the editor shows once it is loaded; set after loading, it replaces the text at once.
    /// </summary>
    public string DefaultText
    {
        get => _defaultText;
        set
        {
            _defaultText = value;
            if (IsLoaded)
                Editor.Text = value ?? string.Empty;
        }
    }

    public EditorView()
    {
        InitializeComponent();
        Loaded += (_, _) =>
        {
            if (_defaultText != null)
                Editor.Text = _defaultText;
            SyntaxHighligting();
        };
    }

    /// <summary>Pretty-prints XML or JSON text; other text is left as it is.</summary>
    public void FormatCode()
    {
        var text = Editor.Text ?? string.Empty;
        try
        {
            if (text.IsXml())
                Editor.Text = MyUtility.GetPrettyXml(text);
            else if (text.IsJson())
                Editor.Text = MyUtility.GetPrettyJson(text);
        }
        catch (Exception)
        {
            // Text that only looks like XML or JSON stays unformatted.
        }
        SyntaxHighligting();
        SetupFolding();
    }

    /// <summary>Chooses XML or JSON highlighting from the text; none for other text.</summary>
    public void SyntaxHighligting()
    {
        var text = Editor.Text ?? string.Empty;
        Editor.SyntaxHighlighting = text.IsXml() ? HighlightingManager.Instance.GetDefinition("XML")
            : text.IsJson() ? HighlightingManager.Instance.GetDefinition("Json")
            : null;
    }

    /// <summary>Folds XML elements, or braces of JSON text.</summary>
    public void SetupFolding()
    {
        _foldingManager ??= FoldingManager.Install(Editor.TextArea);
        var text = Editor.Text ?? string.Empty;
        if (text.IsXml())
            new XmlFoldingStrategy().UpdateFoldings(_foldingManager, Editor.Document);
        else
            new BraceFoldingStrategy().UpdateFoldings(_foldingManager, Editor.Document);
    }
}

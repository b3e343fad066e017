using System;
using System.IO;
using Avalonia.Controls;

namespace MELTETIX.SimpleTestGUI.Views;

/// <summary>
/// Editor page: shows the file the program was started with (or that the system handed over),
/// formatted and highlighted.
/// </summary>
public partial class EditorPageView : UserControl
{
    public EditorPageView()
    {
        InitializeComponent();
        Loaded += (_, _) => OpenFile(App.CurrentApp?.FileToOpen);
    }

    public void OpenFile(string path)
    {
        if (string.IsNullOrEmpty(path))
            return;
        try
        {
            FilePathText.Text = path;
            EditorFile.Editor.Text = File.ReadAllText(path);
            EditorFile.FormatCode();
        }
        catch (Exception ex)
        {
            EditorFile.Editor.Text = ex.ToString();
        }
    }
}

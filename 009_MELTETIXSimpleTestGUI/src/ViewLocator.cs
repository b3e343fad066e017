/*
 * Picks the view for a view model by naming convention. Match accepts any ViewModelBase, and Build
 * derives a view type name from the view model's type and creates it with a parameterless
 * constructor.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using MELTETIX.SimpleTestGUI.ViewModels;
using System;

namespace MELTETIX.SimpleTestGUI;

public class ViewLocator : IDataTemplate
{
    public Control? Build(object? param)
    {
        if (param is null)
            return null;

        // Every "ViewModel" in the full name is replaced, e.g.
        // "MELTETIX.SimpleTestGUI.ViewModels.MainWindowViewModel" becomes
        // "MELTETIX.SimpleTestGUI.Views.MainWindowView".
        var name = param.GetType().FullName!.Replace("ViewModel", "View", StringComparison.Ordinal);
        var type = Type.GetType(name);

        if (type != null)
        {
            return (Control)Activator.CreateInstance(type)!;
        }
        // If the name does not resolve, a placeholder shows the name tried instead of throwing.
        return new TextBlock { Text = "Not Found: " + name };
    }

    public bool Match(object? data)
    {
        return data is ViewModelBase;
    }
}

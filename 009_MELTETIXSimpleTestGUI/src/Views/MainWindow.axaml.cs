/*
 * Code-behind for the main window: it registers drag-over and drop handlers that react only to
 * file-name data, a key handler for a quick-exit shortcut, and a Closing handler that saves, under
 * "AppOpen", whether the editor page was showing. OpenFile passes the request on to the view
 * model.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using System.Linq;
using Avalonia.Platform.Storage;
using MELTETIX.SimpleTestGUI.ViewModels;
using SoltaVo.Standard;

namespace MELTETIX.SimpleTestGUI.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        

        InitializeComponent();
        // Direct plus Bubble routing lets the window get drag events raised on itself and those
        // that bubble up from child controls.
        AddHandler(DragDrop.DragOverEvent, MainWindow_DragOver, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        AddHandler(DragDrop.DropEvent, MainWindow_Drop, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        // Tunnel routing lets the window see key presses before the focused child does, so the
        // shortcut works wherever focus is.
        AddHandler(InputElement.KeyDownEvent, OnGlobalKeyDown, RoutingStrategies.Tunnel);

        Closing += (_, _) =>
        {
            var vm = DataContext as MainWindowViewModel;
            if (vm != null)
            {
                // The flag stored as OpenEditorFirst is true only when the current page is an
                // EditorPageViewModel. Any other page, or a null CurrentPage, stores false.
                bool isViewOnly = vm.CurrentPage is EditorPageViewModel;
                SecureStorageHelper.Save("AppOpen", new { OpenEditorFirst = isViewOnly });
            }
        };
    }
    public void OpenFile()
    {
        // When DataContext is null or of another type, nothing happens.
        if (DataContext is MainWindowViewModel vm)
        {
            vm.OpenFile();
        }
    }

    private void MainWindow_DragOver(object? sender, DragEventArgs e)
    {
        // Only accept files
        if (e.Data.Contains(Avalonia.Input.DataFormats.FileNames))
            e.DragEffects = DragDropEffects.Copy;
        else
            e.DragEffects = DragDropEffects.None;

        e.Handled = true;
    }

    private async void MainWindow_Drop(object? sender, DragEventArgs e)
    {
        if (e.Data.Contains(Avalonia.Input.DataFormats.FileNames))
        {
            var files = e.Data.GetFileNames();
            if (files != null)
            {
                foreach (var path in files)
                {
                }
            }
        }

        e.Handled = true;
    }

    // Ctrl+Q / Ctrl+Esc or ⌘+Q / ⌘+Esc quick exit
    private void OnGlobalKeyDown(object? sender, KeyEventArgs e)
    {
        bool isMac = OperatingSystem.IsMacOS();

        // && binds tighter than ||, so on macOS ⌘+Q matches but Ctrl+Q does not; on other systems
        // Ctrl+Q or Ctrl+Esc matches.
        if (isMac && e.KeyModifiers.HasFlag(KeyModifiers.Meta) &&
            (e.Key == Key.Q || e.Key == Key.Escape) ||
            !isMac && e.KeyModifiers.HasFlag(KeyModifiers.Control) &&
            (e.Key == Key.Q || e.Key == Key.Escape))
        {
            Close();
            // Close is called first so the window's close path starts before the process ends with
            // exit code 0.
            System.Environment.Exit(0);
            e.Handled = true;
        }
    }
}

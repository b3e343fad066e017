// Stand-in for MsBox.Avalonia (the package is served only for Avalonia 12): a plain Avalonia
// message box window with its buttons and the button result, holding only the calls that
// MELTETIX.SimpleTestGUI makes (MessageBoxManager.GetMessageBoxStandard, ShowAsync,
// ShowWindowDialogAsync, ShowAsPopupAsync).
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using MsBox.Avalonia.Base;
using MsBox.Avalonia.Dto;
using MsBox.Avalonia.Enums;

namespace MsBox.Avalonia.Enums
{
    public enum ButtonEnum { Ok, YesNo, OkCancel, OkAbort, YesNoCancel, YesNoAbort }

    public enum ButtonResult { Ok, Yes, No, Abort, Cancel, None }

    public enum Icon { None, Battery, Database, Error, Folder, Forbidden, Info, Plus, Question, Setting, SpeakerLess, SpeakerMore, Stop, Stopwatch, Warning, Wifi, Success, Apply, Alert }
}

namespace MsBox.Avalonia.Dto
{
    public class MessageBoxStandardParams
    {
        public string ContentTitle { get; set; } = string.Empty;
        public string ContentMessage { get; set; } = string.Empty;
        public ButtonEnum ButtonDefinitions { get; set; } = ButtonEnum.Ok;
        public Icon Icon { get; set; } = Icon.None;
        public WindowStartupLocation WindowStartupLocation { get; set; } = WindowStartupLocation.CenterScreen;
        public bool CanResize { get; set; }
        public bool Topmost { get; set; }
    }
}

namespace MsBox.Avalonia.Base
{
    public interface IMsBox<T>
    {
        Task<T> ShowAsync();
        Task<T> ShowWindowDialogAsync(Window owner);
        Task<T> ShowAsPopupAsync(Control owner);
    }
}

namespace MsBox.Avalonia
{
    public static class MessageBoxManager
    {
        public static IMsBox<ButtonResult> GetMessageBoxStandard(string title, string text, ButtonEnum @enum = ButtonEnum.Ok,
            Icon icon = Icon.None, WindowStartupLocation windowStartupLocation = WindowStartupLocation.CenterScreen)
            => new MsBoxStandard(new MessageBoxStandardParams
            {
                ContentTitle = title, ContentMessage = text, ButtonDefinitions = @enum, Icon = icon,
                WindowStartupLocation = windowStartupLocation
            });

        public static IMsBox<ButtonResult> GetMessageBoxStandard(MessageBoxStandardParams @params) => new MsBoxStandard(@params);
    }

    /// <summary>
    /// One window per box; the result is the button pressed, or None when the window is closed
    /// another way.
    /// </summary>
    public class MsBoxStandard : IMsBox<ButtonResult>
    {
        private readonly MessageBoxStandardParams _params;
        private ButtonResult _result = ButtonResult.None;

        public MsBoxStandard(MessageBoxStandardParams @params) => _params = @params;

        private Window Build()
        {
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, HorizontalAlignment = HorizontalAlignment.Right };
            var window = new Window
            {
                Title = _params.ContentTitle,
                CanResize = _params.CanResize,
                Topmost = _params.Topmost,
                WindowStartupLocation = _params.WindowStartupLocation,
                SizeToContent = SizeToContent.WidthAndHeight,
                MinWidth = 300,
                MaxWidth = 900,
                MaxHeight = 700,
            };
            foreach (var result in Results(_params.ButtonDefinitions))
            {
                var button = new Button { Content = result.ToString(), MinWidth = 80, HorizontalContentAlignment = HorizontalAlignment.Center };
                button.Click += (_, _) => { _result = result; window.Close(); };
                buttons.Children.Add(button);
            }
            var text = new SelectableTextBlock { Text = _params.ContentMessage, TextWrapping = TextWrapping.Wrap };
            var body = new DockPanel { Margin = new global::Avalonia.Thickness(15) };
            DockPanel.SetDock(buttons, Dock.Bottom);
            buttons.Margin = new global::Avalonia.Thickness(0, 15, 0, 0);
            body.Children.Add(buttons);
            if (_params.Icon != Icon.None)
            {
                // The icon appears as its enum name in bold text, unlike MsBox.Avalonia, which
                // draws an icon image.
                var icon = new TextBlock { Text = _params.Icon.ToString(), FontWeight = FontWeight.Bold, Margin = new global::Avalonia.Thickness(0, 0, 15, 0) };
                DockPanel.SetDock(icon, Dock.Left);
                body.Children.Add(icon);
            }
            body.Children.Add(new ScrollViewer { Content = text });
            window.Content = body;
            return window;
        }

        private static ButtonResult[] Results(ButtonEnum buttons) => buttons switch
        {
            ButtonEnum.YesNo => new[] { ButtonResult.Yes, ButtonResult.No },
            ButtonEnum.OkCancel => new[] { ButtonResult.Ok, ButtonResult.Cancel },
            ButtonEnum.OkAbort => new[] { ButtonResult.Ok, ButtonResult.Abort },
            ButtonEnum.YesNoCancel => new[] { ButtonResult.Yes, ButtonResult.No, ButtonResult.Cancel },
            ButtonEnum.YesNoAbort => new[] { ButtonResult.Yes, ButtonResult.No, ButtonResult.Abort },
            _ => new[] { ButtonResult.Ok },
        };

        /// <summary>Shows the box as a window of its own; it is modal to the main window when one exists.</summary>
        public async Task<ButtonResult> ShowAsync()
        {
            var main = (global::Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
            if (main != null && main.IsVisible)
                return await ShowWindowDialogAsync(main);
            var window = Build();
            var closed = new TaskCompletionSource<ButtonResult>();
            window.Closed += (_, _) => closed.TrySetResult(_result);
            window.Show();
            return await closed.Task;
        }

        public async Task<ButtonResult> ShowWindowDialogAsync(Window owner)
        {
            if (owner == null)
                return await ShowAsync();
            await Build().ShowDialog(owner);
            return _result;
        }

        /// <summary>
        /// Opens a modal window owned by the control's window, or falls back to ShowAsync when
        /// there is none. MsBox.Avalonia instead shows the box as a popup inside the owner rather
        /// than as a separate window.
        /// </summary>
        public Task<ButtonResult> ShowAsPopupAsync(Control owner)
            => owner?.GetVisualRoot() is Window window ? ShowWindowDialogAsync(window) : ShowAsync();
    }
}

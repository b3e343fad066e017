using Avalonia;
using Avalonia.Logging;
using Avalonia.ReactiveUI;
using System;

namespace MELTETIX.SimpleTestGUI;

sealed class Program
{
    // Initialization code. Don't use any Avalonia, third-party APIs or any
    // SynchronizationContext-reliant code before AppMain is called: things aren't initialized
    // yet and stuff might break.
    [STAThread]
    public static void Main(string[] args) => BuildAvaloniaApp()
        .StartWithClassicDesktopLifetime(args);

    // Avalonia configuration, don't remove; also used by visual designer.
    public static AppBuilder BuildAvaloniaApp()
    {
       // Native macOS menus are off while the Dock icon stays. Only warnings and worse reach
       // Trace.
       AppBuilder appBuilder = AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .UseReactiveUI()
            .With(new MacOSPlatformOptions
            {
            	DisableNativeMenus = true,
            	ShowInDock = true
            })
            .LogToTrace(LogEventLevel.Warning);
			
       return appBuilder;
    }
}

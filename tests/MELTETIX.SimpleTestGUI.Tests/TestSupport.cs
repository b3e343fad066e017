using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using MELTETIX.SimpleTestGUI;
using MELTETIX.SimpleTestGUI.Tests;
using MELTETIX.SimpleTestGUI.Utilities;
using SoltaVo.Standard;

[assembly: AvaloniaTestApplication(typeof(TestAppBuilder))]
[assembly: AvaloniaTestIsolation(AvaloniaTestIsolationLevel.PerAssembly)]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MELTETIX.SimpleTestGUI.Tests;

/// <summary>
/// Starts the program's App headless, with its settings in a temp folder and its servers pointed
/// at the stand-in (stubs/TestGuiService) started on a free loopback port.
/// </summary>
public static class TestAppBuilder
{
    public static string TempRoot { get; } = Path.Combine(Path.GetTempPath(), "meltetix-tests-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Null until StartServer has run inside BuildAvaloniaApp.
    /// </summary>
    public static string BaseUrl { get; private set; }
    private static Process _server;

    public static AppBuilder BuildAvaloniaApp()
    {
        Directory.CreateDirectory(TempRoot);
        // On Linux .NET takes the application data folders from XDG_CONFIG_HOME or HOME, so
        // whatever the app saves lands under TempRoot.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", TempRoot);
        Environment.SetEnvironmentVariable("HOME", TempRoot);
        // The stand-in browser (xdg-open) the sign-in buttons open.
        var stubDir = Path.GetFullPath(Path.Combine(FindRepoRoot(), "stubs", "TestGuiService"));
        // Prepended, so the stub folder's xdg-open is found before any system one.
        Environment.SetEnvironmentVariable("PATH", stubDir + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        // Runs before App is configured, so the address variable is already set when the app
        // starts.
        StartServer();
        // Skia does the drawing, not the headless platform's own drawing.
        return AppBuilder.Configure<App>().UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
    }

    /// <summary>The repository root, found from this source file's place (tests/MELTETIX.SimpleTestGUI.Tests).</summary>
    private static string FindRepoRoot([System.Runtime.CompilerServices.CallerFilePath] string sourceFile = "")
        => Path.GetFullPath(Path.Combine(Path.GetDirectoryName(sourceFile)!, "..", ".."));

    /// <summary>Stops the stand-in and removes the temp folder once all tests have run.</summary>
    public static void CleanUp()
    {
        // Kill(true) also ends child processes. Each step swallows errors, so a server that never
        // started or has already exited does not stop the folder removal.
        try { _server?.Kill(true); } catch { }
        try { Directory.Delete(TempRoot, true); } catch { }
    }

    private static void StartServer()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        BaseUrl = "http://127.0.0.1:" + port;
        Environment.SetEnvironmentVariable(HostSettings.VariableName, BaseUrl);
        // The stand-in offers the newest package of its updates folder.
        var updates = Directory.CreateDirectory(Path.Combine(TempRoot, "updates")).FullName;
        File.WriteAllBytes(Path.Combine(updates, "SimpleTestGUI-1.0.0.91.zip"), new byte[] { 1 });
        // Runs TestGuiService.dll from the test output folder, bound to BaseUrl and given the
        // updates folder through STANDIN_UPDATES_DIR.
        _server = Process.Start(new ProcessStartInfo("dotnet", new[] { Path.Combine(AppContext.BaseDirectory, "TestGuiService.dll"), "--urls", BaseUrl })
        {
            RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, Environment = { ["STANDIN_UPDATES_DIR"] = updates }
        });
        // BeginOutputReadLine needs a handler; the empty one just drains standard output so the
        // child does not block on a full pipe.
        _server.OutputDataReceived += (_, _) => { };
        _server.BeginOutputReadLine();
        using var http = new HttpClient();
        var until = DateTime.Now.AddSeconds(30);
        // Polls for up to 30 seconds and returns on the first success status. A failed connection
        // waits 200 ms before the next try.
        while (DateTime.Now < until)
        {
            try { if (http.GetAsync(BaseUrl + "/files/zst/update.json").Result.IsSuccessStatusCode) return; }
            catch { Thread.Sleep(200); }
        }
        throw new TimeoutException("stand-in server did not start");
    }
}

/// <summary>
/// Test classes marked [Collection("app")] share one AppFixture, which is disposed after the last
/// of them.
/// </summary>
[CollectionDefinition("app")]
public class AppCollection : ICollectionFixture<AppFixture>
{
}

public sealed class AppFixture : IDisposable
{
    public void Dispose() => TestAppBuilder.CleanUp();
}

public static class Ui
{
    /// <summary>Runs the UI jobs until the condition holds (or fails after the timeout).</summary>
    public static void WaitUntil(Func<bool> condition, int seconds = 20)
    {
        var until = DateTime.Now.AddSeconds(seconds);
        // The condition is checked first, so one that already holds returns without pumping. The
        // timeout is checked only after a failed check.
        while (!condition())
        {
            if (DateTime.Now > until)
                throw new TimeoutException("condition not met");
            // Runs queued dispatcher work on this thread; without it, UI continuations would never
            // run and the condition could not change.
            Dispatcher.UIThread.RunJobs();
            Thread.Sleep(20);
        }
    }

    public static Window Show(Control content)
    {
        var window = new Window { Content = content, Width = 1400, Height = 900 };
        window.Show();
        Dispatcher.UIThread.RunJobs();
        return window;
    }

    public static void Click(Control control)
    {
        // Raising the routed event runs the click handlers without pointer input. A MenuItem gets
        // MenuItem.ClickEvent; any other control gets Button.ClickEvent.
        control.RaiseEvent(new RoutedEventArgs(control is MenuItem ? MenuItem.ClickEvent : Avalonia.Controls.Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>Waits for a dialog window owned by owner, fills its NameTextBox and presses OK.</summary>
    public static void AnswerNameDialog(Window owner, string name)
    {
        WaitUntil(() => owner.OwnedWindows.Count > 0);
        // Takes the first owned window, whichever dialog that is.
        var dialog = owner.OwnedWindows[0];
        dialog.FindControl<TextBox>("NameTextBox").Text = name;
        // The OK button is found by its string Content. First throws if no such button exists.
        Click(dialog.GetVisualDescendants().OfType<Avalonia.Controls.Button>().First(b => (b.Content as string) == "OK"));
    }

    public static T Call<T>(object target, string method, params object[] args)
        => (T)target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)!.Invoke(target, args);

    /// <summary>Signs the test user in at the stand-in and stores it the way the login page does.</summary>
    public static void SignIn()
    {
        // Returns early when already signed in, so repeated calls across tests sign in only once.
        if (LocalUtils.IsLogged())
            return;
        var task = HttpApiClientHelper.SendRequestAsync("auth/google", HttpMethod.Post, "{\"email\":\"tree@localhost\",\"name\":\"Tree Tester\",\"id\":\"1\"}");
        // Waits by pumping UI jobs rather than blocking on Result, so a continuation posted to the
        // UI thread can still complete the task.
        WaitUntil(() => task.IsCompleted);
        var r = task.Result;
        SecureStorageHelper.Save("user", new
        {
            Role = r["role"]?.ToString(), RoleMeltetix = r["role_meltetix"]?.ToString(), LoginToken = r["login_token"]?.ToString(),
            LoginTokenValid = r["login_token_valid"]?.ToString(), Name = r["name"]?.ToString(), Picture = "", Langugage = "cs", Google = "1", Apple = "0"
        });
    }
}

/*
 * Sets up the desktop application: it loads XAML, prepares encrypted storage, refreshes the saved
 * login in the background and creates the main window. On macOS it also opens files that the OS
 * hands over while the app is running. A file path can come from the first command-line argument
 * at startup or from a later UrlsOpened event, and both end up in FileToOpen. The UrlsOpened
 * handler waits on a task that Initialize completes, so it cannot act before XAML loading is done.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data.Core.Plugins;
using Avalonia.Markup.Xaml;
using MELTETIX.SimpleTestGUI.ViewModels;
using MELTETIX.SimpleTestGUI.Views;
using SoltaVo.Standard;
using MELTETIX.SimpleTestGUI.Utilities;
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace MELTETIX.SimpleTestGUI;

public class App : Application
{
    private TaskCompletionSource<bool> _mainWindowReady = new();
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
        _mainWindowReady.SetResult(true);
    }
    public string FileToOpen { get; set; } = string.Empty;
	/// <summary>
	/// Typed shortcut that hides Application.Current; the cast throws if the running application is
	/// not an App.
	/// </summary>
	public static new App CurrentApp => (App)Current!;
    public override void OnFrameworkInitializationCompleted()
    {
        const string AppName = "MELTETIX.SimpleTestGUI";
        // Handle files opened via Finder/open AFTER the app is already running.
        // Avalonia fires UrlsOpened when the OS knows about our file: association.
        UrlsOpened += async (s, e) =>
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                return;
            await _mainWindowReady.Task;

            // Only the first URL is handled, and other platforms return before reaching this
            // point.
            var url = e.Urls.FirstOrDefault();
            if (string.IsNullOrWhiteSpace(url))
                return;

            var path = url;
            if (Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme == "file")
                path = Uri.UnescapeDataString(uri.AbsolutePath);

            if (!System.IO.File.Exists(path))
                return;

            // FileToOpen is replaced before OpenFile runs on the window already shown; nothing
            // happens if the main window is not a MainWindow.
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime
                && lifetime.MainWindow is MainWindow mainWin)
            {
                FileToOpen = path;
                mainWin.OpenFile();
            }
        };		

		// Key and IV bytes from AesKeyStore are passed Base64-encoded; this runs before
		// AuthUserRefresh, whose Save and Delete calls go through the same helper.
		SecureStorageHelper.Initialize(AppName, Convert.ToBase64String(new AesKeyStore().GetOrCreateKey()), Convert.ToBase64String(new AesKeyStore().GetOrCreateIV()));
				
        //Refresh user in TokenState
        if (LocalUtils.IsLogged())
        {
            // Not awaited, so creating the window does not wait for the network call.
            _ = AuthUserRefresh();
        }	
		
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
		  // Only the first argument is used, and unlike in the UrlsOpened path it is not checked
		  // for existence.
		  if (desktop.Args.Length > 0)
		  {
			FileToOpen = desktop.Args[0];
		  }
		
            // Avoid duplicate validations from both Avalonia and the CommunityToolkit. 
            // More info: https://docs.avaloniaui.net/docs/guides/development-guides/data-validation#manage-validationplugins
            DisableAvaloniaDataAnnotationValidation();

            // The view model learns only whether a file was given, not which file.
            desktop.MainWindow = new MainWindow
            {
             DataContext = new MainWindowViewModel(!string.IsNullOrEmpty(FileToOpen)),

            };
        }

        base.OnFrameworkInitializationCompleted();

        // macOS Dock ikona
        MacAppIcon.Apply();
    }

    /// <summary>
    /// ToArray copies the matches first, because removing from the collection while enumerating it
    /// would throw.
    /// </summary>
    private void DisableAvaloniaDataAnnotationValidation()
    {
        // Get an array of plugins to remove
        var dataValidationPluginsToRemove =
            BindingPlugins.DataValidators.OfType<DataAnnotationsValidationPlugin>().ToArray();

        // remove each entry found
        foreach (var plugin in dataValidationPluginsToRemove)
        {
            BindingPlugins.DataValidators.Remove(plugin);
        }
    }

    /// <summary>
    /// Volat při startu - obnoví uživatele dle tokenu
    /// </summary>
    private async Task AuthUserRefresh()
    {
        // A null response and any status other than "OK" both delete the stored user.
        var response = await HttpApiClientHelper.SendRequestAsync("auth/refresh", System.Net.Http.HttpMethod.Get, string.Empty);

        if (response != null)
        {
            string status = response?["status"]?.ToString()??"";

            // Missing fields are stored as empty strings, except RoleMeltetix, which defaults to
            // "0".
            if (status == "OK")
            {
                // Uložení přihlašovacího tokenu do lokálního uložiště s šifrováním
                SecureStorageHelper.Save("user", new {
                    Role = response?["role"]?.ToString()??"",
                    RoleMeltetix = response?["role_meltetix"]?.ToString()??"0", 
                    LoginToken = response?["login_token"]?.ToString()??"", 
                    LoginTokenValid = response?["login_token_valid"]?.ToString()??"", 
                    Name = response?["name"]?.ToString() ?? "", 
                    Picture = response?["picture"]?.ToString() ?? "",
                    Langugage = response?["jazyk"]?.ToString() ?? "",
                    Google = response?["google"]?.ToString() ?? "",
                    Apple = response?["apple"]?.ToString() ?? ""});
            }
            else
            {
                 SecureStorageHelper.Delete("user");
            }

        }
        else
        {
            SecureStorageHelper.Delete("user");
        }
    }

}

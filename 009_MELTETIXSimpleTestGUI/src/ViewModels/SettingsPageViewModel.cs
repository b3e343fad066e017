/*
 * Holds the settings page state: the manifest's version check starts from the constructor without
 * being awaited and updates the bound properties when it finishes. The install command reads the
 * manifest again and resolves the installer address against it. It then streams the file into the
 * temp folder while updating DownloadProgress, and opens it. Failures show up as "-" for the
 * version or as a message box for the download.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MELTETIX.SimpleTestGUI.Utilities;

namespace MELTETIX.SimpleTestGUI.ViewModels
{
    /// <summary>
    /// Settings page: the running version, the version the update manifest offers, and the
    /// download of the offered installer.
    /// </summary>
    public partial class SettingsPageViewModel : ViewModelBase
    {
        /// <summary>
        /// Supplies CurrentAppVersion, against which the remote version is compared.
        /// </summary>
        private readonly MainWindowViewModel _shell;

        [ObservableProperty]
        private string _remoteVersion = "";

        [ObservableProperty]
        private bool _isUpdateAvailable;

        [ObservableProperty]
        private double _downloadProgress;

        public string AppVersion => _shell.CurrentAppVersion.ToString();

        public SettingsPageViewModel(MainWindowViewModel shell)
        {
            _shell = shell;
            // Not awaited; CheckVersionAsync catches its own exceptions, so none escape from this
            // task.
            _ = CheckVersionAsync();
        }

        /// <summary>Asks the update manifest again; an unreachable server shows as "-".</summary>
        public async Task CheckVersionAsync()
        {
            try
            {
                var latest = await LocalUtils.GetLatestVersionAsync();
                RemoteVersion = latest?.ToString() ?? "-";
                // Only a strictly newer version counts, and a null result from the manifest means
                // no update.
                IsUpdateAvailable = latest != null && latest > _shell.CurrentAppVersion;
            }
            catch (Exception)
            {
                RemoteVersion = "-";
                IsUpdateAvailable = false;
            }
        }

        /// <summary>
        /// Downloads the installer that the manifest names under "url" into the temp folder and
        /// opens it.
        /// </summary>
        [RelayCommand]
        private async Task InstallUpdate()
        {
            try
            {
                using var client = new HttpClient();
                var manifest = JsonDocument.Parse(await client.GetStringAsync(HostSettings.Url("https://updates.example/files/zst/update.json")));
                // The "url" entry is resolved against the manifest address, so a relative
                // "setup.exe" lands in the manifest's folder and follows the host rewrite, while
                // an absolute address replaces it.
                var url = new Uri(new Uri(HostSettings.Url("https://updates.example/files/zst/update.json")), manifest.RootElement.GetProperty("url").GetString());
                // Reading only the headers first lets the body be copied in chunks so progress can
                // be shown.
                using var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
                response.EnsureSuccessStatusCode();
                // Without Content-Length the total is 0, which the loop treats as unknown.
                var total = response.Content.Headers.ContentLength ?? 0;
                // The file is named after the address's last segment, and File.Create overwrites
                // an earlier download of the same name.
                var target = Path.Combine(Path.GetTempPath(), Path.GetFileName(url.LocalPath));
                await using (var input = await response.Content.ReadAsStreamAsync())
                await using (var output = File.Create(target))
                {
                    var buffer = new byte[81920];
                    long done = 0;
                    int read;
                    while ((read = await input.ReadAsync(buffer)) > 0)
                    {
                        await output.WriteAsync(buffer.AsMemory(0, read));
                        done += read;
                        // With 40960 of 163840 bytes read this gives 25; with an unknown total it
                        // shows 100 from the first chunk.
                        DownloadProgress = total > 0 ? done * 100.0 / total : 100;
                    }
                }
                // Reached after the using blocks have closed the output, so the installer is
                // complete on disk before it is opened.
                DownloadProgress = 100;
                FileOpener.OpenFile(target);
            }
            catch (Exception ex)
            {
                // Any failure lands here, including a manifest without "url", where GetProperty
                // throws.
                await LocalUtils.MessageBox("Chyba", "Aktualizaci se nepodařilo stáhnout.\n\n" + ex.Message, MsBox.Avalonia.Enums.ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.Error);
            }
        }
    }
}

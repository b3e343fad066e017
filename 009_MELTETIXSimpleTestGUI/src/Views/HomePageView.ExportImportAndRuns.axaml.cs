/*
 * Exports the project and call tree held in MainTreeService.Instance.Items to JSON, imports such
 * JSON back, and runs agent or API work behind a WorkingDialog. Items is a flat list in which
 * projects have an empty ParentId and calls point to their project through ParentId. Export groups
 * this list into projects, then calls, then history, and import flattens it back by merging on Id.
 * There are two export paths: a Newtonsoft one that writes straight to a numbered file, and a
 * System.Text.Json one that returns an ExportResult for SaveExportToFile to write. The run methods
 * show the dialog, do the work on the thread pool with the dialog's cancellation token, and then
 * on the UI thread write the elapsed seconds to ResultDurationInfo and close the dialog.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.IO;
using System.Text;
using System.Text.Json.Serialization;
using System.Text.Json;
using System.Xml;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Threading;
using System.Net.Http;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using MsBox.Avalonia.Enums;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using MELTETIX.SimpleTestGUI.Utilities;
using SoltaVo.Standard;
using MELTETIX.SimpleTestGUI.Core;

namespace MELTETIX.SimpleTestGUI.Views
{
    public partial class HomePageView : UserControl
    {
        #region Inner definition type ExportResult
        /// <summary>
        /// Holds the serialized JSON and three totals: the number of projects, the number of calls
        /// over all projects, and the number of history entries over all calls. A failed async
        /// export returns "{}" with all zeros.
        /// </summary>
        public sealed record ExportResult(string Json, int Projects, int Calls, int History);
        #endregion

        #region Inner types for idiomatic JSON export/import

        /// <summary>
        /// Root document for the System.Text.Json path. Format and Version are written with their
        /// defaults, but ImportProjectsCallsFromIdiomaticJson reads only Projects.
        /// </summary>
        private sealed class ExportFile
        {
            [System.Text.Json.Serialization.JsonPropertyName("format")] public string Format { get; set; } = "meltetixSimpleTestGUI-export";
            [System.Text.Json.Serialization.JsonPropertyName("version")] public int Version { get; set; } = 1;
            [System.Text.Json.Serialization.JsonPropertyName("exportedAt")] public string ExportedAt { get; set; } = "";
            [System.Text.Json.Serialization.JsonPropertyName("projects")] public List<ExportProject> Projects { get; set; } = new();
        }

        /// <summary>
        /// One root item of the tree, with its direct child calls.
        /// </summary>
        private sealed class ExportProject
        {
            [System.Text.Json.Serialization.JsonPropertyName("id")] public string Id { get; set; } = "";
            [System.Text.Json.Serialization.JsonPropertyName("name")] public string Name { get; set; } = "";
            [System.Text.Json.Serialization.JsonPropertyName("calls")] public List<ExportCall> Calls { get; set; } = new();
        }

        /// <summary>
        /// Mirrors the copied CallTreeItem fields under snake_case keys, the same keys the
        /// Newtonsoft export writes. The string fields with no initializer serialize as null when
        /// unset, whereas the Newtonsoft path writes "" for them.
        /// </summary>
        private sealed class ExportCall
        {
            [System.Text.Json.Serialization.JsonPropertyName("id")] public string Id { get; set; } = "";
            [System.Text.Json.Serialization.JsonPropertyName("name")] public string Name { get; set; } = "";
            [System.Text.Json.Serialization.JsonPropertyName("timeout")] public string Timeout { get; set; }
            [System.Text.Json.Serialization.JsonPropertyName("source_dirs")] public string SourceDirs { get; set; }
            [System.Text.Json.Serialization.JsonPropertyName("source_body")] public string SourceBody { get; set; }
            [System.Text.Json.Serialization.JsonPropertyName("result_dirs")] public string ResultDirs { get; set; }
            [System.Text.Json.Serialization.JsonPropertyName("result_body")] public string ResultBody { get; set; }
            [System.Text.Json.Serialization.JsonPropertyName("status")] public string Status { get; set; }
            [System.Text.Json.Serialization.JsonPropertyName("duration")] public string Duration { get; set; }
            [System.Text.Json.Serialization.JsonPropertyName("length")] public string Length { get; set; }
            [System.Text.Json.Serialization.JsonPropertyName("history")] public List<HistoryCallItem> History { get; set; } = new();
        }

        #endregion

        #region Export/Import methods

        /// <summary>
        /// Builds the export with JObject and writes it to the first free numbered file. Any
        /// exception is only written to the console, so the caller gets no sign of failure.
        /// </summary>
        public void ExportProjectsCallsToIdiomaticJson()
        {
            try
            {
                var root = new JObject { ["projects"] = new JArray() };
                var projects = root["projects"] as JArray;
                // The copy turns a null Id or Name into "" and an empty ParentId into null, so the
                // ParentId == null filter below catches roots stored with either value. The
                // initializer does not copy History, which is why history is read from the live
                // items further down.
                var snapshot = MainTreeService.Instance.Items.Select(item => new CallTreeItem { Id = item?.Id ?? "", Name = item?.Name ?? "", ParentId = string.IsNullOrEmpty(item?.ParentId) ? null : item.ParentId, Timeout = item.Timeout, SourceDirs = item.SourceDirs, SourceBody = item.SourceBody, ResultDirs = item.ResultDirs, ResultBody = item.ResultBody, Status = item.Status, Duration = item.Duration, Length = item.Length }).ToList();
                foreach (var proj in snapshot.Where(x => x.ParentId == null))
                {
                    var jProj = new JObject { ["id"] = proj.Id ?? "", ["name"] = proj.Name ?? "", ["calls"] = new JArray() };
                    var calls = jProj["calls"] as JArray;
                    // Only two levels are walked: calls whose ParentId equals a root's Id. An item
                    // under a non-root parent, or under a parent that does not exist, is not
                    // exported.
                    foreach (var call in snapshot.Where(x => x.ParentId == proj.Id))
                    {
                        var jCall = new JObject { ["id"] = call.Id ?? "", ["name"] = call.Name ?? "", ["timeout"] = call.Timeout ?? "", ["source_dirs"] = call.SourceDirs ?? "", ["source_body"] = call.SourceBody ?? "", ["result_dirs"] = call.ResultDirs ?? "", ["result_body"] = call.ResultBody ?? "", ["status"] = call.Status ?? "", ["duration"] = call.Duration ?? "", ["length"] = call.Length ?? "", ["history"] = new JArray() };
                        var hist = jCall["history"] as JArray;
                        // History comes from the live item with the same Id; no match or a null
                        // History gives an empty array. Each entry is converted with
                        // JObject.FromObject, so its keys follow Newtonsoft's naming for
                        // HistoryCallItem.
                        foreach (var h in MainTreeService.Instance.Items.FirstOrDefault(x => x?.Id == call.Id)?.History ?? Enumerable.Empty<HistoryCallItem>()) hist.Add(JObject.FromObject(h));
                        calls.Add(jCall);
                    }
                    projects.Add(jProj);
                }
                string jsonStr = root.ToString(Newtonsoft.Json.Formatting.Indented);
                var desktop = MainTreeService.Instance.GetDesktopPath();
                string fileName;
                int cnt = 1;
                string file;
                // Tries _01, _02 and so on until the name is free. For example, if _01 and _02
                // exist, _03 is written. The :00 format pads only to two digits, so the hundredth
                // file is named _100.
                do
                {
                    fileName = $"export_simpleTestGUI_idiomatic_{cnt:00}.json";
                    if (desktop == null)
                    {
                        // GetDesktopPath returned null, so the file goes next to the application
                        // binaries instead.
                        file = Path.Combine(AppContext.BaseDirectory, fileName);
                    }
                    else
                    {
                        file = Path.Combine(desktop, fileName);
                    }
                    cnt++;
                } while (File.Exists(file));
                File.WriteAllText(file, jsonStr, Encoding.UTF8);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error exporting: " + ex.Message);
            }
        }

        /// <summary>
        /// Typed export. A call's history is loaded first where needed, so the result includes
        /// entries not yet fetched into the view.
        /// </summary>
        public async Task<ExportResult> ExportProjectsCallsToIdiomaticJsonAsync()
        {
            // Records UTC time with a literal T and Z, for example 2000-01-31T13:05:09Z.
            var export = new ExportFile { ExportedAt = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ") };
            try
            {
#pragma warning disable CA1822
                var flat = MainTreeService.Instance.Items.ToList();
#pragma warning restore CA1822
                // Roots are items with a null or empty ParentId; this path checks for both instead
                // of normalizing first.
                var projectsFlat = flat.Where(x => string.IsNullOrEmpty(x.ParentId)).ToList();
                foreach (var proj in projectsFlat)
                {
                    var ep = new ExportProject { Id = proj.Id ?? "", Name = proj.Name ?? "" };
                    var calls = flat.Where(x => x.ParentId == proj.Id).ToList();
                    foreach (var call in calls)
                    {
                        var ec = new ExportCall { Id = call.Id ?? "", Name = call.Name ?? "", Timeout = call.Timeout, SourceDirs = call.SourceDirs, SourceBody = call.SourceBody, ResultDirs = call.ResultDirs, ResultBody = call.ResultBody, Status = call.Status, Duration = call.Duration, Length = call.Length, History = new List<HistoryCallItem>() };
                        // When History.IsVisible is false, the history is loaded with
                        // LoadHistoryAsync(call, null) before copying. When it is true, the
                        // current contents are copied as they are.
                        if (!call.History.IsVisible)
                        {
                            await call.History.LoadHistoryAsync(call, null);
                        }
                        Console.WriteLine("Loading data for call: " + call.IntId + " from project " + ep.Id);
                        foreach (var h in call.History)
                        {
                            // Entries are added by reference, not cloned.
                            ec.History.Add(h);
                        }
                        ep.Calls.Add(ec);
                    }
                    export.Projects.Add(ep);
                }
                // The JsonPropertyName attributes set the output keys; WriteIndented gives
                // readable output for the saved file.
                string json = System.Text.Json.JsonSerializer.Serialize(export, new JsonSerializerOptions { WriteIndented = true });
                // For example, two projects with 3 and 1 calls, each call holding 2 history
                // entries, give Projects 2, Calls 4 and History 8.
                return new ExportResult(json, export.Projects.Count, export.Projects.Sum(p => p.Calls.Count), export.Projects.Sum(p => p.Calls.Sum(c => c.History.Count)));
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                // Any exception, including one raised while loading history, gives an empty object
                // and zero counts instead of a partial export.
                return new ExportResult("{}", 0, 0, 0);
            }
        }

        /// <summary>
        /// Uses the same numbered-name search as the synchronous export. Exceptions from the write
        /// are not caught here and reach the caller.
        /// </summary>
        public void SaveExportToFile(string json)
        {
            var desktop = MainTreeService.Instance.GetDesktopPath();
            string file = "";
            string fileName;
            int cnt = 1;
            do
            {
                fileName = $"export_simpleTestGUI_idiomatic_{cnt:00}.json";
                if (desktop == null)
                {
                    file = Path.Combine(AppContext.BaseDirectory, fileName);
                }
                else
                {
                    file = Path.Combine(desktop, fileName);
                }
                cnt++;
            } while (File.Exists(file));
            File.WriteAllText(file, json, Encoding.UTF8);
        }

        /// <summary>
        /// Deserializes, validates, then merges into Items by Id: a matching item is updated in
        /// place, an unknown one is appended, and items absent from the file are left untouched.
        /// Keys are matched case-sensitively, as System.Text.Json does by default; malformed JSON
        /// throws from Deserialize, and a JSON null throws InvalidOperationException.
        /// </summary>
        public void ImportProjectsCallsFromIdiomaticJson(string json)
        {
            // --- New deserialization for ExportFile ---
            var file = System.Text.Json.JsonSerializer.Deserialize<ExportFile>(json) ?? throw new InvalidOperationException("Failed deserializing");
            // Validation runs before any change, so a rejected file leaves Items as it was.
            ValidateImportedItems(file.Projects);
            // Map projects
            foreach (var p in file.Projects)
            {
                // The lookup covers every item, not only roots. If a match is found, only its Name
                // is set and its ParentId is kept.
                var item = MainTreeService.Instance.Items.FirstOrDefault(i => i.Id == p.Id);
                if (item == null)
                {
                    item = new CallTreeItem { Id = p.Id, Name = p.Name };
                    MainTreeService.Instance.Items.Add(item);
                }
                else { item.Name = p.Name; item.Id = p.Id; }

                // Map calls
                foreach (var call in p.Calls)
                {
                    // Any existing item with this Id takes the project from the file as its
                    // parent, so a call listed under another project is moved there.
                    var existing = MainTreeService.Instance.Items.FirstOrDefault(i => i.Id == call.Id);
                    if (existing == null)
                    {
                        existing = new CallTreeItem { Id = call.Id, Name = call.Name, ParentId = p.Id };
                        MainTreeService.Instance.Items.Add(existing);
                    }
                    else
                    {
                        existing.Name = call.Name;
                        existing.Id = call.Id;
                        existing.ParentId = p.Id;
                    }
                    // Field values overwrite the current ones even when they are null in the file.
                    existing.Timeout = call.Timeout;
                    existing.SourceDirs = call.SourceDirs;
                    existing.SourceBody = call.SourceBody;
                    existing.ResultDirs = call.ResultDirs;
                    existing.ResultBody = call.ResultBody;
                    existing.Status = call.Status;
                    existing.Duration = call.Duration;
                    existing.Length = call.Length;

                    // Import history
                    foreach (var h in call.History)
                    {
                        // History is merged by Hash, so importing the same file twice adds nothing
                        // the second time. An entry is added only if no existing entry has its
                        // Hash.
                        if (!existing.History.Any(x => x.Hash == h.Hash))
                        {
                            existing.History.Add(h);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Throws InvalidOperationException with a Czech message for a null or empty project list,
        /// then for the first project missing Id or Name, then for the first call missing Id or
        /// Name. Duplicate Ids are not checked.
        /// </summary>
        private void ValidateImportedItems(List<ExportProject> projects)
        {
            if (projects == null || projects.Count == 0)
            {
                throw new InvalidOperationException("Neplatný formát JSON nebo prázdná data.");
            }

            // Check: all projects have a non-empty ID and name
            foreach (var proj in projects)
            {
                if (string.IsNullOrEmpty(proj.Id) || string.IsNullOrEmpty(proj.Name))
                {
                    throw new InvalidOperationException($"Projekt {proj.Id} nemá vyplněn ID nebo název.");
                }
            }
            // Check: all api calls have a non-empty ID and name.
            var allCalls = projects.SelectMany(p => p.Calls).ToList();
            foreach (var call in allCalls)
            {
                if (string.IsNullOrEmpty(call.Id) || string.IsNullOrEmpty(call.Name))
                {
                    throw new InvalidOperationException($"API volání {call.Id} nemá vyplněn ID nebo název.");
                }
            }
        }

        #endregion

        #region Methods that launch various Core methods running asynchronously within the WorkingDialog.

        public async Task ProcessTaltatiaAgentTerm(string path, string param)
        {
            await this.GuardBeforeRunCmdAgents("prubeh vypoctu agenta Taltatia");
            // A null param is passed on as "".
            param ??= "";
            var dialog = new WorkingDialog("Spouštím agenta Taltatia ...");
            try
            {
                // The stopwatch starts after ShowDialog completes, so showing the dialog is not
                // counted in the reported time.
                await dialog.ShowDialog();
                var stopwatch = Stopwatch.StartNew();
                await Task.Run(async () =>
                {
                    try
                    {
                        try
                        {
                            // Cancellation from the dialog is swallowed. Other exceptions fault
                            // the Task.Run task and reach the outer catch, but only after the
                            // finally below has run.
                            await this.AnalyzeTaltatiaAgentTerm(dialog.CancellationSource.Token, path, param);
                        }
                        catch (OperationCanceledException)
                        {
                        }
                    }
                    finally
                    {
                        stopwatch.Stop();
                        // Avalonia controls must be touched on the UI thread, so the label update
                        // and the close are marshalled there. The IsVisible check skips a dialog
                        // that has already been closed.
                        await Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            Avalonia.Controls.TextBlock textBlock = this.ResultDurationInfo;
                            // F4 keeps four decimals, for example 1.23456 s shows as "1.2346 sec".
                            textBlock.Text = $"{stopwatch.Elapsed.TotalSeconds:F4} sec";
                            if (dialog.IsVisible)
                            {
                                dialog.Close();
                            }
                        });
                    }
                });
            }
            catch (Exception ex2)
            {
                Console.WriteLine(ex2);
            }
        }

        /// <summary>
        /// Same flow as ProcessTaltatiaAgentTerm for the Cmd agent, but without the
        /// GuardBeforeRunCmdAgents call.
        /// </summary>
        public async Task ProcessTaltatiaAgentCmd(string path, string param)
        {
            param ??= "";
            var dialog = new WorkingDialog("Spouštím agenta Taltatia ...");
            try
            {
                await dialog.ShowDialog();
                var stopwatch = Stopwatch.StartNew();
                await Task.Run(async () =>
                {
                    try
                    {
                        try
                        {
                            await this.AnalyzeTaltatiaAgentCmd(dialog.CancellationSource.Token, path, param);
                        }
                        catch (OperationCanceledException)
                        {
                        }
                    }
                    finally
                    {
                        stopwatch.Stop();
                        await Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            // Same UI-thread update as the Term variant, so a cancelled or failed
                            // run still shows a duration and closes the dialog.
                            var resultLabel = this.ResultDurationInfo;
                            resultLabel.Text = $"{stopwatch.Elapsed.TotalSeconds:F4} sec";
                            if (dialog.IsVisible)
                            {
                                dialog.Close();
                            }
                        });
                    }
                });
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
        }

        /// <summary>
        /// Runs the request in the editors. It stops early when the RUN_AGENT_API guard refuses,
        /// runs DoWorkAsync in the background, then records the duration, saves state, may upload a
        /// history entry and closes the dialog. The toast appears only if the background task ends
        /// without an unhandled exception.
        /// </summary>
        private async Task RunActUserAsync()
        {
            await this.GuardBeforeRunCmdAgents("přes API analýzu volání");
            if (!this.Guard("RUN_AGENT_API", MainTreeService.Instance.GetLocalized("AuthIsRequired"), MainTreeService.Instance.GetLocalized("AuthRequired"), isAsync: true))
            {
                return;
            }

            // Directives come first, then a newline, then the body; both editors feed one source
            // string.
            var source = this.EditorSourceDirectives.Editor.Text + Environment.NewLine + this.EditorSource.Editor!.Text!;
            WorkingDialog? dialog = null;

            try
            {
                dialog = new WorkingDialog("Provádím volání ...");
                await dialog.ShowDialog();

                // Runs after the dialog is open, so an exception here is handled by the outer
                // finally, which closes the dialog.
                source = LocalUtils.DecompressUTF(source);

                try
                {
                    Console.WriteLine("Start stopwatch tick");
                    var stopwatch = Stopwatch.StartNew();
                    await Task.Run(async () =>
                    {
                        try
                        {
                            try
                            {
                                // A cancelled call is swallowed, so the finally still saves state
                                // and may record history.
                                await this.DoWorkAsync(dialog.CancellationSource.Token, source);
                            }
                            catch (OperationCanceledException)
                            {
                            }
                        }
                        finally
                        {
                            stopwatch.Stop();
                            await Dispatcher.UIThread.InvokeAsync(async () =>
                            {
                                Avalonia.Controls.TextBlock textBlock = this.ResultDurationInfo;
                                textBlock.Text = $"{stopwatch.Elapsed.TotalSeconds:F4} sec";
                            });
                            await Dispatcher.UIThread.InvokeAsync(async () =>
                            {
                                this.SaveActState();
                            });
                            // The marker is searched in the combined, decompressed source, so
                            // "#NO_HISTORY;" in either the directives or the body stops the
                            // upload. Nothing is uploaded unless IsLogged is true.
                            if (this.IsLogged && !source.Contains("#NO_HISTORY;"))
                            {
                                await Dispatcher.UIThread.InvokeAsync(async () =>
                                {
                                    try
                                    {
                                        await dialog.UpdateStatusAsync("Zapisuji historii ...");
                                        // These reads run on the UI thread after DoWorkAsync has
                                        // finished, so the result editors already hold the new
                                        // output.
                                        string sourceDirs = this.EditorSourceDirectives.Editor.Text;
                                        string sourceBody = this.EditorSource.Editor.Text;
                                        string resultDirs = this.EditorResultDirectives.Editor.Text;
                                        string resultBody = this.EditorResult.Editor.Text;
                                        // Any field longer than 400000 characters is compressed.
                                        // result_body is also compressed when it is neither JSON
                                        // nor XML, whatever its length: a 1,000-character
                                        // plain-text result is compressed, while 1,000 characters
                                        // of JSON are sent as they are. The hash covers the
                                        // selected id, call name, directives and body before
                                        // compression.
                                        string historyJson = System.Text.Json.JsonSerializer.Serialize(new
                                        {
                                            id = this.MainTreeSelectedId,
                                            name = this.CallName.Text,
                                            timeout = this.TimeOut.Text,
                                            source_dirs = sourceDirs.Length > 400000 ? MyUtilitySpecial.CompressUTF(sourceDirs) : sourceDirs,
                                            source_body = sourceBody.Length > 400000 ? MyUtilitySpecial.CompressUTF(sourceBody) : sourceBody,
                                            result_dirs = resultDirs.Length > 400000 ? MyUtilitySpecial.CompressUTF(resultDirs) : resultDirs,
                                            result_body = resultBody.Length > 400000 || (!resultBody.IsJson() && !resultBody.IsXml()) ? MyUtilitySpecial.CompressUTF(resultBody) : resultBody,
                                            status = this.ResultStatusCodeInfo.Text,
                                            duration = this.ResultDurationInfo.Text,
                                            length = this.ResultSizeInfo.Text,
                                            hash = LocalUtils.ComputeHash(this.MainTreeSelectedId + this.CallName.Text + sourceDirs + sourceBody, "SHA256")
                                        });
                                        // The history entry is POSTed as JSON. A non-empty "error"
                                        // field in the response is shown in a message box;
                                        // exceptions are only logged, so a failed upload does not
                                        // stop the run.
                                        JObject response = await HttpApiClientHelper.SendRequestAsync("call/history/creeate", HttpMethod.Post, historyJson.ToString());
                                        if (!string.IsNullOrEmpty(response?["error"]?.ToString()))
                                        {
                                            await LocalUtils.MessageBox("Chyba při ukládání historie", response?["error"]?.ToString() ?? "chyba(2)", ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.Error);
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        Console.WriteLine(ex);
                                    }
                                });
                            }
                            // The dialog closes after the history write, so its last status text
                            // stays visible while the upload runs.
                            await Dispatcher.UIThread.InvokeAsync(async () =>
                            {
                                if (dialog.IsVisible)
                                {
                                    dialog.Close();
                                }
                            });
                        }
                    }).ConfigureAwait(continueOnCapturedContext: true);
                    Console.WriteLine("Stop stopwatch tick");
                    Console.WriteLine($"{stopwatch.Elapsed.TotalSeconds:F4} sec");
                    // Reached after success or cancellation, since DoWorkAsync failures go to the
                    // catch below instead.
                    this.ToastMessage!.Content = "Získání dat dokončeno...";
                    this.ToastMessage.Foreground = new SolidColorBrush(Colors.Blue);
                    this.ToastMessage.IsVisible = true;
                    await this.HideToastAfterDelay();
                    return;
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex);
                    return;
                }
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                // Also closes the dialog on paths where the background finally never ran, such as
                // a failure in DecompressUTF.
                if (dialog.IsVisible)
                {
                    dialog.Close();
                }
            }
        }
        #endregion

    }
}

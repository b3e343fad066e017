/*
 * Adds the home page's tool actions: analysis of agent command logs and terminal ping logs, Excel
 * conversion, file upload, saving and loading the current call state, editor formatting, the
 * METHOD directive, call history, project export and a one-hour attendance PIN. Both log analyses
 * follow one pattern. A UI handler reads the directive text, asks for a file, starts the analysis
 * with Task.Run and then shows a modal WorkingDialog. The analysis builds two strings off the UI
 * thread and posts them to EditorSource and EditorResult through the dispatcher. The static
 * BuildExportAsync turns a flat list of call-tree items into projects with their calls and
 * history, and returns the result as JSON.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using AvaloniaEdit.Folding;
using AvaloniaEdit.Utils;
using MsBox.Avalonia.Enums;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using MELTETIX.SimpleTestGUI.Utilities;
using SoltaVo.Standard;
using static System.Environment;
using static MELTETIX.SimpleTestGUI.Utilities.LocalUtils;
using ClosedXML.Excel;

namespace MELTETIX.SimpleTestGUI.Views;

public partial class HomePageView : UserControl
{
    /// <summary>
    /// Handles the command-log analysis button. The analysis task is started and not awaited, so
    /// the modal WorkingDialog below is shown while it runs, and the dialog's token source supplies
    /// the token that is passed in.
    /// </summary>
    private async void AnalyzeTaltatiaAgentCmdBtnClick(object? sender, RoutedEventArgs e)
    {
        // The directive text is read here, on the UI thread, so the background task gets a plain
        // string and never has to touch the editor control.
        var param = EditorSourceDirectives.Editor.Text;

        var parentWindow = this.FindAncestorOfType<Window>();

        // Only one file can be picked. Both a single .log file and a .zip with several logs are
        // accepted.
        var ofd = new OpenFileDialog()
        {
            Title = "Vybrat soubor/y k analýze",
            AllowMultiple =
                false,
            Filters = new List<FileDialogFilter>()
            {
                new ()
                {
                    Name =
                        "Taltatia.Agent.MELTETIX log files (*.log, *.zip)",
                    Extensions = { "log",  "zip" }
                }
            }
        };

        var res = await ofd.ShowAsync(parentWindow!);
        // A cancelled dialog yields null or an empty array, and then nothing is started.
        if (res != null && res.Length > 0)
        {
            var path = res[0];

            var dialog = new WorkingDialog()
            {
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
            };

            var stopwatch = Stopwatch.StartNew();
            // The returned task is discarded. Results reach the editors only through the
            // Dispatcher call at the end of AnalyzeTaltatiaAgentCmd, which also catches its own
            // exceptions.
            _ = Task.Run(async () => await AnalyzeTaltatiaAgentCmd(dialog.TokenSource.Token, path, param));

            await dialog.ShowDialog(parentWindow!);
        }
    }

    /// <summary>
    /// Splits each log into calls. A call starts at a "--start" line, ends at a "--stop" line, and
    /// in between holds "source", bare XML and result lines. The SOURCE_/RESULT_/LOG_ directives
    /// decide which calls are kept. Each kept call adds a row (command, start, end, duration) to a
    /// table and updates a per-command count and duration sum. With one log the tables go to the
    /// editors. With several, each log's tables are written as CSV files next to a temp file and
    /// opened.
    /// </summary>
    private async Task AnalyzeTaltatiaAgentCmd(CancellationToken token, string ofdFileName, string param)
    {
        // These locals collect the output. They are written to the editors only once, on the UI
        // thread, after the try block.
        var _EditorSource = string.Empty;
        var _EditorResult = string.Empty;

        try
        {
            // Maps an entry name to its bytes. For a plain log the key is the chosen path; for a
            // zip the map comes from MyUtility.UnZipFileToFiles.
            IDictionary<string, byte[]> all = new ConcurrentDictionary<string, byte[]>();

            // string.EndsWith(string) is a case-sensitive comparison, so only a name ending in
            // ".zip" in lower case is unpacked; anything else is read as one log.
            if (ofdFileName.EndsWith(".zip"))
            {
                all =
                    MyUtility.UnZipFileToFiles((await File.ReadAllBytesAsync(ofdFileName)));
            }
            else
            {
                all.Add(ofdFileName, await File.ReadAllBytesAsync(ofdFileName));
            }

            foreach (var one in all)
            {
                // Each entry is written to a new temp file and read back as lines. The same temp
                // path is the base name for that entry's CSV files when there are several entries.
                var fileTemp = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
                await File.WriteAllBytesAsync(fileTemp, one.Value);


                var allLinesFromFile =
                    (await File.ReadAllLinesAsync(fileTemp));

                var contentTable = new StringBuilder();

                var sb = new StringBuilder();

                // cmdStart and cmd keep their values from line to line and from call to call. A
                // call whose start or source line can't be parsed therefore reuses the previous
                // call's values.
                string cmdStart = string.Empty;
                string cmd = string.Empty;

                // The *_COND directives are checked through GetStringXmlValueXml on the parsed
                // XML, and a non-empty value counts as a match. The *_CONTAINS and LOG_CONTAINS
                // directives are plain substring tests on the raw line.
                string cond = param.GetDirective("SOURCE_COND");
                string condResult = param.GetDirective("RESULT_COND");

                string contains = param.GetDirective("SOURCE_CONTAINS");
                string containsResult = param.GetDirective("RESULT_CONTAINS");

                string containsLog = param.GetDirective("LOG_CONTAINS");

                // One XmlDocument is reused for every line, and each LoadXml call replaces its
                // content.
                var element = new XmlDocument();

                IDictionary<string, CmdResult> resultGrouped = new ConcurrentDictionary<string, CmdResult>();

                // Only an entry whose first line starts with "--start" is parsed. Any other entry
                // leaves every table empty and adds nothing to the output.
                if (allLinesFromFile.Length > 0 && allLinesFromFile[0].StartsWith("--start"))
                {
                    // consider is the filter state of the current call: "." is undecided (no
                    // filter has run), "1" is matched and "0" is rejected. Each "--start" resets
                    // it to ".".
                    var consider = ".";
                    var singleCallContent = string.Empty;

                    foreach (var line in allLinesFromFile)
                    {
                        if (line.StartsWith("--start"))
                        {
                            consider = ".";

                            // singleCallContent collects the raw lines of the current call so that
                            // a kept call can be copied whole into sb.
                            singleCallContent = line + NewLine; ;

                            try
                            {
                                // Takes the text after the first eight characters ("--start" plus
                                // one separator). A bare "--start" line is shorter, so Substring
                                // throws and cmdStart keeps the previous call's value.
                                cmdStart = line.Substring(8);
                            }
                            catch
                            {
                            }

                            continue;
                        }

                        if (line.StartsWith("--stop"))
                        {
                            singleCallContent = singleCallContent + line + NewLine;

                            // With #ONLY_USEFULL_CMDS; in the directives, a call that isn't
                            // already rejected is dropped when its command contains any of the
                            // four listed names, and this happens even if a filter matched it.
                            if ((consider.ContainsAny([".", "1"])) &&
                                (param.Contains("#ONLY_USEFULL_CMDS;")) &&
                                (cmd.ContainsAny([
                                                     "GET_LANG_BY_IP", "LOAD_BASIC_PARAMS_CACHE",
                                                     "LOAD_BASIC_PARAMS", "GET_PAGE_SCRIPT"
                                                 ])))
                            {
                                consider = "0";
                            }

                            if (consider.ContainsAny([".", "1"]))
                            {
                                // Raw call text is collected only when at least one filter
                                // directive is set. With no filters every call is kept, but only
                                // the table rows and grouped counts are produced.
                                if ((!string.IsNullOrEmpty(cond)) ||
                                    (!string.IsNullOrEmpty(condResult)) ||
                                    (!string.IsNullOrEmpty(contains)) ||
                                    (!string.IsNullOrEmpty(containsResult)) ||
                                    (!string.IsNullOrEmpty(containsLog)))
                                {
                                    sb.Append(singleCallContent);
                                    sb.Append(NewLine);
                                }

                                try
                                {
                                    contentTable.Append(cmd + ";" + cmdStart + ";");
                                    // The end time is the text from index 7 (after "--stop" and
                                    // one separator) up to the first comma, and the duration is
                                    // the text 10 characters past "duration:". For example,
                                    // "--stop 10:00:01, duration: 120" gives end "10:00:01" and
                                    // duration "120".
                                    contentTable.Append(line.Substring(7, line.IndexOf(",") - 7) + ";");
                                    contentTable.Append(line.Substring(line.IndexOf("duration:") + 10) + ";");
                                    contentTable.Append(NewLine);

                                    // Counts and durations are summed per command and averaged
                                    // later as Duration / Cnt. For example, two LOGIN calls of 100
                                    // and 300 give Cnt 2, Duration 400 and an average of 200.
                                    if (resultGrouped.ContainsKey(cmd))
                                    {
                                        resultGrouped[cmd].Cnt++;
                                        resultGrouped[cmd].Duration +=
                                            MyUtility.StringToNumeric(line.Substring(line.IndexOf("duration:") + 10));
                                    }
                                    else
                                    {
                                        resultGrouped.Add(cmd,
                                                          new CmdResult()
                                                              {
                                                                  Command = cmd, Cnt = 1,
                                                                  Duration = MyUtility.StringToNumeric(
                                                                      line.Substring(line.IndexOf("duration:") + 10))
                                                              });
                                    }
                                }
                                catch
                                {
                                }
                            }
                        }
                        else
                        {
                            // A "source" line holds XML after its first seven characters. Its
                            // "command" element sets cmd for the call, and the source filters run
                            // only if an earlier line has not already matched.
                            if (line.StartsWith("source"))
                            {
                                singleCallContent = singleCallContent + line + NewLine;

                                try
                                {
                                    element.LoadXml(line.Substring(7));

                                    cmd = element.DocumentElement.GetStringXmlValue("command")!;

                                    if (consider != "1")
                                    {
                                        // SOURCE_COND takes precedence: when it is set,
                                        // SOURCE_CONTAINS is ignored for source lines. The call is
                                        // first marked rejected and turns to matched only when the
                                        // condition yields a value.
                                        if (!string.IsNullOrEmpty(cond))
                                        {
                                            consider = "0";

                                            if (string.IsNullOrEmpty(element.GetStringXmlValueXml(cond)))
                                            {
                                                continue;
                                            }
                                            else
                                            {
                                                consider = "1";
                                            }
                                        }
                                        else
                                        {
                                            // The substring filters test the whole raw line,
                                            // "source" prefix included, so a LOG_CONTAINS value
                                            // can match the prefix text as well.
                                            if ((!string.IsNullOrEmpty(contains) || (!string.IsNullOrEmpty(containsLog))))
                                            {
                                                consider = "0";

                                                if ((!string.IsNullOrEmpty(contains) && (line.Contains(contains))) ||
                                                    (!string.IsNullOrEmpty(containsLog) && line.Contains(containsLog)))
                                                {
                                                    consider = "1";
                                                }
                                            }
                                        }
                                    }

                                    continue;
                                }
                                catch
                                {
                                    continue;
                                }
                            }

                            // A line starting with "<" is a bare XML request. It gets the same
                            // filter logic as a "source" line, but it is parsed, and cmd is
                            // updated, only while the call has not matched.
                            if (line.StartsWith("<"))
                            {
                                singleCallContent = singleCallContent + line + NewLine;

                                if (consider != "1")
                                {
                                    try
                                    {
                                        element.LoadXml(line);

                                        cmd = element.DocumentElement.GetStringXmlValue("command")!;

                                        if (!string.IsNullOrEmpty(cond))
                                        {
                                            consider = "0";

                                            if (string.IsNullOrEmpty(element.GetStringXmlValueXml(cond)))
                                            {
                                                continue;
                                            }
                                            else
                                            {
                                                consider = "1";
                                            }
                                        }
                                        else
                                        {
                                            if ((!string.IsNullOrEmpty(contains) || (!string.IsNullOrEmpty(containsLog))))
                                            {
                                                consider = "0";

                                                if ((!string.IsNullOrEmpty(contains) && (line.Contains(contains))) ||
                                                    (!string.IsNullOrEmpty(containsLog) && line.Contains(containsLog)))
                                                {
                                                    consider = "1";
                                                }
                                            }
                                        }
                                    }
                                    catch
                                    {
                                        continue;
                                    }
                                }

                                continue;
                            }
                            else
                            {
                                // Every other line counts as a result line. Since each check first
                                // tests consider != "1", a match on any line keeps the call and no
                                // later line can undo it, while a source rejection ("0") can still
                                // be turned into a match by a result line.
                                singleCallContent = singleCallContent + line + NewLine;

                                if (consider != "1")
                                {
                                    if (!string.IsNullOrEmpty(condResult))
                                    {
                                        try
                                        {
                                            // RESULT_COND expects XML after the first seven
                                            // characters. A line that fails to parse leaves
                                            // consider unchanged, because the rejection is set
                                            // only after LoadXml succeeds.
                                            element.LoadXml(line.Substring(7));

                                            consider = "0";

                                            if (!string.IsNullOrEmpty(element.GetStringXmlValueXml(condResult)))
                                            {
                                                consider = "1";
                                            }

                                            continue;
                                        }
                                        catch
                                        {
                                            continue;
                                        }
                                    }
                                    else
                                    {
                                        if ((!string.IsNullOrEmpty(containsResult) || (!string.IsNullOrEmpty(containsLog))))
                                        {
                                            consider = "0";

                                            if ((!string.IsNullOrEmpty(containsResult) && (line.Contains(containsResult))) ||
                                                (!string.IsNullOrEmpty(containsLog) && line.Contains(containsLog)))
                                            {
                                                consider = "1";
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                // The table is written only if at least one call was kept and its start line was
                // parsed.
                if (!string.IsNullOrEmpty(contentTable.ToString()))
                {
                    var head = "Command;Start;End;Duration;" + NewLine;

                    // With one entry the table, under its header, becomes the source editor text.
                    // With several, each entry adds a short note to the source text and gets its
                    // own CSV file, which OpenFile opens.
                    if (all.Count == 1)
                    {
                        var table = head + contentTable.ToString();

                        _EditorSource = table;
                        _EditorResult = sb.ToString();
                    }
                    else
                    {
                        _EditorSource = _EditorSource + "File: " + one.Key + " has been analyzed." + NewLine;

                        await File.WriteAllTextAsync(fileTemp + ".csv",
                                                     head + contentTable.ToString());

                        OpenFile(fileTemp + ".csv", false);
                    }
                }

                // Builds the per-command summary, where the average is the summed duration divided
                // by the count.
                if (resultGrouped.Count > 0)
                {
                    var head = "Command;Counts;Avg.duration;" + NewLine;

                    foreach (var res in resultGrouped.Values)
                    {
                        head += $"{res.Command};{res.Cnt};{(res.Duration / res.Cnt)}" + NewLine;
                    }

                    // For a single entry the summary replaces the result text. The check on sb
                    // below then runs, so when filters collected raw calls, those raw calls are
                    // what the result editor finally shows.
                    if (all.Count == 1)
                    {
                        var grouped = head;

                        _EditorResult = grouped;
                    }
                    else
                    {
                        _EditorSource = _EditorSource + "File: " + one.Key + " has been analyzed." + NewLine;

                        // The *_grouped.csv file holds the summary header and lines, followed by
                        // the per-call table rows.
                        await File.WriteAllTextAsync(fileTemp + "_grouped.csv",
                                             head + contentTable.ToString());

                        OpenFile(fileTemp + "_grouped.csv", false);
                    }
                }
                
                // Across several entries each one with kept calls overwrites this, so the last
                // such entry's raw calls are what remain.
                if (sb.Length > 0)
                {
                    _EditorResult = sb.ToString();
                }
            }
        }
        catch (Exception ex)
        {
            // Any exception replaces the result text with its details, while the source text keeps
            // whatever was gathered before it.
            _EditorResult = ex.ToString();
        }

        // The editors are Avalonia controls and must be set on the UI thread, which is why the
        // results are posted through the dispatcher.
        await Dispatcher.UIThread.InvokeAsync(() =>
                                              {
                                                  EditorSource.Editor.Text = _EditorSource;
                                                  EditorResult.Editor.Text = _EditorResult;
                                              });
    }

    /// <summary>
    /// Handles the terminal ping-log button with the same pattern as the command-log handler:
    /// directives are read on the UI thread, one .log or .zip file is chosen, and the analysis is
    /// started while the modal WorkingDialog is shown.
    /// </summary>
    private async void AnalyzeTaltatiaAgentTermCmdBtnClick(object? sender, RoutedEventArgs e)
    {
        var param = EditorSourceDirectives.Editor.Text;

        var parentWindow = this.FindAncestorOfType<Window>();

        var ofd = new OpenFileDialog()
        {
            Title = "Vybrat soubor/y k analýze",
            AllowMultiple =
                false,
            Filters = new List<FileDialogFilter>()
            {
                new ()
                {
                    Name =
                        "Taltatia.Agent.MELTETIX.Term.HttpServer log files (*.log, *.zip)",
                    Extensions = { "log", "zip" }
                }
            }
        };

        var res = await ofd.ShowAsync(parentWindow!);
        if (res != null && res.Length > 0)
        {
            var path = res[0];

            var dialog = new WorkingDialog()
            {
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
            };

            var stopwatch = Stopwatch.StartNew();
            _ = Task.Run(async () => await AnalyzeTaltatiaAgentTerm(dialog.TokenSource.Token, path, param));

            await dialog.ShowDialog(parentWindow!);
        }
    }
    /// <summary>
    /// Merges the lines of every entry in the order the entries are enumerated, then tracks the
    /// last ping time for each terminal. A gap between consecutive pings that reaches the threshold
    /// adds a line with the terminal, both times and the gap in minutes, and the result editor gets
    /// these lines.
    /// </summary>
    private async Task AnalyzeTaltatiaAgentTerm(CancellationToken token, string ofdFileName, string param)
    {
        var _EditorSource = string.Empty;
        var _EditorResult = string.Empty;

        try
        {
            IDictionary<string, byte[]> all = new ConcurrentDictionary<string, byte[]>();

            if (ofdFileName.EndsWith(".zip"))
            {
                all =
                    MyUtility.UnZipFileToFiles((await File.ReadAllBytesAsync(ofdFileName)));
            }
            else
            {
                all.Add(ofdFileName, await File.ReadAllBytesAsync(ofdFileName));
            }

            // PING is an interval compared against TotalMilliseconds. A value of 0, which includes
            // a missing PING directive when StringToInt returns 0 for it, falls back to 300. A
            // 5000 ms margin is then added, so the default threshold is 5300 ms and PING=60000
            // gives 65000 ms.
            int cmdPing = param.GetDirective("PING").StringToInt();

            if (cmdPing == 0)
            {
                cmdPing = 300;
            }

            cmdPing = cmdPing + 5000;

            var allLinesFromFiles = new List<string>();

            foreach (var one in all)
            {
                var fileTemp = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
                await File.WriteAllBytesAsync(fileTemp, one.Value);

                var allLinesFromFile =
                    (await File.ReadAllLinesAsync(fileTemp));

                allLinesFromFiles.AddRange(allLinesFromFile);
            }

            IDictionary<string, DateTime> terminals = new ConcurrentDictionary<string, DateTime>();
            int lnPing = 0;

            StringBuilder stringBuilderNotActiveTerminals = new StringBuilder();

            foreach (var line in allLinesFromFiles)
            {
                if (line.Contains("Request:ping from"))
                {
                    // The terminal name starts 18 characters after "Request:ping from" (17
                    // characters plus one space) and runs up to the next space. A name with no
                    // space after it makes Substring throw, which ends the analysis with the
                    // exception text.
                    string pingFrom = line.Substring(line.IndexOf("Request:ping from") + 18);
                    pingFrom = pingFrom.Substring(0, pingFrom.IndexOf(" "));

                    // The first 24 characters of the line are taken as the ping timestamp and
                    // converted with StringToDateTime.
                    string dt = line.Left(24);

                    if (terminals.ContainsKey(pingFrom))
                    {
                        // Any gap between consecutive pings of at least the PING interval plus the
                        // margin is reported, together with its length in minutes.
                        if ((dt.StringToDateTime() - terminals[pingFrom]).TotalMilliseconds >= cmdPing)
                        {
                            // lnPing counts how many gaps have been reported.
                            lnPing++;

                            stringBuilderNotActiveTerminals.AppendLine($"{pingFrom} - {terminals[pingFrom].ToString("dd.MM.yyyy HH:mm")} - {dt.StringToDateTime().ToString("dd.MM.yyyy HH:mm")} ... total: {((dt.StringToDateTime() - terminals[pingFrom]).TotalMinutes).ToString()} minutes");
                        }

                        // The last-seen time is updated on every ping, so each gap is measured
                        // only between consecutive pings. For example, with the default threshold,
                        // pings at 10:00:00 and 10:00:06 give 6000 ms, which is reported as 0.1
                        // minutes.
                        terminals[pingFrom] = dt.StringToDateTime();
                    }
                    else
                    {
                        // A terminal's first ping only records its time, so nothing can be
                        // reported before its second ping.
                        terminals.Add(pingFrom, dt.StringToDateTime());
                    }
                }
            }

            _EditorResult += stringBuilderNotActiveTerminals.ToString();
        }
        catch (Exception ex)
        {
            _EditorResult = ex.ToString();
        }

        await Dispatcher.UIThread.InvokeAsync(() =>
                                              {
                                                  EditorSource.Editor.Text = _EditorSource;
                                                  EditorResult.Editor.Text = _EditorResult;
                                              });
    }

    /// <summary>
    /// Converts the chosen .xlsx file to text with ";" as the separator and shows it in the result
    /// editor. Any failure is shown there as the exception text.
    /// </summary>
    private async void ConvertExcelToCSVBtnClick(object? sender, RoutedEventArgs e)
    {
        try
        {
            var ofd = new OpenFileDialog()
            {
                Title = "Vybrat soubor k převodu do CSV",
                AllowMultiple =
                    false,
                Filters = new List<FileDialogFilter>()
                {
                    new ()
                        { Name = "Excel", Extensions = { "xlsx"} }
                }
            };

            // The dialog needs a Window owner, so when the view is not hosted directly in a Window
            // the click does nothing.
            if (this.VisualRoot is Window window)
            {
                var res = await ofd.ShowAsync(window);
                if (res != null && res.Length > 0)
                {
                    var tempFile = res[0];
                    EditorResult.Editor.Text = LocalUtils.ExcelToCsv(tempFile, ";");
                }
            }
        }
        catch (Exception ex)
        {
            EditorResult.Editor.Text = ex.ToString();
        }
    }

    /// <summary>
    /// Converts the chosen .xlsx file with LocalUtils.ExcelToXml and shows the returned text in the
    /// result editor, or the exception text if the conversion fails.
    /// </summary>
    private async void ConvertExcelToXMLBtnClick(object? sender, RoutedEventArgs e)
    {
        try
        {
            var ofd = new OpenFileDialog()
            {
                Title = "Vybrat soubor k převodu do Xml",
                AllowMultiple =
                    false,
                Filters = new List<FileDialogFilter>()
                {
                    new ()
                        { Name = "Excel", Extensions = { "xlsx"} }
                }
            };

            if (this.VisualRoot is Window window)
            {
                var res = await ofd.ShowAsync(window);
                if (res != null && res.Length > 0)
                {
                    var tempFile = res[0];
                    EditorResult.Editor.Text = LocalUtils.ExcelToXml(tempFile);
                }
            }
        }
        catch (Exception ex)
        {
            EditorResult.Editor.Text = ex.ToString();
        }
    }

    /// <summary>
    /// Reads the whole chosen file into memory, passes the bytes to LocalUtils.UploadData and shows
    /// whatever that returns in the result editor.
    /// </summary>
    private async void UploadImageToServerBtnClick(object? sender, RoutedEventArgs e)
    {
        try
        {
            var ofd = new OpenFileDialog()
            {
                Title = "Vybrat soubor k uploadu na server",
                AllowMultiple =
                    false,
                Filters = new List<FileDialogFilter>()
                {
                    new ()
                    {
                        Name =
                            "Vše",
                        Extensions = { "*" }
                    }
                }
            };

            if (this.VisualRoot is Window window)
            {
                var res = await ofd.ShowAsync(window);
                if (res != null && res.Length > 0)
                {
                    var tempFile = res[0];
                    byte[] fileByteArrayData = await File.ReadAllBytesAsync(tempFile);
                    EditorResult.Editor.Text = LocalUtils.UploadData(fileByteArrayData);
                }
            }
        }
        catch (Exception ex)
        {
            EditorResult.Editor.Text = ex.ToString();
        }
    }

    /// <summary>
    /// Saves the editors' current state under the "ActState" key first, then exports that key to
    /// the chosen file. If the key does not exist after saving, no file is written.
    /// </summary>
    private async void SaveAllAsBtn_OnClick(object? sender, RoutedEventArgs e)
    {
        var sfd = new SaveFileDialog
        {
            Title = "Ulož definici volání",
            InitialFileName = "call.json",
            Filters = new List<FileDialogFilter>
            {
                new FileDialogFilter { Name = "JSON files", Extensions = { "json" } }
            }
        };

        if (this.VisualRoot is Window win)
        {
            var filePath = await sfd.ShowAsync(win);

            if (filePath is not null)
            {
                SaveActState();

                if (SecureStorageHelper.Exists("ActState"))
                {
                    SecureStorageHelper.ExportKeyToFile("ActState", filePath);
                }
            }
        }
    }

    /// <summary>
    /// Imports a saved call definition into "ActState" and then overwrites the stored selected ids
    /// with the current tree selection. As a result, LoadActState(true) applies the loaded
    /// definition to the node selected now, not the one it was saved from.
    /// </summary>
    private async void OpenCallBtn_OnClick(object? sender, RoutedEventArgs e)
    {
        try
        {
            var ofd = new OpenFileDialog()
            {
                Title = "Vybrat definici volání",
                AllowMultiple =
                    false,
                Filters = new List<FileDialogFilter>()
                {
                    new ()
                    {
                        Name =
                            "JSON files",
                        Extensions = { "json" }
                    }
                }
            };

            if (this.VisualRoot is Window window)
            {
                var res = await ofd.ShowAsync(window);
                if (res != null && res.Length > 0)
                {
                    var filePath = res[0];

                    SecureStorageHelper.ImportKeyFromFile("ActState", filePath);
                    SecureStorageHelper.Edit("ActState", "ActMainTreeSelectedId", MainTreeSelectedId);
                    SecureStorageHelper.Edit("ActState", "ActMainTreeSelectedParentId", MainTreeSelectedParentId);

                    LoadActState(true);
                }
            }
        }
        catch (Exception ex)
        {
            EditorResult.Editor.Text = ex.ToString();
        }
    }

    /// <summary>
    /// Runs FormatCode on all four editors: source, result and both directive panes.
    /// </summary>
    private void FormatBtn_OnClick(object? sender, RoutedEventArgs e)
    {
        EditorSource.FormatCode();
        EditorResult.FormatCode();
        EditorSourceDirectives.FormatCode();
        EditorResultDirectives.FormatCode();
    }
    /// <summary>
    /// Replaces the METHOD directive. Any existing one is removed from both the directive editor
    /// and the source editor, and the new one is prepended to the directives in upper case; for
    /// example, choosing "Post" adds "#METHOD=POST;".
    /// </summary>
    private void OnMethodSelected(object sender, SelectionChangedEventArgs e)
    {
        if (sender is ComboBox combo &&
            combo.SelectedItem is TextBlock selected)
        {
            string methodValue = selected.Text;

            string text = EditorSourceDirectives.Editor.Text;

            if (text.Contains("#METHOD"))
            {
                text = LocalUtils.RemoveDirective(text, "METHOD");
                EditorSourceDirectives.Editor.Text = text;
            }

            text = EditorSource.Editor.Text;

            if (text.Contains("#METHOD"))
            {
                text = LocalUtils.RemoveDirective(text, "METHOD");
                EditorSource.Editor.Text = text;
            }

            EditorSourceDirectives.Editor.Text = "#METHOD=" + methodValue.ToUpper() + ";" + EditorSourceDirectives.Editor.Text;
        }
    }

    /// <summary>
    /// Opens the history of the selected tree node. When an item is opened from the history window,
    /// its CmdDef replaces the directives and its Json replaces the source body.
    /// </summary>
    private async void ShowHistoryBtn_OnClick(object? sender, RoutedEventArgs e)
    {
        var parentWindow = this.FindAncestorOfType<Window>();

        var dlg = new HistoryWindow(MainTreeSelectedId!)
        {
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };

        dlg.OpenRequested += (_, item) =>
                             {
                                 EditorSourceDirectives.Editor.Text = item.CmdDef;
                                 EditorSource.Editor.Text = item.Json;
                             };
        await dlg.ShowDialog(parentWindow!);
    }

    /// <summary>
    /// Opens the export window for the selected tree node as a modal dialog centred on this view's
    /// window.
    /// </summary>
    private async void CreateTestProjectBtnClick(object sender, RoutedEventArgs e)
    {
        var parentWindow = this.GetVisualRoot() as Window;

        // Open the export window
        var exportWindow = new ExportWindow(MainTreeSelectedId)
                           {
                               WindowStartupLocation = WindowStartupLocation.CenterOwner
                           };

        await exportWindow.ShowDialog(parentWindow!);
    }

    /// <summary>
    /// The PIN is valid for the current clock hour. from is the current time cut down to the whole
    /// hour, and until is one minute before the next hour, so at 14:37 the message shows 14:00 to
    /// 14:59.
    /// </summary>
    private void AttTermPinCreateBtnClick(object sender, RoutedEventArgs e)
    {
        var from = (MyUtility.StringToDateTime(DateTime.Now.ToString("dd.MM.yyyy HH:00")));
        var until = from.AddHours(1).AddMinutes(-1);
        var pin = PinHelper.MakePin();

        LocalUtils.MessageBox("PIN pro docházkový terminál", "PIN: " + pin + Environment.NewLine
                                                                 + "Platnost: " + from.ToString("dd.MM.yyyy") + ", od: " + from.ToString("HH:mm") + " do: " + until.ToString("HH.mm"),
                              ButtonEnum.Ok,
                              icon: Icon.Plus);
    }

    // Exporter: flatten tree & load history per CallId
    public static async Task<ExportResult> BuildExportAsync(
        IEnumerable<CallTreeItem> items,
        Func<string, Task<List<HistoryCallItem>>> historyFor,
        Action<int, int>? progress = null)
    {
        // --- 1) Index items by Id for fast lookups
        var list = items.ToList();
        // ToDictionary throws on duplicate Ids, so every item Id must be unique for the export to
        // run.
        var byId = list.ToDictionary(i => i.Id, i => i);

        // --- 2) Project roots = top-level without ParentId (sorted by Name)
        var roots = list
                     .Where(i => string.IsNullOrEmpty(i.ParentId))
                     .OrderBy(i => i.Name, StringComparer.CurrentCultureIgnoreCase)
                     .ToList();

        // Projects keyed by their own Id for quick child assignment
        var projects = roots.ToDictionary(
                                          r => r.Id,
                                          r => new ExportProject { Id = r.Id, Name = r.Name });

        // --- 3) All non-root items become flat calls in their project
        var calls = list.Where(i => !string.IsNullOrEmpty(i.ParentId)).ToList();

        // done counts every processed non-root item, orphans included, while history sums the
        // number of history entries exported.
        int done = 0;
        int history = 0;

        foreach (var node in calls)
        {
            // Resolve top-most ancestor to assign the call to the correct project
            var projectId = GetTopAncestorId(node, byId);
            // When the ancestor chain breaks, GetTopAncestorId returns a node that still has a
            // ParentId. That node is not a project key, so the call is treated as an orphan here.
            if (projectId is null || !projects.TryGetValue(projectId, out var project))
            {
                // Orphans (no resolvable root project) are skipped.
                done++;
                continue;
            }

            // Map CallTreeItem -> ExportCall (flat).
            var exportCall = new ExportCall
                             {
                                 Id = node.Id,
                                 Name = node.Name,
                                 Timeout = node.Timeout,
                                 SourceDirs = node.SourceDirs,
                                 SourceBody = node.SourceBody,
                                 ResultDirs = node.ResultDirs,
                                 ResultBody = node.ResultBody,

                           Status = node.Status,
                                 Duration = node.Duration,
                                 Length = node.Length,

                                 // Load history for this call
                                 History = await historyFor(node.Id)
                             };
            // History is loaded one call at a time, since each historyFor call is awaited before
            // the next item is processed.
            history += exportCall.History.Count;

            // Calls are added to their project in the order of the input list. Root projects
            // without any calls still appear in the export.
            project.Calls.Add(exportCall);

            // Progress is reported only for calls that were added. Because orphans still advance
            // done, the next report jumps past them, and the final count reaches calls.Count only
            // when the last item is not an orphan.
            progress?.Invoke(++done, calls.Count);
        }

        // --- 4) Serialize the export file with its projects
        var exportArray = new ExportFile
                          {
                              ExportedAt = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'"),
                              Projects = projects.Values.ToList()
                          };

        var json = JsonSerializer.Serialize(exportArray, new JsonSerializerOptions
                                                         {
                                                             WriteIndented = true,
                                                             Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
                                                             DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
                                                         });

        // Returns the JSON together with the number of projects, the total number of calls across
        // them, and the total number of history entries.
        return new ExportResult(json, projects.Count, projects.Values.Sum(p => p.Calls.Count), history);

        // --- Helpers
        static string? GetTopAncestorId(CallTreeItem node, Dictionary<string, CallTreeItem> byId)
        {
            // Walks up ParentId links starting from the call itself. The loop ends at a node
            // without a parent or at a parent Id that is not in the index.
            var current = node;
            // climb until ParentId is null/empty OR parent is missing (broken tree)
            while (!string.IsNullOrEmpty(current.ParentId))
            {
                if (!byId.TryGetValue(current.ParentId!, out var parent))
                    break; // parent not found in index—use current as top (edge case)
                current = parent;
            }

            // if current.ParentId is null/empty -> it's the true root (project)
            return current.Id;
        }
    }

}

using System.Xml.Linq;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using ClosedXML.Excel;
using MELTETIX.SimpleTestGUI.Utilities;
using MELTETIX.SimpleTestGUI.ViewModels;
using MELTETIX.SimpleTestGUI.Views;
using SoltaVo.Standard;

namespace MELTETIX.SimpleTestGUI.Tests;

/// <summary>One test per job of the program, through its own views and view models.</summary>
[Collection("app")]
public class JobTests
{
    [AvaloniaFact]
    public void MainWindow_NavigationSwitchesPages()
    {
        var vm = new MainWindowViewModel(false);
        var window = new MainWindow { DataContext = vm };
        window.Show();
        // Runs the queued UI work so the window's template and bindings exist before controls are
        // looked up by name.
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        Assert.Equal(6, window.FindControl<ListBox>("MainListBox").ItemCount);
        Assert.IsType<HomePageViewModel>(vm.CurrentPage);
        vm.SelectedListItem = vm.ListItems.First(i => i.ModelType == typeof(SettingsPageViewModel));
        Assert.IsType<SettingsPageViewModel>(vm.CurrentPage);
        vm.SelectedListItem = vm.ListItems.First(i => i.ModelType == typeof(XsltTransformationViewModel));
        // Selecting the XSLT entry must put the matching view, not only its view model, into the
        // main content presenter.
        Assert.IsType<XsltTransformationView>(window.FindControl<ContentControl>("MainContent").Presenter.Child);
        // With true, the main view model opens on the editor page instead of the home page.
        Assert.IsType<EditorPageViewModel>(new MainWindowViewModel(true).CurrentPage);
        window.Close();
    }

    [AvaloniaFact]
    public void Login_ThroughGoogleStandIn_StoresSignedInUser()
    {
        // Removing the saved user first means the wait below can only end through this sign-in,
        // not through one left by an earlier test.
        SecureStorageHelper.Delete("user");
        Assert.False(LocalUtils.IsLogged());
        var view = new LoginPageView();
        var window = Ui.Show(view);
        Ui.Click(view.GoogleLoginButton);
        Ui.WaitUntil(LocalUtils.IsLogged);
        Assert.True(SecureStorageHelper.TryLoad<dynamic>("user", out var user));
        Assert.Equal("Test User", (string)user.Name);
        window.Close();
    }

    [AvaloniaFact]
    public void CallTree_CreateProjectCallDuplicateRenameDelete()
    {
        Ui.SignIn();
        // Removing ActState makes the page start without a state saved by an earlier test.
        SecureStorageHelper.Delete("ActState");
        var page = new HomePageView();
        // The wait relies on the page replacing MainTreeItems with a new collection once the tree
        // has loaded, so comparing references tells when loading is done.
        var notLoaded = page.MainTreeItems;
        var window = Ui.Show(page);
        Ui.WaitUntil(() => page.MainTreeItems != notLoaded);

        var project = "Projekt " + Guid.NewGuid().ToString("N")[..6];
        var create = Ui.Call<Task>(page, "CreateNewProject", project, false);
        Ui.WaitUntil(() => create.IsCompleted && page.MainTreeItems.Any(i => i.Name == project));
        var projectItem = page.MainTreeItems.First(i => i.Name == project);
        Assert.Equal(2, page.MainTreeItems.Count(i => i.Id == projectItem.Id || i.ParentId == projectItem.Id));
        // The project's first call has no body or result yet: selecting it empties those editors.
        page.EditorSource.Editor.Text = "jiné volání";
        page.EditorResult.Editor.Text = "jiná odpověď";
        Ui.Call<object>(page, "SetContent", page.MainTreeItems.First(i => i.ParentId == projectItem.Id));
        Assert.Equal("", page.EditorSource.Editor.Text);
        Assert.Equal("", page.EditorResult.Editor.Text);

        // CreateNewCallFor asks for the new call's name in a dialog, which AnswerNameDialog fills
        // in and confirms.
        Ui.Call<object>(page, "CreateNewCallFor", projectItem.Id);
        Ui.AnswerNameDialog(window, "druhé volání");
        Ui.WaitUntil(() => page.MainTreeItems.Any(i => i.Name == "druhé volání"));
        var call = page.MainTreeItems.First(i => i.Name == "druhé volání");

        Ui.Call<object>(page, "DuplicateCallFrom", call.Id);
        Ui.AnswerNameDialog(window, "kopie");
        Ui.WaitUntil(() => page.MainTreeItems.Any(i => i.Name == "kopie" && i.ParentId == projectItem.Id));

        // Rename through the node's context menu.
        var node = page.MainTree.Items.OfType<TreeViewItem>().First(t => ((CallTreeItem)t.Tag).Id == projectItem.Id)
            .Items.OfType<TreeViewItem>().First(t => ((CallTreeItem)t.Tag).Id == call.Id);
        Ui.Click((MenuItem)node.ContextMenu.Items[0]);
        Ui.AnswerNameDialog(window, "přejmenováno");
        // The wait watches the same CallTreeItem object, so the rename must update that item in
        // place.
        Ui.WaitUntil(() => call.Name == "přejmenováno");

        // The server holds the changes: a fresh page loads the same tree.
        var fresh = new HomePageView();
        var window2 = Ui.Show(fresh);
        Ui.WaitUntil(() => fresh.MainTreeItems.Any(i => i.Name == "přejmenováno") && fresh.MainTreeItems.Any(i => i.Name == "kopie"));
        window2.Close();

        Ui.Call<object>(page, "DeleteCallFrom", call.Id);
        Ui.WaitUntil(() => window.OwnedWindows.Count > 0);
        Ui.Click(window.OwnedWindows[0].GetVisualDescendants().OfType<Button>().First(b => (b.Content as string) == "Yes"));
        Ui.WaitUntil(() => page.MainTreeItems.All(i => i.Id != call.Id));
        window.Close();
    }

    [AvaloniaFact]
    public void SendCall_ShowsStatusTimeSizeAndResponse_AndWritesHistory()
    {
        Ui.SignIn();
        SecureStorageHelper.Delete("ActState");
        var page = new HomePageView();
        var notLoaded = page.MainTreeItems;
        var window = Ui.Show(page);
        Ui.WaitUntil(() => page.MainTreeItems != notLoaded);
        var create = Ui.Call<Task>(page, "CreateNewProject", "Odeslání", false);
        // Creating a project selects its first call, and that call's id is used for the history
        // below.
        Ui.WaitUntil(() => create.IsCompleted && !string.IsNullOrEmpty(page.MainTreeSelectedId));
        var callId = page.MainTreeSelectedId;

        page.EditorSourceDirectives.Editor.Text = "#METHOD=GET;\n#URL=" + TestAppBuilder.BaseUrl + "/files/zst/update.json;";
        page.EditorSource.Editor.Text = "";
        Ui.Click(page.SendBtn);
        // Status, duration and size are filled asynchronously after sending. The status text
        // begins with the HTTP code and the duration ends with "sec".
        Ui.WaitUntil(() => page.ResultStatusCodeInfo.Text?.StartsWith("200") == true && page.ResultDurationInfo.Text?.EndsWith("sec") == true);
        Assert.EndsWith(" kB", page.ResultSizeInfo.Text);
        Assert.Contains("1.0.0.91", page.EditorResult.Editor.Text);
        Assert.Contains("#STATUS=200", page.EditorResultDirectives.Editor.Text);

        // History: listed, searched, loaded into the page and deleted.
        var history = new HistoryCallsWindowModel(callId);
        // The history record may be written after the result appears, so the model is initialized
        // again on each poll until the one record shows up.
        Ui.WaitUntil(() => { var t = history.InitializeAsync(callId); Ui.WaitUntil(() => t.IsCompleted); return history.FilteredItems.Count == 1; });
        // The search matches text in the record, here its URL: "update.json" keeps it, an
        // unrelated text hides it, and an empty text shows all again.
        history.SearchText = "update.json";
        Assert.Single(history.FilteredItems);
        history.SearchText = "nic-takového";
        Assert.Empty(history.FilteredItems);
        history.SearchText = "";
        var item = history.FilteredItems[0];

        // Clearing the directives first makes the wait below prove that
        // ApplyHistoryCallResponseAsync loaded them from the history record.
        page.EditorSourceDirectives.Editor.Text = "";
        var get = HttpApiClientHelper.SendRequestAsync("call/history/get-item?int_id=" + item.IntId, HttpMethod.Get, null);
        Ui.WaitUntil(() => get.IsCompleted);
        Ui.Call<Task>(page, "ApplyHistoryCallResponseAsync", get.Result);
        Ui.WaitUntil(() => page.EditorSourceDirectives.Editor.Text.Contains("update.json"));

        history.DeleteItem(item);
        Ui.WaitUntil(() => history.FilteredItems.Count == 0);
        var again = new HistoryCallsWindowModel(callId);
        var load = again.InitializeAsync(callId);
        Ui.WaitUntil(() => load.IsCompleted);
        Assert.Empty(again.FilteredItems);
        window.Close();
    }

    [AvaloniaFact]
    public void TextTools_XmlToJson_HexBase64_Swap()
    {
        var page = new HomePageView();
        var window = Ui.Show(page);
        page.EditorSource.Editor.Text = "<a><b>1</b></a>";
        Ui.Click(page.XmlToJsonBtn);
        // The same button converts XML to JSON and, given JSON, back to XML.
        Assert.Contains("\"b\"", page.EditorResult.Editor.Text);

        page.EditorSource.Editor.Text = "{\"b\":\"1\"}";
        Ui.Click(page.XmlToJsonBtn);
        Assert.Contains("<b>1</b>", page.EditorResult.Editor.Text);

        page.EditorSource.Editor.Text = "AB!";
        page.EditorResult.Editor.Text = "";
        Ui.Click(page.HexaBase64Btn);
        // The first click gives the hexadecimal of the bytes 0x41 0x42 0x21. The second gives
        // Base64 of the same bytes: the groups 010000 010100 001000 100001 are 16, 20, 8 and 33,
        // that is QUIh.
        Assert.Equal("414221", page.EditorResult.Editor.Text);
        Ui.Click(page.HexaBase64Btn);
        Assert.Equal("QUIh", page.EditorResult.Editor.Text);

        Ui.Click(page.SwitchBtn);
        Assert.Equal("QUIh", page.EditorSource.Editor.Text);
        Assert.Equal("AB!", page.EditorResult.Editor.Text);
        window.Close();
    }

    [Fact]
    public void FileTools_MergePdfs_PdfToText_ExcelToCsvAndXml()
    {
        // A fresh temporary folder holds all the files and is deleted with them in finally.
        var dir = Directory.CreateTempSubdirectory("meltetix-files").FullName;
        try
        {
            // Builds two one-page PDFs, 0.pdf and 1.pdf, whose pages show "Strana 0" and "Strana
            // 1".
            var pdfs = new[] { "první", "druhá" }.Select((text, i) =>
            {
                var path = Path.Combine(dir, i + ".pdf");
                using var doc = new PdfSharpCore.Pdf.PdfDocument();
                var gfx = PdfSharpCore.Drawing.XGraphics.FromPdfPage(doc.AddPage());
                gfx.DrawString("Strana " + i, new PdfSharpCore.Drawing.XFont("DejaVu Sans", 12), PdfSharpCore.Drawing.XBrushes.Black, 50, 50);
                doc.Save(path);
                return path;
            }).ToList();
            var merged = Path.Combine(dir, "merged.pdf");
            PdfSharpMerger.MergePdfFiles(pdfs, merged);
            using (var pdf = UglyToad.PdfPig.PdfDocument.Open(merged))
            {
                Assert.Equal(2, pdf.NumberOfPages);
                // Finding the second input's text on page 2 shows that the merge keeps the input
                // order.
                Assert.Contains("Strana 1", pdf.GetPage(2).Text);
            }

            var xlsx = Path.Combine(dir, "data.xlsx");
            using (var wb = new XLWorkbook())
            {
                var ws = wb.Worksheets.Add("Data");
                ws.Cell(1, 1).Value = "name"; ws.Cell(1, 2).Value = "note";
                ws.Cell(2, 1).Value = "a"; ws.Cell(2, 2).Value = "x;y";
                wb.SaveAs(xlsx);
            }
            // Cells are separated by ';', a value holding ';' is quoted, and every row, the last
            // one too, ends with Environment.NewLine.
            Assert.Equal("name;note" + Environment.NewLine + "a;\"x;y\"" + Environment.NewLine, LocalUtils.ExcelToCsv(xlsx));
            var xml = XDocument.Parse(LocalUtils.ExcelToXml(xlsx));
            // Each data row becomes an item element under the root, with child elements named
            // after the header cells.
            Assert.Equal("x;y", xml.Root.Element("item").Element("note").Value);
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }

    [AvaloniaFact]
    public void XsltPage_TransformsValidatesAndEvaluatesXPath()
    {
        var view = new XsltTransformationView();
        var window = Ui.Show(view);
        view.EditorXmlSource.Editor.Text = "<r><i>1</i><i>2</i></r>";
        view.EditorXsltTemplate.Editor.Text = "<xsl:stylesheet version=\"1.0\" xmlns:xsl=\"http://www.w3.org/1999/XSL/Transform\"><xsl:output method=\"text\"/><xsl:template match=\"/\">sum=<xsl:value-of select=\"sum(//i)\"/></xsl:template></xsl:stylesheet>";
        Ui.Click(view.TransformBtn);
        // sum(//i) over 1 and 2 gives 3, written as plain text because of the text output method.
        Assert.Equal("sum=3", view.EditorResult.Editor.Text);
        // Setting an XPath evaluates it without a button press, asynchronously, and lists each
        // matching node on its own line.
        view.XSLTpathNodes.Text = "//i";
        Ui.WaitUntil(() => view.EditorResult.Editor.Text.StartsWith("<i>"));
        Assert.Equal("<i>1</i>" + Environment.NewLine + "<i>2</i>" + Environment.NewLine, view.EditorResult.Editor.Text);
        // An XSD template validates: each message, with its severity, replaces the result.
        view.EditorXmlSource.Editor.Text = "<r><i>x</i><j/></r>";
        view.EditorXsltTemplate.Editor.Text = "<xs:schema xmlns:xs=\"http://www.w3.org/2001/XMLSchema\"><xs:element name=\"r\"><xs:complexType><xs:sequence><xs:element name=\"i\" type=\"xs:int\"/></xs:sequence></xs:complexType></xs:element></xs:schema>";
        Ui.Click(view.TransformBtn);
        var messages = view.EditorResult.Editor.Text.Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
        // Two errors: "x" is not a valid xs:int, and j is not allowed after i in the sequence.
        Assert.Equal(2, messages.Length);
        Assert.All(messages, m => Assert.StartsWith("[Error] ", m));
        window.Close();
    }

    [AvaloniaFact]
    public void PasswordManager_KeepsEntriesInSecureStorage()
    {
        // Starts from empty storage under the view's own key, so exactly one entry is expected
        // later.
        SecureStorageHelper.Delete(PasswordHelperView.StorageKey);
        var view = new PasswordHelperView();
        var window = Ui.Show(view);
        view.EntryName.Text = "server";
        view.EntryLogin.Text = "admin";
        view.EntryPassword.Text = "tajne";
        Ui.Click(view.GetVisualDescendants().OfType<Button>().First(b => (b.Content as string) == "Uložit"));
        window.Close();

        // A new view reads the entries back from secure storage. The storage file must not hold
        // the password as plain text.
        var reopened = new PasswordHelperView();
        var entry = Assert.Single(reopened.EntriesList.ItemsSource.Cast<PasswordHelperView.PasswordEntry>());
        Assert.Equal(("server", "admin", "tajne"), (entry.Name, entry.Login, entry.Password));
        Assert.DoesNotContain("tajne", File.ReadAllText(Path.Combine(TestAppBuilder.TempRoot, "MELTETIX.SimpleTestGUI", "securestorage.dat")));
    }

    [AvaloniaFact]
    public void EditorPage_OpensTheStartFile()
    {
        var file = Path.GetTempFileName();
        try
        {
            File.WriteAllText(file, "{\"a\":1}");
            // FileToOpen must be set before the view is shown. It is reset in finally so later
            // views open no file.
            App.CurrentApp.FileToOpen = file;
            var view = new EditorPageView();
            var window = Ui.Show(view);
            Assert.Contains("\"a\"", view.EditorFile.Editor.Text);
            Assert.Equal(file, view.FilePathText.Text);
            window.Close();
        }
        finally
        {
            App.CurrentApp.FileToOpen = "";
            File.Delete(file);
        }
    }

    [AvaloniaFact]
    public void Settings_ShowsVersionsAndOffersTheUpdate()
    {
        var settings = new SettingsPageViewModel(new MainWindowViewModel(false));
        Ui.WaitUntil(() => settings.RemoteVersion != "");
        Assert.Equal("1.0.0.90", settings.AppVersion);
        Assert.Equal("1.0.0.91", settings.RemoteVersion);
        Assert.True(settings.IsUpdateAvailable);
    }
}

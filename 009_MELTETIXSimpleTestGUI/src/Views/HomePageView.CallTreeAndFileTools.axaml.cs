/*
 * Builds the project and call tree from the in-memory MainTreeItems list, loads a chosen call into
 * the editors, and offers file tools that write their output into the result editor. The rename,
 * create-call, duplicate, delete and new-project actions first send a JSON request through
 * HttpApiClientHelper. On success they update MainTreeItems and MainTreeSelectedId, then call
 * LoadMyTree to rebuild the whole tree. LoadMyTree uses MainTreeSelectedId to pick, load and
 * reveal the current call, so that id must be set before the rebuild. SaveActState follows the
 * call actions. The hex, base64, PDF-text and PDF-merge handlers each pick files through Avalonia
 * file dialogs and report errors in the result editor.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Avalonia.Media;
using MsBox.Avalonia;
using MsBox.Avalonia.Dto;
using MsBox.Avalonia.Enums;
using Newtonsoft.Json.Linq;
using ReactiveUI;
using System.Collections.Generic;
using System.Diagnostics.SymbolStore;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading.Tasks;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Parser.Parts;
using MELTETIX.SimpleTestGUI.Utilities;
using SoltaVo.Standard;

namespace MELTETIX.SimpleTestGUI.Views
{
    public partial class HomePageView : UserControl
    {
        /// <summary>
        /// Rebuilds the TreeView from scratch on every call. It marks the selected item and loads
        /// it, then creates one TreeViewItem per item, attaches children to parents in a second
        /// pass, places items whose ParentId is null at the top level, and expands every ancestor
        /// of the selected item. Building all nodes first means a child can be attached even when
        /// it sorts before its parent. Any exception is only written to the console.
        /// </summary>
        private void LoadMyTree()
        {
            // The indicator is hidden again at the end whether or not the build throws, because
            // the catch does not rethrow.
            TreeLoading.IsVisible = true;
            try
            {
                foreach (var item in MainTreeItems)
                {
                    // Every item's flag is reset here, so exactly the items whose Id equals
                    // MainTreeSelectedId end up selected. If no Id matches, nothing is selected
                    // and the editors keep whatever they showed before.
                    item.IsSelected = item.Id == MainTreeSelectedId;

                    if (item.IsSelected)
                    {
                        // SetContent writes the same id back into MainTreeSelectedId, so the
                        // loop's comparison does not change. If ids were duplicated, the last
                        // match would be the one left in the editors.
                        SetContent(item);

                    }
                }

                // 1. Pomocný slovník pro rychlý přístup k existujícím prvkům
                var itemMap = new Dictionary<string, TreeViewItem>();

                // 2. Nejprve vytvoříme všechny prvky stromu (jen objekty, ještě je nevkládáme)
                foreach (var xitem in MainTreeItems.OrderBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase))
                {
                    // An empty string counts as a root here just like null, which makes the item
                    // bold and gives it the project menu.
                    bool IsRoot = string.IsNullOrEmpty(xitem.ParentId);
                    // Evaluated only for roots, and it relies on the IsSelected flags set by the
                    // loop above, so that loop must run first; a project holding the selected call
                    // is drawn in italics.
                    bool hasSelectedDescendant = IsRoot && LocalUtils.HasSelectedDescendant(xitem.Id, MainTreeItems);
                    var textBlock = new TextBlock
                    {
                        Text = xitem.Name,
                        FontWeight = IsRoot ? FontWeight.Bold : FontWeight.Normal,
                        FontStyle = hasSelectedDescendant ? FontStyle.Italic : FontStyle.Normal,
                        Tag = xitem,
                        Cursor = new Cursor(StandardCursorType.Hand)
                    };

                    // Clicking the text loads that item and immediately runs the format handler
                    // with null sender and args, so that handler must work without them.
                    textBlock.PointerPressed += (s, e) =>
                    {
                        if ((s as TextBlock)?.Tag is CallTreeItem item)
                        {
                            SetContent(item);
                            FormatBtn_OnClick(null, null);
                        }
                    };

                    // The rename entry exists for both projects and calls; the request type below
                    // tells the server which one it is.
                    var renameItem = new MenuItem { Header = "Přejmenovat" };
                    // A null or whitespace answer from the dialog cancels the rename. The local
                    // name and the preview label change before the server is asked, so a server
                    // error leaves the new name in memory, and the tree is still redrawn with it.
                    renameItem.Click += async (_, _) =>
                    {
                        var dialog = new RenameTreeItemDialog
                        {
                            OldName = xitem.Name
                        };
                        // Pokud čekáte na výsledek:
                        var newName = await dialog.ShowDialog<string>(DialogOwner.Resolve(this));
                        if (!string.IsNullOrWhiteSpace(newName))
                        {
                            Console.WriteLine("Přejmenováno na: " + newName);
                            try
                            {
                                // 1. Uprav data v paměti
                                xitem.Name = newName;
                                // 2. Obnovit náhled vpravo
                                CallName.Text = newName;
                                // 3. Poslat na server novy nazev
                                string jdata = JsonSerializer.Serialize(new
                                {
                                    type = (string.IsNullOrEmpty(xitem?.ParentId) ? "proj" : "call"),
                                    id = xitem.Id,
                                    new_name = newName
                                });
                                // The response is read by key; a non-empty "error" value is
                                // treated as failure and shown to the user.
                                var reponse = await HttpApiClientHelper.SendRequestAsync("tree/update", HttpMethod.Post, jdata);
                                if (!string.IsNullOrEmpty(reponse?["error"]?.ToString()))
                                {
                                    await LocalUtils.MessageBox("Chyba", reponse?["error"]?.ToString() ?? "chyba(4)", ButtonEnum.Ok, Icon.Error);
                                }
                                // Runs after the error message too, so the redrawn tree always
                                // shows the locally changed name.
                                LoadMyTree(); // strom bude kompletně překreslen s novým názvem
                            }
                            catch (Exception ex)
                            {
                                await LocalUtils.MessageBox("Chyba", ex?.ToString() ?? "chyba(5)", ButtonEnum.Ok, Icon.Error);
                            }
                        }
                    };

                    // Each handler closes over this iteration's xitem, so the menu acts on the
                    // item it was built for.
                    var duplicateItem = new MenuItem { Header = "Duplikovat položku" };
                    duplicateItem.Click += (_, _) => DuplicateCallFrom(xitem.Id);

                    var deleteItem = new MenuItem { Header = "Smazat položku" };
                    deleteItem.Click += (_, _) => DeleteCallFrom(xitem.Id);

                    var newItem = new MenuItem { Header = "Vytvořit nové volání" };
                    newItem.Click += (_, _) => CreateNewCallFor(xitem.Id);

                    var menu = new ContextMenu();
                    menu.Items.Add(renameItem);
                    menu.Items.Add(new Separator());
                    // Projects only get the create-call action; calls get duplicate and delete.
                    // Rename is added for both.
                    if (IsRoot)
                    {
                        menu.Items.Add(newItem);
                    }
                    else
                    {
                        menu.Items.Add(duplicateItem);
                        menu.Items.Add(deleteItem);
                    }

                    // The CallTreeItem rides in Tag; the child pass, the root filter and the
                    // ancestor walk all cast Tag back to read ParentId and Id.
                    var tViewItem = new TreeViewItem
                    {
                        Header = textBlock,
                        Tag = xitem,
                        IsSelected = xitem.IsSelected,
                        IsExpanded = xitem.IsExpanded,
                        ContextMenu = menu
                    };
                    // The full name is repeated as a tooltip, which helps when a long name is
                    // clipped in the tree.
                    ToolTip.SetTip(tViewItem, xitem.Name);
                    // Keyed by Id; a later item with the same Id replaces the earlier node in the
                    // map.
                    itemMap[xitem.Id] = tViewItem;
                }
                // 3. Vložit podříze
                foreach (var xitem in MainTreeItems.OrderBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase))
                {
                    // Children whose ParentId has no node in the map are never attached, so they
                    // do not appear anywhere in the tree.
                    if (!string.IsNullOrEmpty(xitem.ParentId) && itemMap.TryGetValue(xitem.ParentId, out var parent))
                    {
                        parent.Items?.Add(itemMap[xitem.Id]);
                    }
                }
                // 4. Naplnit TreeView jen kořeny
                if (MainTree.Items != null)
                {
                    // Clearing first stops a second call from showing the roots twice; roots are
                    // added in the order the map yields its values.
                    MainTree.Items.Clear();
                    foreach (var treeViewItem in itemMap.Values.Where(x => ((CallTreeItem)x.Tag).ParentId == null).ToList())
                        MainTree.Items.Add(treeViewItem);
                }
                // If nothing is selected, for example after a delete sets the id to "", the lookup
                // fails and no node is expanded. A null id would make TryGetValue throw, and the
                // catch below would log it.
                if (itemMap.TryGetValue(MainTreeSelectedId, out var selectedItem))
                {
                    selectedItem.IsSelected = true;
                    var parent = LocalUtils.GetParentTreeItem(itemMap, MainTreeItems, MainTreeSelectedId);

                    // Walks up one level at a time, expanding each ancestor so the selected node
                    // is visible, until GetParentTreeItem returns null.
                    while (parent != null)
                    {
                        parent.IsExpanded = true;
                        parent = LocalUtils.GetParentTreeItem(itemMap, MainTreeItems, ((CallTreeItem)parent.Tag).Id);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error loading tree: " + ex.Message);
            }
            // Reached after both the try and the catch paths.
            TreeLoading.IsVisible = false;
        }

        /// <summary>
        /// Loads one call into the form. It records its id and parent id as the current selection,
        /// fills the name and timeout, decodes the four editor texts, then picks the HTTP method in
        /// the combo box from the METHOD directive. The status, duration and size labels come last.
        /// </summary>
        private void SetContent(CallTreeItem clicked)
        {
            MainTreeSelectedParentId = clicked.ParentId;
            MainTreeSelectedId = clicked.Id;
            TimeOut.Text = clicked.Timeout;
            CallName.Text = clicked.Name;
            try
            {
                // Stored text that starts with "SIZE:" is compressed and gets decompressed first.
                // Any other text is used as is, and a null field shows as empty. If this throws,
                // the exception is swallowed and the editor keeps its previous text.
                EditorSourceDirectives.Editor.Text = (clicked.SourceDirs?.StartsWith("SIZE:") == true ? MyUtilitySpecial.DeCompressUTF(clicked.SourceDirs, true) : clicked.SourceDirs ?? "");
            }
            catch
            {
            }
            // Each editor has its own try, so one bad stored value does not stop the others from
            // loading.
            try
            {
                EditorSource.Editor.Text = (clicked.SourceBody?.StartsWith("SIZE:") == true ? MyUtilitySpecial.DeCompressUTF(clicked.SourceBody, true) : clicked.SourceBody ?? "");
            }
            catch
            {
            }

            try
            {
                EditorResultDirectives.Editor.Text = (clicked.ResultDirs?.StartsWith("SIZE:") == true ? MyUtilitySpecial.DeCompressUTF(clicked.ResultDirs, true) : clicked.ResultDirs ?? "");
            }
            catch
            {
            }

            try
            {
                EditorResult.Editor.Text = (clicked.ResultBody?.StartsWith("SIZE:") == true ? MyUtilitySpecial.DeCompressUTF(clicked.ResultBody, true) : clicked.ResultBody ?? "");
            }
            catch
            {
            }

            // The directive is looked up in the source directives followed by the source body, so
            // the search covers both texts together.
            string directive_method = (EditorSourceDirectives.Editor.Text + EditorSource.Editor.Text).GetDirective("METHOD");

            // When the value fails this check, the combo box keeps its previous selection.
            if (directive_method.ContainsAny("GET", "POST", "PUT", "DELETE","KAZAS_SOAP"))
            {
                // Exact matches map GET to 0, POST to 1, PUT to 2 and DELETE to 3. Any other value
                // that passed the check, such as "KAZAS_SOAP", selects index 5. Index 4 is never
                // chosen here.
                MethodComboBox.SelectedIndex = (directive_method == "GET" ? 0 : directive_method == "POST" ? 1 : directive_method == "PUT" ? 2 : directive_method == "DELETE" ? 3 : 5);
            }
            // The metadata strings are shown exactly as stored on the item, with no parsing.
            ResultStatusCodeInfo.Text = clicked.Status;
            ResultDurationInfo.Text = clicked.Duration;
            ResultSizeInfo.Text = clicked.Length;
        }
        /// <summary>
        /// Creates a call under the project whose id is xId; the menu offers this only on roots.
        /// Nothing happens when IsLogged is false or the dialog returns a null or whitespace name.
        /// The tree changes only after the server answers with a new id_call.
        /// </summary>
        private async void CreateNewCallFor(string xId)
        {
            try
            {

                if (IsLogged)
                {
                    var dialog = new CreateNewCallDialog();

                    // protože Window má asynchronní metodu pro vrácení výsledku
                    var result = await dialog.ShowDialog<string>(DialogOwner.Resolve(this));
                    // This is the local fallback name, used below only when the response carries
                    // no call_name.
                    var nazev = (string.IsNullOrEmpty(result?.ToString()) ? "_ new call " : result?.ToString());
                    if (!string.IsNullOrWhiteSpace(result))
                    {
                        // Serializace
                        string jdata = JsonSerializer.Serialize(new { id = xId, new_call_name = result?.ToString() });

                        // Odeslání požadavku na server
                        var response = await HttpApiClientHelper.SendRequestAsync("call/create",HttpMethod.Post,jdata);
                        // On a server error the message is shown and the method returns, leaving
                        // MainTreeItems and the selection unchanged.
                        if (!string.IsNullOrEmpty(response?["error"]?.ToString()))
                        {
                            await LocalUtils.MessageBox("Chyba", response?["error"]?.ToString() ?? "chyba(6)", ButtonEnum.Ok, Icon.Error);
                            return;
                        }
                        // The new item is built from the server's fields, with ParentId set to the
                        // project id that was passed in. Setting MainTreeSelectedId before
                        // LoadMyTree makes the rebuild select it, load it into the editors and
                        // expand its project.
                        if (!string.IsNullOrEmpty(response?["id_call"]?.ToString()))
                        {
                            MainTreeItems.Add(new CallTreeItem { Id = response?["id_call"]?.ToString() ?? "", Name = response?["call_name"]?.ToString() ?? nazev ?? "", ParentId = xId, Timeout = response?["timeout"]?.ToString(), SourceDirs = response?["source_dirs"]?.ToString(), SourceBody = response?["source_body"]?.ToString(), ResultDirs = response?["result_dirs"]?.ToString(), ResultBody = response?["result_body"]?.ToString(), Status = response?["status"]?.ToString(), Duration = response?["duration"]?.ToString(), Length = response?["length"]?.ToString() });
                            MainTreeSelectedId = response?["id_call"]?.ToString() ?? "";
                            LoadMyTree(); // strom bude kompletně překreslen s novým názvem
                            SaveActState();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The method is async void, so this catch is the only place failures surface. The
                // message box call is not awaited.
                LocalUtils.MessageBox("Chyba", ex.Message, ButtonEnum.Ok, Icon.Error);
            }
        }
        //DUPLIKACE VOLÁNI
        private async void DuplicateCallFrom(string xId)
        {
            try
            {
                if (IsLogged)
                {
                    var dialog = new CreateNewCallDialog();

                    // protože Window má asynchronní metodu pro vrácení výsledku
                    var result = await dialog.ShowDialog<string>(DialogOwner.Resolve(this));
                    var nazev = (string.IsNullOrEmpty(result?.ToString()) ? "_ new call " : result?.ToString());
                    if (!string.IsNullOrWhiteSpace(result))
                    {
                        // Serializace
                        string jdata = JsonSerializer.Serialize(new { id = xId, new_call_name = result?.ToString() });

                        // Odeslání požadavku na server
                        var response = await HttpApiClientHelper.SendRequestAsync("call/duplicate",HttpMethod.Post,jdata);
                        if (!string.IsNullOrEmpty(response?["error"]?.ToString()))
                        {
                            await LocalUtils.MessageBox("Chyba", response?["error"]?.ToString() ?? "chyba(7)", ButtonEnum.Ok, Icon.Error);
                            return;
                        }
                        if (!string.IsNullOrEmpty(response?["id_call"]?.ToString()))
                        {
                            // The copy's texts and metadata are taken from the response, not from
                            // the source item in memory.
                            MainTreeItems.Add(new CallTreeItem { Id = response?["id_call"]?.ToString() ?? "", Name = response?["call_name"]?.ToString() ?? nazev ?? "", ParentId = response?["id_proj_zst"]?.ToString(), Timeout = response?["timeout"]?.ToString(), SourceDirs = response?["source_dirs"]?.ToString(), SourceBody = response?["source_body"]?.ToString(), ResultDirs = response?["result_dirs"]?.ToString(), ResultBody = response?["result_body"]?.ToString(), Status = response?["status"]?.ToString(), Duration = response?["duration"]?.ToString(), Length = response?["length"]?.ToString() });
                            MainTreeSelectedId = response?["id_call"]?.ToString() ?? "";
                            LoadMyTree(); // strom bude kompletně překreslen s novým názvem
                            SaveActState();

                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LocalUtils.MessageBox("Chyba", ex.Message, ButtonEnum.Ok, Icon.Error);
            }
        }
        //SMAZÁNÍ VOLÁNI
        private async void DeleteCallFrom(string xId)
        {
            if (IsLogged)
            {
                try
                {
                    var dialog = new CreateNewCallDialog();
                    var msgbox = MessageBoxManager
                    .GetMessageBoxStandard(new MessageBoxStandardParams
                    {
                        ContentTitle = "Smazání záznamu",
                        ContentMessage = "Skutečně chcete smazat záznam?",
                        ButtonDefinitions = ButtonEnum.YesNo,
                        Icon = MsBox.Avalonia.Enums.Icon.Question,
                        WindowStartupLocation = WindowStartupLocation.CenterOwner,
                        CanResize = false,
                        Topmost = true
                    });
                    // protože Window má asynchronní metodu pro vrácení výsledku
                    var dresult = await msgbox.ShowWindowDialogAsync(DialogOwner.Resolve(this));
                    // Any answer other than Yes, including closing the box, leaves everything
                    // unchanged.
                    if (dresult == ButtonResult.Yes)
                    {
                        // Serializace
                        string jdata = JsonSerializer.Serialize(new { id = xId });

                        // Odeslání požadavku na server

                        var response = await HttpApiClientHelper.SendRequestAsync("call/delete", HttpMethod.Delete, jdata);
                        if (!string.IsNullOrEmpty(response?["error"]?.ToString()))
                        {
                            await LocalUtils.MessageBox("Chyba", response?["error"]?.ToString() ?? "chyba(7)", ButtonEnum.Ok, Icon.Error);
                            return;
                        }
                        // Only the first item with this Id is removed, and only from the local
                        // list.
                        MainTreeItems.Remove(MainTreeItems.Where(x => x.Id == xId).FirstOrDefault());

                        // An empty string rather than null keeps the later lookup in LoadMyTree
                        // from throwing.
                        MainTreeSelectedId = "";
                        LoadMyTree(); // strom bude kompletně překreslen s novým názvem
                        SaveActState();
                    }
                }
                catch (Exception ex)
                {
                    LocalUtils.MessageBox("Chyba", ex.Message, ButtonEnum.Ok, Icon.Error);
                }
            }
        }
        /// <summary>
        /// A null or whitespace project name from the dialog cancels. Projects created here always
        /// send the test flag as false.
        /// </summary>
        private async void CreateNewProjectBtnClick(object sender, RoutedEventArgs e)
        {
            var dialog = new CreateNewProjectDialog();

            // protože Window má asynchronní metodu pro vrácení výsledku
            var result = await dialog.ShowDialog<string>(DialogOwner.Resolve(this));

            if (!string.IsNullOrWhiteSpace(result))
            {
                await CreateNewProject(result, false);
            }
        }
        /// <summary>
        /// Sends the project name and the test flag as 1 or 0. From the response it adds the new
        /// project as a root and the server-created first call beneath it, then makes that call
        /// current. Nothing is added unless both the project id and its name come back.
        /// </summary>
        private async Task CreateNewProject(object result, bool Test = false)
        {
            try
            {
                if (IsLogged)
                {

                    // Serializace
                    string jdata = JsonSerializer.Serialize(new { nazev = result?.ToString(), test = (Test == true ? 1 : 0) });

                    // Odeslání požadavku na server
                    var response = await HttpApiClientHelper.SendRequestAsync("proj/create", HttpMethod.Post, jdata);
                    if (!string.IsNullOrEmpty(response?["error"]?.ToString()))
                    {
                        await LocalUtils.MessageBox("Chyba", response?["error"]?.ToString() ?? "chyba(8)", ButtonEnum.Ok, Icon.Error);
                        return;
                    }
                    var id = response?["id_proj_zst"]?.ToString();
                    var nazev = response?["nazev"]?.ToString();
                    var id_call = response?["id_call"]?.ToString();
                    var call_name = response?["call_name"]?.ToString();
                    var source_dirs = response?["source_dirs"]?.ToString();
                    if (!string.IsNullOrEmpty(id) && !string.IsNullOrEmpty(nazev))
                    {
                        MainTreeItems.Add(new CallTreeItem { Id = id, Name = nazev });
                        // The first call gets only its timeout and source directives from the
                        // response; its other texts stay null until loaded elsewhere.
                        MainTreeItems.Add(new CallTreeItem { Id = id_call, Name = call_name, ParentId = id, Timeout = response?["timeout"]?.ToString(), SourceDirs = source_dirs });

                        MainTreeSelectedId = id_call;
                        MainTreeSelectedParentId = id;
                        CallName.Text = call_name;
                        // Timeout, status, duration and size are normalized through StringToInt
                        // before display. LoadMyTree below runs SetContent for the new call, which
                        // refills these fields from the stored item.
                        TimeOut.Text = MyUtility.StringToInt(response?["timeout"]?.ToString()).ToString();
                        EditorSourceDirectives.Editor.Text = source_dirs;
                        ResultStatusCodeInfo.Text = MyUtility.StringToInt(response?["status"]?.ToString()).ToString();
                        ResultDurationInfo.Text = MyUtility.StringToInt(response?["duration"]?.ToString()).ToString();
                        ResultSizeInfo.Text = MyUtility.StringToInt(response?["length"]?.ToString()).ToString();
                        // SaveActState is not called on this path, unlike the call actions.
                        LoadMyTree(); // strom bude kompletně překreslen s novým názvem
                    }
                }
            }
            catch (Exception ex)
            {
                await LocalUtils.MessageBox("Chyba", ex.ToString(), ButtonEnum.Ok, Icon.Error);
            }
        }
        /// <summary>
        /// Reads the whole chosen file into memory and writes its hex text into the result editor.
        /// Nothing happens if the control is not hosted in a Window or the dialog is cancelled.
        /// </summary>
        private async void ConvertFileToHexBtnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                var dlg = new OpenFileDialog
                {
                    Title = "Vybrat soubor k převodu na HEX",
                    AllowMultiple = false,
                    Filters = new List<FileDialogFilter>
                    {
                        new() { Name = "Všechny soubory", Extensions = { "*" } }
                    }
                };
                var owner = this.VisualRoot as Window;
                if (owner != null)
                {
                    var files = await dlg.ShowAsync(owner);
                    if (files != null && files.Length > 0)
                    {
                        var filePath = files[0];
                        // The file is read in one piece, so memory use grows with file size, and
                        // the hex text roughly doubles it.
                        var byteData = await File.ReadAllBytesAsync(filePath);
                        EditorResult.Editor.Text = MyUtility.ByteToHex(byteData);
                    }
                }
            }
            catch (Exception ex)
            {
                // Read or conversion errors replace the result editor's text with the exception
                // details.
                EditorResult.Editor.Text = ex.ToString();
            }
        }
        /// <summary>
        /// Same flow as the hex tool, but the bytes are encoded with standard base64, so every 3
        /// bytes become 4 characters; for example, 10 bytes give 16 characters with padding.
        /// </summary>
        private async void ConvertFileTobase64BtnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                var dlg = new OpenFileDialog
                {
                    Title = "Vybrat soubor k převodu na base64",
                    AllowMultiple = false,
                    Filters = new List<FileDialogFilter>
                    {
                        new() { Name = "Všechny soubory", Extensions = { "*" } }
                    }
                };
                var owner = this.VisualRoot as Window;
                if (owner != null)
                {
                    var files = await dlg.ShowAsync(owner);
                    if (files != null && files.Length > 0)
                    {
                        var filePath = files[0];
                        var byteData = await File.ReadAllBytesAsync(filePath);
                        EditorResult.Editor.Text = Convert.ToBase64String(byteData);
                    }
                }
            }
            catch (Exception ex)
            {
                EditorResult.Editor.Text = ex.ToString();
            }
        }
        /// <summary>
        /// Extracts text from one PDF page by page with PdfPig and shows it in the result editor.
        /// Open or parse errors are shown there instead.
        /// </summary>
        private async void ConvertPdfFileToTextBtnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                var dlg = new OpenFileDialog
                {
                    Title = "Vybrat soubor PDF k extrakci textu",
                    AllowMultiple = false,
                    Filters = new List<FileDialogFilter>
                    {
                        new() { Name = "PDF soubory", Extensions = { "pdf" } }
                    }
                };
                var owner = this.VisualRoot as Window;
                if (owner != null)
                {
                    var files = await dlg.ShowAsync(owner);
                    if (files != null && files.Length > 0)
                    {
                        var filePath = files[0];
                        var sb = new System.Text.StringBuilder();
                        // The using block disposes the document before the text is displayed, and
                        // each page's text is followed by a line break.
                        using (UglyToad.PdfPig.PdfDocument document = PdfDocument.Open(filePath))
                        {
                            foreach (var page in document.GetPages())
                            {
                                sb.AppendLine(page.Text);
                            }
                        }
                        EditorResult.Editor.Text = sb.ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                EditorResult.Editor.Text = ex.ToString();
            }
        }
        /// <summary>
        /// Asks for one or more PDFs and then an output path, merges them with PdfSharpMerger and
        /// opens the result. Both dialogs are shown before anything is checked, so cancelling the
        /// first still shows the save dialog.
        /// </summary>
        private async void MergePdfFilesBtnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                var dlg = new OpenFileDialog
                {
                    Title = "Vybrat soubory PDF ke spojení",
                    AllowMultiple = true,
                    Filters = new List<FileDialogFilter>
                    {
                        new() { Name = "PDF soubory", Extensions = { "pdf" } }
                    }
                };

                var owner = this.VisualRoot as Window;
                if (owner != null)
                {
                    var inputFiles = await dlg.ShowAsync(owner);

                    var saveDlg = new SaveFileDialog
                    {
                        Title = "Ulož spojený PDF",
                        InitialFileName = "merged_pdf.pdf",
                        Filters = new List<FileDialogFilter>
                        {
                            new() { Name = "PDF", Extensions = { "pdf" } }
                        }
                    };
                    var outputFile = await saveDlg.ShowAsync(owner);

                    // The merge runs only when at least one input file and an output path were
                    // chosen.
                    if (inputFiles?.Any() == true && outputFile != null)
                    {
                        // Spojíme PDF
                        PdfSharpMerger.MergePdfFiles(inputFiles, outputFile);

                        // A failure to open the merged file is only logged to the console, so the
                        // merge still counts as done.
                        try
                        {
                            FileOpener.OpenFile(outputFile);
                        }
                        catch (Exception myex)
                        {
                            Console.WriteLine(myex);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Merge or dialog errors are shown in the result editor, as in the other file
                // tools.
                EditorResult.Editor.Text = ex.ToString();
            }
        }

    }
}

/*
 * Tests home page and history rules against directive text. Choosing a method in the combo box
 * rewrites the #METHOD directive in the directives editor, and loading a call item sets the combo
 * index from its directives. LocalUtils wraps a body in a SOAP envelope, unwraps an escaped action
 * result, and removes directives in both value and block form. History search counts matching
 * calls. Each UI test builds a HomePageView, shows it with Ui.Show, acts on it and then closes the
 * window. The "app" collection keeps these tests from running in parallel with other tests in that
 * collection.
 */
using System.Reflection;
using SyviRo.Utils;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using MELTETIX.SimpleTestGUI.Utilities;
using MELTETIX.SimpleTestGUI.ViewModels;
using MELTETIX.SimpleTestGUI.Views;

namespace MELTETIX.SimpleTestGUI.Tests;

/// <summary>The rules the jobs rest on: directives of a call, SOAP wrapping, history search.</summary>
[Collection("app")]
public class RuleTests
{
    /// <summary>
    /// Per the cases, index 1 is POST, 3 is DELETE and 5 is KAZAS_SOAP. An existing #METHOD
    /// directive is replaced in place, and its newline and a following header block stay intact.
    /// With no #METHOD directive, the new one is prepended with no separator.
    /// </summary>
    [AvaloniaTheory]
    [InlineData("#METHOD=GET;\n#URL=http://x/;", "#METHOD=POST;\n#URL=http://x/;", 1)]
    [InlineData("#URL=http://x/;", "#METHOD=DELETE;#URL=http://x/;", 3)]
    [InlineData("#METHOD=PUT;#HEADERS_BEGIN;\nA|b\n#HEADERS_END;", "#METHOD=KAZAS_SOAP;#HEADERS_BEGIN;\nA|b\n#HEADERS_END;", 5)]
    public void MethodChoice_ReplacesTheMethodDirective(string directives, string expected, int index)
    {
        var page = new HomePageView();
        var window = Ui.Show(page);
        page.EditorSourceDirectives.Editor.Text = directives;
        // The assertion reads the editor right after this assignment, so the directive rewrite has
        // to happen inside the selection change itself.
        page.MethodComboBox.SelectedIndex = index;
        Assert.Equal(expected, page.EditorSourceDirectives.Editor.Text);
        window.Close();
    }

    /// <summary>
    /// Reverse mapping of the method test: a call without #METHOD leaves the combo at -1, and
    /// GetDirective returns an empty string.
    /// </summary>
    [AvaloniaTheory]
    [InlineData("#METHOD=POST;\n#URL=http://a/b;\n#BODY_DATA_BEGIN;x#BODY_DATA_END;", "POST", 1)]
    [InlineData("#URL=http://a/b;", "", -1)]
    [InlineData("#METHOD=KAZAS_SOAP;\n#URL=http://a/b;", "KAZAS_SOAP", 5)]
    [InlineData("#METHOD=DELETE;", "DELETE", 3)]
    public void LoadingACall_ReadsItsMethodFromTheDirectives(string directives, string method, int index)
    {
        var page = new HomePageView();
        var window = Ui.Show(page);
        // SetContent is invoked by name through Ui.Call with a bare call item whose other texts
        // are empty.
        Ui.Call<object>(page, "SetContent", new CallTreeItem { Id = "1", Name = "n", SourceDirs = directives, SourceBody = "", ResultDirs = "", ResultBody = "" });
        Assert.Equal(index, page.MethodComboBox.SelectedIndex);
        // The directive is read from both editors joined together, so the check holds whichever
        // editor SetContent fills.
        Assert.Equal(method, (page.EditorSourceDirectives.Editor.Text + page.EditorSource.Editor.Text).GetDirective("METHOD"));
        window.Close();
    }

    [Fact]
    public void KazasSoap_WrapsTheBodyAndUnwrapsTheActionResult()
    {
        // The body holds an attribute and a raw ampersand, which is not valid XML on its own. The
        // envelope still parses, and SourceXml's text equals the input, so the body travels as
        // text and not as markup.
        var envelope = LocalUtils.CreateSoapEnvelope("<cmd a=\"1\">x & y</cmd>", "Action", "SourceXml", "http://tempuri.org/");
        var doc = System.Xml.Linq.XDocument.Parse(envelope);
        System.Xml.Linq.XNamespace soap = "http://tempuri.org/";
        Assert.Equal("<cmd a=\"1\">x & y</cmd>", doc.Descendants(soap + "SourceXml").Single().Value.Trim());

        var response = "<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body><ActionResponse xmlns=\"http://tempuri.org/\">"
            + "<ActionResult>&lt;result&gt;A &amp; B&lt;/result&gt;</ActionResult></ActionResponse></s:Body></s:Envelope>";
        // ActionResult holds escaped XML. Decoding it once gives the result element, and ToString
        // escapes its ampersand again as &amp;.
        Assert.Equal("<result>A &amp; B</result>", LocalUtils.ExtractDecodedActionResultAsXml(response).ToString());
        // A document without an ActionResult raises InvalidOperationException rather than
        // returning null.
        Assert.Throws<InvalidOperationException>(() => LocalUtils.ExtractDecodedActionResultAsXml("<a/>"));
    }

    [Fact]
    public void RemoveDirective_DropsValueAndBlockForms()
    {
        // The value form "#NAME=value;" and the block form "#NAME_BEGIN;…#NAME_END;" are each
        // removed with their delimiters, and neighbouring directives stay untouched.
        Assert.Equal("#URL=u;", LocalUtils.RemoveDirective("#METHOD=GET;#URL=u;", "METHOD"));
        Assert.Equal("#URL=u;", LocalUtils.RemoveDirective("#HEADERS_BEGIN;a|b#HEADERS_END;#URL=u;", "HEADERS"));
    }

    [AvaloniaTheory]
    [InlineData("", 3)]
    [InlineData("ALPHA", 1)]
    [InlineData("body-two", 1)]
    [InlineData("result-three", 0)]
    [InlineData("nothing", 0)]
    public void HistorySearch_MatchesTextsOfCallsWithUrlAndMethod(string search, int expected)
    {
        var model = new HistoryCallsWindowModel("1");
        // The private _allItems field is filled by reflection, so the search runs over these three
        // items without any loading.
        typeof(HistoryCallsWindowModel).GetField("_allItems", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(model, new List<HistoryCallItem>
        {
            new() { IntId = 1, SourceDirs = "#alpha;", Url = "http://a", Method = "GET" },
            new() { IntId = 2, SourceBody = "body-two", Url = "http://a", Method = "POST" },
            // No URL: listed without a search, never found by one.
            new() { IntId = 3, ResultBody = "result-three", Method = "GET" },
        });
        // An empty search lists all three items. "ALPHA" finds "#alpha;", so matching ignores
        // case, and SourceBody is searched too.
        model.SearchText = search;
        Assert.Equal(expected, model.FilteredItems.Count);
    }
}

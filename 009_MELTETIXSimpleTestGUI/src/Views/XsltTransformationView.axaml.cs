/*
 * Hosts an interactive XML tool in an Avalonia view built around three editors: XML source,
 * template, and result. Typing in either XPath box re-runs XPathApply against the current source
 * text. Single-node queries fill the template editor, while node lists and logs fill the result
 * editor. The Transform button validates the source when the template is an XSD, and otherwise
 * runs it as XSLT. If the XSLT fails, it falls back to evaluating the template text as an
 * expression. The editor texts are the only state these handlers share.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Schema;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using AvaloniaEdit;
using SoltaVo.Standard;

namespace MELTETIX.SimpleTestGUI.Views;

public partial class XsltTransformationView : UserControl
{
    public XsltTransformationView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Wires the handlers here rather than in the constructor, so the XAML-named controls already
    /// exist when they are referenced.
    /// </summary>
    protected override void OnInitialized()
    {
        TransformBtn.Click += TransformBtnOnClick;
        XSLTpathSingleNode.TextChanged += XSLTpathSingleNodeOnTextChanged;
        XSLTpathNodes.TextChanged += XSLTpathNodesOnTextChanged;
    }

    private void XSLTpathNodesOnTextChanged(object? sender, TextChangedEventArgs e)
    {
        XPathApply("Nodes", XSLTpathNodes.Text, EditorXmlSource.Editor.Text);
    }

    private void XSLTpathSingleNodeOnTextChanged(object? sender, TextChangedEventArgs e)
    {
        XPathApply("SingleNode", XSLTpathSingleNode.Text, EditorXmlSource.Editor.Text);
    }

    /// <summary>
    /// Routes the result by type: "SingleNode" writes into the template editor, and any other type
    /// writes into the result editor.
    /// </summary>
    private void XPathApply(string type, string XPath, string SourceData)
    {
        var res = string.Empty;
        var logs = new ConcurrentQueue<LogItem>();
        try
        {
            if (!string.IsNullOrEmpty(XPath) && !string.IsNullOrEmpty(SourceData))
            {
                if (SourceData.IsXml())
                {
                    var xDocSource = new XmlDocument();
                    xDocSource.LoadXml(SourceData);
                    if (type == "SingleNode")
                    {
                        // Exactly two percent signs are required, e.g. "%in:/a/b%" counts 2 and
                        // takes this branch, while "%in:/a%b%" counts 3 and falls through to
                        // GetStringXmlValue.
                        if (XPath.Contains("%in:") && XPath.Count(c => c == '%') == 2)
                        {
                            // The source document and its root go in the first (in) argument slots
                            // here, and in the second (out) slots in the "%out:" branch below.
                            res = MyUtility.EvalXmlPercentOff(xDocSource, null, XPath, xDocSource.DocumentElement, null, out logs);
                        }
                        else if (XPath.Contains("%out:") && XPath.Count(c => c == '%') == 2)
                        {
                            res = MyUtility.EvalXmlPercentOff(null, xDocSource, XPath, null, xDocSource.DocumentElement, out logs);
                        }
                        else
                        {
                            res = MyUtility.GetStringXmlValue(xDocSource, XPath);
                        }
                    }
                    else
                    {
                        // An invalid or half-typed expression makes SelectNodes throw; swallowing
                        // it leaves res empty, so the result editor is simply cleared while
                        // typing.
                        try
                        {
                            var nodes = xDocSource.SelectNodes(XPath);
                            foreach (XmlNode node in nodes)
                            {
                                // Each matched node contributes its full markup on its own line.
                                res = res + node.OuterXml + Environment.NewLine;
                            }
                        }
                        catch
                        {
                        }
                    }
                }
                else if (SourceData.Contains(Environment.NewLine))
                {
                    res = string.Empty;
                    // Non-XML multi-line text is filtered as plain text instead: with source
                    // "a=1\nb=2" and query "b", res becomes "b=2" plus a newline. Single-line
                    // non-XML input leaves res empty.
                    foreach (var row in SourceData.MySplit(Environment.NewLine))
                    {
                        if (row.Contains(XPath))
                        {
                            res = res + row + Environment.NewLine;
                        }
                    }
                }
            }
        }
        catch
        {
        }

        // Runs even after a swallowed exception, so the target editor always receives whatever res
        // held.
        if (type == "SingleNode")
        {
            EditorXsltTemplate.Editor.Text = res;
            // When the percent evaluation produced log entries, the result editor shows them
            // sorted by text and formatting is skipped. Without logs, the result editor is left
            // unchanged in single-node mode.
            if (logs != null && logs.Any())
            {
                var sb = new StringBuilder();
                foreach (var log in logs.OrderBy(l => l.Text))
                {
                    var desc = $"[{log.Type}] {log.Text}";
                    sb.AppendLine(desc);
                }

                EditorResult.Editor.Text = sb.ToString();
                return;
            }
        }
        else
        {
            EditorResult.Editor.Text = res;
            EditorResult.FormatCode();
        }
    }

    private void TransformBtnOnClick(object? sender, RoutedEventArgs e)
    {
        // These guards return silently, so missing or non-XML source text leaves the result editor
        // untouched.
        if (string.IsNullOrEmpty(EditorXmlSource.Editor.Text)) return;
        if (string.IsNullOrEmpty(EditorXsltTemplate.Editor.Text)) return;
        if (!EditorXmlSource.Editor.Text.IsXml()) return;
        // A template that parses as XSD switches the button from transforming to validating. The
        // right editor is cleared and lists each validation message; a valid document leaves it empty.
        if (EditorXsltTemplate.Editor.Text.IsXsd(out var xsdSchema))
        {
            try
            {
                var xDocSource = new XmlDocument();
                xDocSource.LoadXml(EditorXmlSource.Editor.Text);
                xDocSource.Schemas.Add(xsdSchema);

                // validate
                EditorResult.Editor.Text = string.Empty;
                // Because a handler is supplied, validation problems are reported through
                // ValidationXmlHandler instead of being thrown.
                xDocSource.Validate(ValidationXmlHandler);
            }
            catch (Exception ex)
            {
                EditorResult.Editor.Text = ex.ToString();
            }

            return;
        }

        try
        {
            var transform = new System.Xml.Xsl.XslCompiledTransform();

            // Load the source XML
            var xDocSource = new XmlDocument();
            xDocSource.LoadXml(EditorXmlSource.Editor.Text);

            // Load the XSLT
            var xDocTransform = new XmlDocument();
            xDocTransform.LoadXml(EditorXsltTemplate.Editor.Text);

            // Create a StringWriter which outputs to memory
            var swOutput = new System.IO.StringWriter();

            transform.Load(xDocTransform);
            // No XSLT arguments are passed; all output is captured as text in memory.
            transform.Transform(xDocSource.CreateNavigator(), null, swOutput);

            EditorResult.Editor.Text = swOutput.ToString();
        }
        catch (Exception ex)
        {
            // The template may be a bare expression rather than a stylesheet, so it is retried
            // through GetStringXmlValue on a fresh copy of the source.
            try
            {
                var xDocSource = new XmlDocument();
                xDocSource.LoadXml(EditorXmlSource.Editor.Text);
                EditorResult.Editor.Text = MyUtility.GetStringXmlValue(xDocSource, EditorXsltTemplate.Editor.Text);
            }
            catch (Exception ex2)
            {
                // Both failures are shown, the XSLT one first.
                EditorResult.Editor.Text = ex.ToString() + Environment.NewLine + ex2;
            }
        }
    }

    /// <summary>
    /// Appends one line per event, e.g. "[Error] message", building up the list that was cleared
    /// before Validate.
    /// </summary>
    protected void ValidationXmlHandler(object? sender, ValidationEventArgs args)
    {
        var message = String.Format("[{0}] {1}", args.Severity, args.Message);
        EditorResult.Editor.Text += message + Environment.NewLine;
    }
}

/*
 * Resolves expressions embedded in HTTP header templates against a body. SplitHeader cuts a header
 * line into a name and a value. TryResolve looks for expression markers; when it finds them, it
 * either hands the template to a supplied evaluator or turns the body (XML, or JSON converted to
 * XML) into an XmlDocument and runs the MyUtility evaluators over it. It then rejects results that
 * would break a header. HeaderEvaluationContext holds an input and an output text, parses each
 * into XML on first use, and passes both documents to a caller's evaluator until it is disposed.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text.Json;
using System.Xml;

namespace SoltaVo.Standard
{
    internal static class HeaderBodyValues
    {
        /// <summary>
        /// Cuts at whichever of '|' or ':' comes first: "X-A: b|c" gives key "X-A" and value "b|c".
        /// Without either character, key and value are empty and the method returns false.
        /// </summary>
        internal static bool SplitHeader(string line, out string key, out string value)
        {
            int bar = line.IndexOf('|');
            int colon = line.IndexOf(':');
            int p = bar < 0 ? colon : colon < 0 ? bar : Math.Min(bar, colon);
            key = p < 0 ? "" : line.Substring(0, p).Trim();
            value = p < 0 ? "" : line.Substring(p + 1).Trim();
            return p >= 0;
        }

        internal static bool TryResolve(string template, string body, Func<string, string> evaluator, out string value, out string error)
        {
            value = template;
            error = null;
            // A template with none of these markers is returned unchanged as a success, and no
            // body is parsed.
            if (!template.Contains("%in:") && !template.Contains("%out:") && !template.Contains("{") && !template.Contains("#INNER_XML") && !template.Contains("#OUTER_XML"))
                return true;

            try
            {
                // A supplied evaluator replaces the body parsing entirely, but its result still
                // goes through the character and leftover-marker checks below.
                if (evaluator != null)
                {
                    value = evaluator(template);
                }
                else
                {
                    // DTD processing is prohibited and no resolver is set, so a body containing a
                    // DTD fails to load and no external resources are fetched.
                    var xml = new XmlDocument { XmlResolver = null };
                    string data = (body ?? "").TrimStart();
                    if (!data.StartsWith("<", StringComparison.Ordinal))
                    {
                        // A top-level JSON array is wrapped as the value of a "row" property so
                        // that JsonToXml receives an object; for example, [1,2] becomes
                        // {"row":[1,2]}.
                        if (data.StartsWith("[", StringComparison.Ordinal)) data = "{\"row\":" + data + "}";
                        data = MyUtility.JsonToXml(data, "root").OuterXml;
                    }
                    using (var reader = XmlReader.Create(new StringReader(data), new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
                        xml.Load(reader);

                    string error_msg = "";
                    // process sub-tree eval first, then the standard body/server variables
                    value = MyUtility.EvalXml(xml, template, ref error_msg);
                    value = MyUtility.EvalXmlPercentOff(xml, xml, value, xml.DocumentElement, xml.DocumentElement, out var log);

                    // Either an error text from EvalXml or any ERR entry in the log from the
                    // second pass fails the whole header.
                    if (!string.IsNullOrEmpty(error_msg) || System.Linq.Enumerable.Any(log, item => item.Type == LogItem.LogType.ERR))
                    {
                        error = "Nelze vyhodnotit výraz v HTTP hlavičce. Zkontrolujte cestu a syntaxi Eval.";
                        return false;
                    }
                }
                // CR, LF or NUL in the result would end or split the header line, so such values,
                // and a null result, are refused.
                if (value == null || value.IndexOfAny(new[] { '\r', '\n', '\0' }) >= 0)
                {
                    error = "Výsledek Eval v HTTP hlavičce obsahuje nepovolený znak (nový řádek nebo NUL).";
                    return false;
                }
                // Markers that survive evaluation mean an expression was not resolved, so they are
                // refused rather than sent literally.
                if (value.Contains("%in:") || value.Contains("%out:") || value.Contains("$in{") || value.Contains("$IN{"))
                {
                    error = "V HTTP hlavičce zůstal nevyhodnocený výraz Eval.";
                    return false;
                }
                return true;
            }
            catch
            {
                // Any exception, including one from malformed XML or JSON, becomes a false result
                // with a message instead of propagating.
                error = "Nelze vyhodnotit výraz v HTTP hlavičce. Zkontrolujte XML/JSON tělo a syntaxi Eval.";
                return false;
            }
        }
    }

    /// <summary>
    /// Call Set before the first Evaluate. Once a document is parsed it is cached, so a later Set
    /// only replaces text that is never parsed again.
    /// </summary>
    public sealed class HeaderEvaluationContext : IDisposable
    {
        private string inputText, outputText;
        private XmlDocument input, output;
        private bool disposed;

        public void Set(string commandInput, string commandOutput)
        {
            if (disposed) throw new ObjectDisposedException(nameof(HeaderEvaluationContext));
            inputText = commandInput;
            outputText = commandOutput;
        }

        public string Evaluate(string expression, Func<XmlDocument, XmlDocument, string, string> evaluator)
        {
            if (disposed) throw new ObjectDisposedException(nameof(HeaderEvaluationContext));

            // Each document is parsed lazily and once.
            if (input == null) { input = Parse(inputText); inputText = null; }
            // Each raw text is dropped after it is parsed, so only the document is kept.
            if (output == null) { output = Parse(outputText); outputText = null; }
            // The evaluator receives the input document, then the output document, then the
            // expression.
            return evaluator(input, output, expression);
        }

        private static XmlDocument Parse(string text)
        {
            text = (text ?? "").TrimStart();
            // Text that does not start with '<' may carry its payload in a BODY_DATA directive; a
            // non-empty directive value replaces the text before the XML or JSON choice is made.
            if (!text.StartsWith("<", StringComparison.Ordinal))
            {
                string bodyData = MyStringExtensions.GetDirective(text, "BODY_DATA");
                if (!string.IsNullOrEmpty(bodyData)) text = bodyData.TrimStart();
            }
            // Anything still not starting with '<' is treated as JSON under a "root" element, with
            // arrays wrapped in a "row" property as in TryResolve.
            if (!text.StartsWith("<", StringComparison.Ordinal))
            {
                if (text.StartsWith("[", StringComparison.Ordinal)) text = "{\"row\":" + text + "}";
                return MyUtility.JsonToXml(text, "root");
            }

            var document = new XmlDocument { XmlResolver = null };
            using (var reader = XmlReader.Create(new StringReader(text), new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
                document.Load(reader);
            return document;
        }

        public void Dispose()
        {
            // Dispose releases both texts and empties both documents. Afterwards Set and Evaluate
            // throw ObjectDisposedException, while Dispose itself may be called again.
            inputText = outputText = null;
            input?.RemoveAll();
            output?.RemoveAll();
            input = output = null;
            disposed = true;
        }
    }
}

/*
 * Handles the home page's conversion and send buttons, reading the source editor and writing into
 * the result editor. The conversion handlers take the body (the BODY_DATA directive, or the whole
 * text when that is empty), detect hex, Base64, XML or JSON, and put the converted form in the
 * result editor. The send handler joins the directives editor and the source editor into one
 * directive script and runs DoWorkAsync on a thread-pool task. DoWorkAsync sends the request with
 * one of two client objects, chosen by a #WEBCLIENT; marker, and keeps the result text, status,
 * size, headers and log in locals. It pushes those values to the controls through the UI
 * dispatcher only at the end, because the work runs off the UI thread.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using MELTETIX.SimpleTestGUI.Utilities;
using SoltaVo.Standard;

namespace MELTETIX.SimpleTestGUI.Views;

public partial class HomePageView : UserControl
{
    /// <summary>
    /// Checks run in a fixed order: text that passes the hex test is decoded as hex and never tried
    /// as Base64. Only text that passes neither test is encoded.
    /// </summary>
    private void HexaBase64BtnOnClick(object? sender, RoutedEventArgs e)
    {
        if (EditorSource.Editor.Text.IsHexString())
        {
            EditorResult.Editor.Text = MyUtility.HexToString(EditorSource.Editor.Text);
        }
        else if (EditorSource.Editor.Text.IsBase64())
        {
            EditorResult.Editor.Text = MyUtility.Base64ToStringUTF8(EditorSource.Editor.Text);
        }
        else
        {
            // When the source carries a BODY_DATA directive, only that body is encoded. An empty
            // or missing directive falls back to the whole editor text.
            string source = EditorSource.Editor.Text.GetDirective("BODY_DATA");
            if (string.IsNullOrEmpty(source))
                source = EditorSource.Editor.Text;
            
            // Repeated clicks on plain text cycle the output. The first click gives hex. If the
            // result editor already holds exactly that hex, the next click gives Base64 of the
            // UTF-8 bytes instead, and the click after that gives hex again.
            if(EditorResult.Editor.Text.IsHexString() 
               && MyUtility.StringToHex(source) == EditorResult.Editor.Text)
                EditorResult.Editor.Text = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(source));
            else
                EditorResult.Editor.Text = MyUtility.StringToHex(source);
        }
    }

    /// <summary>
    /// Converts XML to JSON or JSON to XML on the body only. The converted text is then spliced
    /// back into the full source text, so any directives around the body survive into the result
    /// editor.
    /// </summary>
    private void XmlToJsonBtnOnClick(object? sender, RoutedEventArgs e)
    {
        try
        {
            string source = EditorSource.Editor.Text.GetDirective("BODY_DATA");
            string result = string.Empty;
            if (string.IsNullOrEmpty(source))
                source = EditorSource.Editor.Text;
            
            result = source;
            // Leading line breaks are stripped so that IsXml and IsJson see the first real
            // character. Environment.NewLine pairs go first, then lone \n, then lone \r, each loop
            // once in that order; for example "\n\n<a/>" becomes "<a/>".
            while (result.StartsWith(Environment.NewLine))
                result = result.Substring(Environment.NewLine.Length);

            while (result.StartsWith($"\n"))
                result = result.Substring(1);

            while (result.StartsWith($"\r"))
                result = result.Substring(1);

            // ok gates the final write. It stays false when the text is neither XML nor JSON, or
            // when both XML attempts fail, so the converted text is never written in those cases.
            bool ok = false;
            
            if (result.IsXml())
            {
                ok = true;
                try
                {
                    // A #NO_BEAUTIFY; marker in either the source editor or the directives editor
                    // skips pretty-printing of the JSON.
                    if (!EditorSource.Editor.Text.Contains("#NO_BEAUTIFY;") && 
                        !EditorSourceDirectives.Editor.Text.Contains("#NO_BEAUTIFY;"))
                        result = MyUtility.GetPrettyJson(MyUtility.XmlToJson(result, true, true, "#TALTATIA_XML_TO_JSON;"));
                    else
                        result = MyUtility.XmlToJson(result, true, true, "#TALTATIA_XML_TO_JSON;");
                }
                catch (Exception exception)
                {
                    // Fallback path: the untrimmed source is retried with a different XmlToJson
                    // overload. If that also fails, the first exception is shown, not the second.
                    try
                    {
                        if (!EditorSource.Editor.Text.Contains("#NO_BEAUTIFY;") && 
                            !EditorSourceDirectives.Editor.Text.Contains("#NO_BEAUTIFY;"))
                            result = MyUtility.GetPrettyJson(MyUtility.XmlToJson(source, true, "#TALTATIA_XML_TO_JSON;"));
                        else
                            result = MyUtility.XmlToJson(source, true, "#TALTATIA_XML_TO_JSON;");
                    }
                    catch (Exception)
                    {
                        EditorResult.Editor.Text = exception.ToString();
                        ok = false;
                    }
                }
            }
            else if (result.IsJson())
            {
                ok = true;
                try
                {
                    // JSON is converted with "root" as the root element name. On failure it is
                    // retried on the untrimmed source with the default overload, and a second
                    // failure reaches the outer catch.
                    result = MyUtility.GetPrettyXml(MyUtility.JsonToXml(result, "root"));
                }
                catch (Exception)
                {
                    result = MyUtility.GetPrettyXml(MyUtility.JsonToXml(source));
                }
            }

            if (ok)
            {
                // Replace swaps every occurrence of the body inside the full editor text. When the
                // body was the whole text, the result is just the converted text.
                EditorResult.Editor.Text = EditorSource.Editor.Text.Replace(source, result);
                EditorResult.FormatCode();
                EditorResult.SyntaxHighligting();
                EditorResult.SetupFolding();
            }
        }
        catch (Exception exception)
        {
            EditorResult.Editor.Text = exception.ToString();
        }
    }

    /// <summary>
    /// Only the two main editors swap; the directives editors keep their text. Highlighting is
    /// refreshed on both because each now holds the other's content.
    /// </summary>
    private void SwitchBtnOnClick(object? sender, RoutedEventArgs e)
    {
        string temp = EditorSource.Editor.Text;
        EditorSource.Editor.Text = EditorResult.Editor.Text;
        EditorResult.Editor.Text = temp;
        
        EditorSource.SyntaxHighligting();
        EditorResult.SyntaxHighligting();
    }

    /// <summary>
    /// The script is built directives first, then body. If the concatenation throws, source stays
    /// empty and DoWorkAsync never hands directives to a client. Awaiting Task.Run keeps the
    /// network work off the UI thread.
    /// </summary>
    private async void SendBtnOnClick(object? sender, RoutedEventArgs e)
    {
        string source = string.Empty;
        try
        {
            source = EditorSourceDirectives.Editor.Text + Environment.NewLine;
            source += EditorSource.Editor.Text;
        }
        catch (Exception)
        {
            // ignored
        }

        await Task.Run(async () => await DoWorkAsync(new System.Threading.CancellationToken(), source));
    }

    private async Task DoWorkAsync(System.Threading.CancellationToken token, string source)
    {
        // Results gather in locals because this code runs off the UI thread. The defaults "0 kB"
        // and "200 - OK" remain unless a later step overwrites them.
        string _ResultSizeInfo = string.Empty;
        string _ResultStatusCodeInfo = string.Empty;
        string _EditorResult = string.Empty;
        string _EditorResultDirective = string.Empty;
        string HttpClientLog = string.Empty;
        
        _ResultSizeInfo = $"0 kB";
        _ResultStatusCodeInfo = $"200 - OK";

        try
        {
            // The case-insensitive #WEBCLIENT; marker selects the MeltetixRestApi path; without it
            // the MeltetixHttpClient path is used.
            bool WebClientSend = source.IndexOf("#WEBCLIENT;", StringComparison.OrdinalIgnoreCase) >= 0;

            // The URL is URL followed by URL_PATH; for example #URL=a; and #URL_PATH=/b; give
            // "a/b". On the web-client path the URL goes to the constructor, and #URL= is
            // rewritten to #.URL= in the script.
            string url = source.GetDirective("URL")+source.GetDirective("URL_PATH");
            if (WebClientSend)
                source = source.Replace("#URL=", "#.URL=");
            
            string timeout = source.GetDirective("TIMEOUT");
            string method = source.GetDirective("METHOD");
            string certificateId = source.GetDirective("CERT");
            System.Security.Cryptography.X509Certificates.X509Certificate2 cert = null;
            try
            {
                // CERT has the form "location|id". A first part equal to "CurrentUser" selects the
                // current-user store, and anything else selects the local machine store. Lookup
                // errors are swallowed, leaving cert null.
                if (!string.IsNullOrEmpty(certificateId) && certificateId.Contains("|"))
                {
                    if (certificateId.MySplit("|")[0] == System.Security.Cryptography.X509Certificates.StoreLocation.CurrentUser.ToString())
                        cert = CertificateHelper.GetCertificateById(System.Security.Cryptography.X509Certificates.StoreLocation.CurrentUser,
                            certificateId?.MySplit("|")[1]?.ToString());
                    else
                        cert = CertificateHelper.GetCertificateById(System.Security.Cryptography.X509Certificates.StoreLocation.LocalMachine,
                            certificateId?.MySplit("|")[1]?.ToString());
                }
            }
            catch (Exception e)
            {
                
            }

            string body = string.Empty;
            bool IsKazasSoap = false;
            // KAZAS_SOAP wraps BODY_DATA in a SOAP envelope and rebuilds the whole script as a
            // POST with fixed text/xml and SOAPAction headers. It keeps only the URL (as #.URL= on
            // the web-client path) and TIMEOUT; every other directive of the original script is
            // dropped.
            if (source.GetDirective("METHOD") == "KAZAS_SOAP")
            {
                IsKazasSoap = true;
                body = source.GetDirective("BODY_DATA");
                body = LocalUtils.CreateSoapEnvelope(body, "Action", "SourceXml", "http://tempuri.org/");

                source = $"#METHOD=POST;" + Environment.NewLine +
                         (WebClientSend ? $"#.URL={url};" : $"#URL={url};") + Environment.NewLine +
                         $"#HEADERS_BEGIN;" + Environment.NewLine +
                         $"Content-Type|text/xml;charset=utf-8" + Environment.NewLine +
                         $"SOAPAction|http://tempuri.org/Action" + Environment.NewLine +
                         $"#HEADERS_END;" + Environment.NewLine +
                         $"#BODY_DATA_BEGIN;" + body + "#BODY_DATA_END;" + Environment.NewLine +
                         (!string.IsNullOrEmpty(timeout) ? $"#TIMEOUT={timeout};" : "");
            }

            if (!WebClientSend)
            {
                // Log and response headers are read before the using block disposes the client, so
                // those reads must stay inside it.
                using (MeltetixHttpClient client = new MeltetixHttpClient(cert))
                {
                    if (!string.IsNullOrEmpty(source))
                    {
                        client.Directives = source;

                        try
                        {
                            // When SendAsync returns false, the client log becomes the result text
                            // and the status becomes ERROR.
                            if (await client.SendAsync())
                            {
                                _EditorResult = client.Result;
                                try
                                {
                                    // For KAZAS_SOAP, an XML reply is unwrapped. A failure there
                                    // shows the exception text, but the status and size are still
                                    // filled in from the response.
                                    if (IsKazasSoap && _EditorResult.IsXml())
                                    {
                                        _EditorResult = LocalUtils.ExtractDecodedActionResultAsXml(_EditorResult).ToString();
                                    }
                                }
                                catch (Exception e)
                                {
                                    _EditorResult = e.ToString();
                                }

                                _ResultStatusCodeInfo =
                                    client.StatusCode.ToString() + " - " + client.StatusDescription;
                                // Size is character count divided by 1024, rounded to two places
                                // in invariant culture; for example, 3000 characters give "2.93
                                // kB".
                                _ResultSizeInfo = _EditorResult == null ? "0 kB" : $"{Math.Round((_EditorResult?.Length ?? 0) / 1024.0, 2).ToString(System.Globalization.CultureInfo.InvariantCulture)}" + $" kB";
                            }
                            else
                            {
                                _EditorResult = client.GetLogAsString();
                                _ResultStatusCodeInfo = "ERROR";
                            }
                        }
                        catch (Exception e)
                        {
                            _EditorResult = e.ToString();
                            _ResultStatusCodeInfo = "ERROR";
                        }
                    }

                    // An empty reply is replaced by an XML comment, so the editor is never left
                    // blank. The size already computed is kept.
                    if (string.IsNullOrEmpty(_EditorResult))
                    {
                        _EditorResult = "<!-- " + "Returned XML is empty! (This is message only for this testing App)" + " -->" + Environment.NewLine;
                    }
                    
                    _EditorResultDirective = string.Empty;
                    // Only a non-error result has its JSON unicode-escaped and gets the response
                    // header directives; on ERROR the directives stay empty.
                    if (_ResultStatusCodeInfo != "ERROR")
                    {
                        if (_EditorResult.IsJson())
                            _EditorResult = _EditorResult.UnicodeEscapeEncode();
                        _EditorResultDirective = client.ResponseHeadersDirs;
                    }

                    // The log is wrapped in LOG_BEGIN/LOG_END markers and later appended to the
                    // directives editor. The web-client path leaves this log empty.
                    HttpClientLog = "#LOG_BEGIN;\n" + client.GetLogAsString() + "#LOG_END;";
                }
            }
            else
            {
                using (MeltetixRestApi restApi = new MeltetixRestApi(url, cert))
                {
                    if (!string.IsNullOrEmpty(source))
                    {
                        restApi.directives = source;
                        try
                        {
                            _EditorResult = restApi.Send();
                            try
                            {
                                if (IsKazasSoap && _EditorResult.IsXml())
                                {
                                    _EditorResult = LocalUtils.ExtractDecodedActionResultAsXml(_EditorResult).ToString();
                                }
                            }
                            catch (Exception e)
                            {
                                _EditorResult = e.ToString();
                            }

                            // The status code is cast to int, so the numeric code is shown,
                            // followed by the description.
                            _ResultStatusCodeInfo = (int)restApi.webClient.StatusCode + " - " + restApi.webClient.StatusCodeDescription;
                            _ResultSizeInfo = $"{Math.Round(_EditorResult.Length / 1024.0, 2).ToString(System.Globalization.CultureInfo.InvariantCulture)}" + $" kB";

                        }
                        catch (Exception e)
                        {
                            _EditorResult = e.ToString();
                            _ResultStatusCodeInfo = "ERROR";
                        }
                    }

                    if (string.IsNullOrEmpty(_EditorResult))
                    {
                        _EditorResult = "<!-- " + "Returned XML is empty! (This is message only for this testing App)" + " -->" + Environment.NewLine;
                    }

                    _EditorResultDirective = string.Empty;
                    if (_ResultStatusCodeInfo != "ERROR")
                    {
                        if (_EditorResult.IsJson())
                            _EditorResult = _EditorResult.UnicodeEscapeEncode();

                        if (restApi.webClient.ResponseHeaders != null)
                        {
                            string _resultHeaders = string.Empty;
                            // Each header becomes a "name|value" line, the same shape as a
                            // request's HEADERS_BEGIN block. The block is emitted only when at
                            // least one header exists.
                            foreach (string responseHeader in restApi.webClient.ResponseHeaders.AllKeys)
                            {
                                _resultHeaders += responseHeader + @"|" + restApi.webClient.ResponseHeaders[responseHeader] + Environment.NewLine;
                            }

                            if (!string.IsNullOrEmpty(_resultHeaders))
                            {
                                _EditorResultDirective = $"#HEADERS_BEGIN;\n" + _resultHeaders + $"#HEADERS_END;";
                            }
                        }
                    }
                }
            }
        }
        catch (System.Threading.ThreadAbortException e)
        {
            _EditorResult = e.ToString();
            _ResultStatusCodeInfo = "STOP";
        }
        catch (Exception e)
        {
            _EditorResult = e.ToString();
            _ResultStatusCodeInfo = "ERROR";
        }
        
        // All control updates are marshalled onto the UI thread in a single call.
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            ResultStatusCodeInfo.Text = _ResultStatusCodeInfo;
            ResultSizeInfo.Text = _ResultSizeInfo;
            EditorResultDirectives.Editor.Text = _EditorResultDirective;
            EditorResult.Editor.Text = _EditorResult;

            ResultStatusCodeInfoBorder.Background = Brushes.LightGreen;
            // Green means only a status starting with "200". Any other code, including ERROR, STOP
            // or another 2xx such as 201, turns coral and sets the status text as a tooltip.
            if (!_ResultStatusCodeInfo.StartsWith("200"))
            {
                ResultStatusCodeInfoBorder.Background = Brushes.LightCoral;
                ToolTip.SetTip(ResultStatusCodeInfoStackPanel, _ResultStatusCodeInfo);
            }
            
            // The #STATUS= line and the log follow any header directives, with a separating
            // newline only when headers are already present.
            EditorResultDirectives.Editor.Text += (!string.IsNullOrEmpty(EditorResultDirectives.Editor.Text) ? Environment.NewLine : "") + "#STATUS=" + _ResultStatusCodeInfo + ";" + Environment.NewLine + HttpClientLog;

            EditorSource.FormatCode();
            
            // The #RESPONSE_BODY_IS_FILE; marker, in either source editor, leaves the result text
            // unformatted.
            if (!(EditorSourceDirectives.Editor.Text + EditorSource.Editor.Text).Contains("#RESPONSE_BODY_IS_FILE;"))
                EditorResult.FormatCode();
        });
    }
}

/*
 * Static helpers for the desktop GUI. They cover URL checks, embedded resources, message boxes,
 * the stored user record, bitmaps, tree lookups, AES and gzip string encoding, CSV/XML/Excel
 * conversion through ClosedXML, uploads, the clipboard, SOAP calls, hashing, JSON minifying,
 * opening files and a version check. Most methods stand alone; the paired ones are
 * Encrypt/Decrypt, which share the fixed Key and IV, and Compress/Decompress. CreateSoapEnvelope
 * escapes its payload with XmlEncode, and ExtractDecodedActionResultAsXml undoes one level of
 * escaping on a reply. The clipboard helpers need the classic desktop lifetime with a main window
 * already set.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input.Platform;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using ClosedXML.Excel;
using MsBox.Avalonia;
using MsBox.Avalonia.Base;
using MsBox.Avalonia.Dto;
using MsBox.Avalonia.Enums;
using Newtonsoft.Json.Linq;
using SoltaVo.Standard;

namespace MELTETIX.SimpleTestGUI.Utilities
{
    /// <summary>
    /// Holds only static members; the sole shared state is the read-only Key and IV pair.
    /// </summary>
    public class LocalUtils
    {
        public static bool IsValidUrl(string url)
        {
            return Uri.TryCreate(url, UriKind.Absolute, out var uri)
                   && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }

        /// <summary>
        /// The name must be the full manifest resource name in the executing assembly. A missing
        /// resource throws FileNotFoundException, and StreamReader decodes as UTF-8 unless a byte
        /// order mark says otherwise.
        /// </summary>
        public static string ReadEmbeddedTextFile(string resourceName)
        {
            using var stream =
                Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName);

            if (stream == null)
                throw new FileNotFoundException("Embedded resource not found: " + resourceName);

            using var reader = new StreamReader(stream);
            return reader.ReadToEnd();
        }

        /// <summary>
        /// Unlike ReadEmbeddedTextFile, this returns null for a missing resource instead of
        /// throwing, and the caller owns and must dispose the returned stream.
        /// </summary>
        public static Stream GetStreamEmbeddedTextFile(string resourceName)
        {
            return Assembly.GetExecutingAssembly()?.GetManifestResourceStream(resourceName);
        }

        public static async Task MessageBox(string title, string message, ButtonEnum button = ButtonEnum.Ok, Icon icon = Icon.None)
        {
            // Passing a null owner makes the other overload show a standalone window instead of a
            // modal dialog.
            await MessageBox(null, title, message, button, icon);
        }
        /// <summary>
        /// With an owner, the box is modal to that window; without one, it opens as its own window.
        /// The await ends when the box closes, but the ButtonResult is discarded, so callers cannot
        /// learn which button was pressed.
        /// </summary>
        public static async Task MessageBox(Window? owner, string title, string message, ButtonEnum button = ButtonEnum.Ok, Icon icon = Icon.None)
        {
            var msgBoxParams = new MessageBoxStandardParams()
            {
                ContentTitle = title,
                ContentMessage = message,
                ButtonDefinitions = button,
                Icon = icon,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                CanResize = false,
                Topmost = true
            };

            IMsBox<ButtonResult> messageBoxStandardWindow = MessageBoxManager.GetMessageBoxStandard(msgBoxParams);

            if (owner != null)
                await messageBoxStandardWindow.ShowWindowDialogAsync(owner);
            else
                await messageBoxStandardWindow.ShowAsync();
        }

        public static string CreateEmptyJsonFromMultilineString(string input)
        {
            // Lines are trimmed, then whitespace-only ones are dropped, and each remaining line
            // becomes a key with an empty value: "a\n b \n\nc" gives keys a, b and c. Two lines
            // that trim to the same text make ToDictionary throw ArgumentException.
            var dictionary = input
                .Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries)
                .Select(c => c.Trim())
                .Where(c => !string.IsNullOrWhiteSpace(c))
                .ToDictionary(
                    c => c,
                    c => string.Empty
                );

            return JsonSerializer.Serialize(dictionary, new JsonSerializerOptions
            {
                WriteIndented = true
            });
        }
        
        public static bool IsLogged()
        {
            // Reads the "user" record as dynamic. The user counts as logged in only when
            // LoginToken and LoginTokenValid are both non-empty and the expiry parsed by
            // MyUtility.StringToDateTime is later than local now; a missing record gives false.
            if (SecureStorageHelper.TryLoad<dynamic>("user", out var user))
            {
                var token = user?.LoginToken;
                var tokenValid = user?.LoginTokenValid;

                if (!string.IsNullOrEmpty(token?.ToString()) && !string.IsNullOrEmpty(tokenValid?.ToString()) && MyUtility.StringToDateTime(tokenValid.ToString()) > DateTime.Now)
                    return true;
            }
            return false;
        }
        
        public static Bitmap? GetUserPicture()
        {
            // The picture comes from the same stored "user" record as a base64 string. An empty
            // value or a failed decode yields null.
            if (SecureStorageHelper.TryLoad<dynamic>("user", out var user))
            {
                var pic = user?.Picture;

                if (!string.IsNullOrEmpty(pic?.ToString()))
                    return BitmapFromBase64(pic.ToString());
            }
                
            return null;
        }
        public static Bitmap? BitmapFromBase64(string base64)
        {
            // Any failure, whether invalid base64 or bytes that are not a decodable image, returns
            // null instead of throwing.
            try
            {
                var bytes = Convert.FromBase64String(base64);
                using var ms = new MemoryStream(bytes);
                return new Bitmap(ms);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Scales the geometry uniformly to fit width by height, centres it and draws it black on a
        /// transparent background. For example, bounds of 48x24 in a 24x24 target give scaleX 0.5
        /// and scaleY 1, so fitScale is 0.5, the drawing is 24x12 and translateY is (24-12)/2 = 6.
        /// </summary>
        public static Avalonia.Media.Imaging.Bitmap RenderGeometryToBitmap(Avalonia.Media.StreamGeometry geometry, int width = 24, int height = 24, double scale = 1.0)
        {
            // Pixel size is truncated, so width 24 at scale 1.25 gives 30 pixels. DPI grows by the
            // same factor, so drawing still happens in logical width by height units.
            var pixelSize = new Avalonia.PixelSize((int)(width * scale), (int)(height * scale));
            var dpi = new Avalonia.Vector(96 * scale, 96 * scale); // Logical DPI

            var rtb = new Avalonia.Media.Imaging.RenderTargetBitmap(pixelSize, dpi);
            using (var ctx = rtb.CreateDrawingContext())
            {
                // Clear background
                ctx.FillRectangle(Avalonia.Media.Brushes.Transparent, new Avalonia.Rect(0, 0, pixelSize.Width, pixelSize.Height));

                var bounds = geometry.Bounds;

                // Compute scale to fit geometry into bitmap
                var scaleX = width / bounds.Width;
                var scaleY = height / bounds.Height;
                // A zero-width or zero-height bounds gives an infinite ratio on that axis, and
                // Math.Min then picks the finite one.
                var fitScale = Math.Min(scaleX, scaleY);

                // Compute translation to center the geometry
                var translateX = (width - bounds.Width * fitScale) / 2 - bounds.X * fitScale;
                var translateY = (height - bounds.Height * fitScale) / 2 - bounds.Y * fitScale;

                // Create a transform matrix
                var transform = Avalonia.Matrix.CreateScale(fitScale, fitScale) *
                                Avalonia.Matrix.CreateTranslation(translateX, translateY);

                using (ctx.PushPostTransform(transform))
                {
                    ctx.DrawGeometry(Avalonia.Media.Brushes.Black, null, geometry);
                }
            }

            return rtb;
        }

        public static TreeViewItem? GetParentTreeItem(Dictionary<string, TreeViewItem> lookup, List<CallTreeItem> items, string childId)
        {
            // Does a linear search of the flat list, and the first item with a matching Id wins.
            // The result is null when the child is unknown, has no ParentId, or its parent has no
            // entry in lookup.
            var childItem = items.FirstOrDefault(i => i.Id == childId);

            if (childItem?.ParentId != null &&
                lookup.TryGetValue(childItem.ParentId, out var parentTreeItem))
            {
                return parentTreeItem;
            }

            return null;
        }
        /// <summary>
        /// Recurses depth first over the flat list and stops at the first selected descendant. The
        /// root's own IsSelected is not checked. Each level rescans the whole list, and a cycle in
        /// ParentId links recurses until the stack overflows.
        /// </summary>
        public static bool HasSelectedDescendant(string rootId, List<CallTreeItem> allItems)
        {
            var directChildren = allItems.Where(i => i.ParentId == rootId).ToList();

            foreach (var child in directChildren)
            {
                if (child.IsSelected || HasSelectedDescendant(child.Id, allItems))
                    return true;
            }

            return false;
        }
        /// <summary>
        /// Encrypt and Decrypt both use this fixed key and IV, each 16 bytes from a 16-character
        /// ASCII string. Text encrypted earlier only decrypts while both stay unchanged.
        /// </summary>
        private static readonly byte[] Key = Encoding.UTF8.GetBytes("1234567890123456");
        private static readonly byte[] IV  = Encoding.UTF8.GetBytes("6543210987654321");

        /// <summary>
        /// Uses the Aes defaults (CBC with PKCS7 padding) and returns the ciphertext as base64.
        /// </summary>
        public static string Encrypt(string plainText)
        {
            using var aes = Aes.Create();
            aes.Key = Key;
            aes.IV = IV;

            using var encryptor = aes.CreateEncryptor();
            using var ms = new MemoryStream();
            using var cs = new CryptoStream(ms, encryptor, CryptoStreamMode.Write);
            using var sw = new StreamWriter(cs);

            sw.Write(plainText);
            // Closing the writer flushes it and closes the CryptoStream, which writes the final
            // padded block. Reading ms before this would miss that block, and ToArray still works
            // on a closed MemoryStream.
            sw.Close();

            var encrypted = ms.ToArray();
            return Convert.ToBase64String(encrypted);
        }

        public static string Decrypt(string cipherText)
        {
            // Input must be base64 produced by Encrypt. Bad base64 throws FormatException, and
            // data that does not decrypt with this key fails on padding with
            // CryptographicException.
            var cipherBytes = Convert.FromBase64String(cipherText);

            using var aes = Aes.Create();
            aes.Key = Key;
            aes.IV = IV;

            using var decryptor = aes.CreateDecryptor();
            using var ms = new MemoryStream(cipherBytes);
            using var cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Read);
            using var sr = new StreamReader(cs);

            return sr.ReadToEnd();
        }
        public static string Compress(string text)
        {
            // Steps are UTF-8, then gzip, then base64; the output pairs with Decompress, not with
            // DecompressUTF.
            var inputBytes = Encoding.UTF8.GetBytes(text);
            using var compressedStream = new MemoryStream();
            // The inner using disposes the GZipStream before ToArray, so the gzip footer is
            // written to compressedStream.
            using (var gzip = new GZipStream(compressedStream, CompressionMode.Compress))
            {
                gzip.Write(inputBytes, 0, inputBytes.Length);
            }
            return Convert.ToBase64String(compressedStream.ToArray());
        }

        /// <summary>
        /// Text stored compressed (it starts with "SIZE:") comes back decompressed; other text is
        /// returned as it is.
        /// </summary>
        public static string DecompressUTF(string text)
        {
            // A null input comes back as null instead of throwing.
            return text != null && text.StartsWith("SIZE:") ? MyUtilitySpecial.DeCompressUTF(text, true) : text;
        }

        public static string Decompress(string compressedText)
        {
            // Reverses Compress. Invalid base64 throws FormatException and non-gzip bytes throw
            // InvalidDataException.
            var compressedBytes = Convert.FromBase64String(compressedText);
            using var compressedStream = new MemoryStream(compressedBytes);
            using var gzip = new GZipStream(compressedStream, CompressionMode.Decompress);
            using var outputStream = new MemoryStream();
            gzip.CopyTo(outputStream);
            return Encoding.UTF8.GetString(outputStream.ToArray());
        }

        public static string CsvToExcel(string csvPath, string excelPath, string separator=";")
        {
            // File read errors are thrown here; only CsvStringToExcel turns exceptions into a
            // returned message.
            string data = System.IO.File.ReadAllText(csvPath);
            return CsvStringToExcel(data, excelPath, separator);
        }
        /// <summary>
        /// Returns "OK" or the exception message instead of throwing. Fields are split on every
        /// separator and quotes are kept as literal text, so a quoted field holding the separator
        /// is split. Empty lines are dropped, so later rows move up.
        /// </summary>
        public static string CsvStringToExcel(string data, string excelPath, string separator=";")
        {
            try
            {
                using var workbook = new XLWorkbook();
                var worksheet = workbook.Worksheets.Add("Data");

                var lines = data.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);

                for (int row = 0; row < lines.Length; row++)
                {
                    var values = lines[row].Split(separator);
                    for (int col = 0; col < values.Length; col++)
                    {
                        // Cells are 1-based, and every value is written as a string, with no
                        // number or date conversion.
                        worksheet.Cell(row + 1, col + 1).Value = values[col];
                    }
                }

                workbook.SaveAs(excelPath);
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
            return "OK";
        }

        /// <summary>
        /// Reads only the first worksheet, and RowsUsed skips empty rows. Each row runs from column
        /// 1 to its last used cell, so leading empty cells become empty fields and trailing ones
        /// are omitted. Exceptions are not caught.
        /// </summary>
        public static string ExcelToCsv(string excelPath, string separator=";")
        {
            var sb = new StringBuilder();

            using var workbook = new XLWorkbook(excelPath);
            var worksheet = workbook.Worksheets.First();

            foreach (var row in worksheet.RowsUsed())
            {
                var cells = row.Cells(1, row.LastCellUsed().Address.ColumnNumber).Select(cell => EscapeCsv(cell.GetValue<string>(),separator));
                sb.AppendLine(string.Join(separator, cells));
            }

            return sb.ToString();
        }

        /// <summary>
        /// Quotes a field holding the separator, a double quote or a line feed, and doubles inner
        /// quotes: a"b;c becomes "a""b;c". A lone carriage return does not trigger quoting.
        /// </summary>
        private static string EscapeCsv(string value, string separator=";")
        {
            if (value.Contains(separator) || value.Contains("\"") || value.Contains("\n"))
            {
                value = value.Replace("\"", "\"\"");
                return $"\"{value}\"";
            }
            return value;
        }

        /// <summary>
        /// Each root child named item becomes a row. Row 1 takes its headers from the first item's
        /// child element names. Values are placed by position, not by name, so an item with missing
        /// or reordered children shifts columns; no items makes First throw, and its message is
        /// returned.
        /// </summary>
        public static string XmlStringToExcel(string xmlContent, string excelPath, string item="item")
        {
            try
            {
                var doc = XDocument.Parse(xmlContent);
                var items = doc.Root.Elements(item).ToList();

                using (var workbook = new XLWorkbook())
                {
                    var worksheet = workbook.Worksheets.Add("Data");

                    var headers = items.First().Elements().Select(e => e.Name.LocalName).ToList();

                    for (int col = 0; col < headers.Count; col++)
                        worksheet.Cell(1, col + 1).Value = headers[col];

                    for (int row = 0; row < items.Count; row++)
                    {
                        var values = items[row].Elements().Select(e => e.Value).ToList();
                        for (int col = 0; col < values.Count; col++)
                            worksheet.Cell(row + 2, col + 1).Value = values[col];
                    }

                    workbook.SaveAs(excelPath);
                }
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
            return "OK";
        }

        /// <summary>
        /// The first used row supplies the element names, and each later row becomes one item
        /// element. Header text that is not a valid XML name, or a row with fewer cells than
        /// headers, throws. The message is then returned in place of XML, so both outcomes are
        /// plain strings.
        /// </summary>
        public static string ExcelToXml(string excelPath)
        {
            try
            {
                using var workbook = new XLWorkbook(excelPath);
                var worksheet = workbook.Worksheets.First();
                var rows = worksheet.RowsUsed().ToList();

                var headers = rows.First().Cells().Select(c => c.GetString()).ToList();

                var root = new XElement("items");

                foreach (var row in rows.Skip(1))
                {
                    var itemElement = new XElement("item");
                    var cells = row.Cells().ToList();
                    for (int i = 0; i < headers.Count; i++)
                        itemElement.Add(new XElement(headers[i], cells[i].GetString()));

                    root.Add(itemElement);
                }

                var doc = new XDocument(root);
                return doc.ToString();
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }
        
        /// <summary>
        /// Returns diagnostic text: a status comment, the raw response, then either a note with the
        /// copied URL or an error comment. Null data returns an empty string without sending
        /// anything.
        /// </summary>
        public static string UploadData(byte[] data)
        {
            string output = "";
            using (MeltetixRestApi meltetixRestApi = new MeltetixRestApi(HostSettings.Url("https://upload.example/FileUploadHandler.ashx?/&command=upload"), null))
            {
                if (data != null)
                {
                    var ret = meltetixRestApi.Send(data);

                    // Builds the status as the numeric code, a dash and the code's name, followed
                    // by the description when there is one.
                    var state = (int)meltetixRestApi.webClient.StatusCode + " - " + meltetixRestApi.webClient.StatusCode.ToString();
                    if (!string.IsNullOrEmpty(meltetixRestApi.webClient.StatusCodeDescription))
                        state += ": " + meltetixRestApi.webClient.StatusCodeDescription;
                    
                    output = $"<!-- status: {state} -->"+Environment.NewLine;
                    output += $"{ret}"+Environment.NewLine;

                    try
                    {

                        // The reply is converted from JSON to XML so its "file" value can be read;
                        // when that value is present, the public URL is built from it and copied
                        // to the clipboard.
                        ret = MyUtility.JsonToXml(ret);
                        System.Xml.XmlDocument doc = new XmlDocument();
                        doc.LoadXml(ret);
                        var file = MyUtility.GetStringXmlValue(doc.DocumentElement, "file");
                        if (!string.IsNullOrEmpty(file))
                        {
                            string url = HostSettings.Url("https://cloud.example/pic/") + file;
                            
                            PutDataToClipboardAsync(url);
                            output += $"<!-- Url {url} was inserted into your clipboard. -->" + Environment.NewLine;
                            return output;
                        }
                    }
                    catch (Exception e)
                    {
                        output += $"<!-- Error: {e.ToString()} -->" + Environment.NewLine;
                    }
                }
            }
            return output;
        }
        
        public static async Task PutDataToClipboardAsync(string data)
        {
            // Blank or whitespace-only text is ignored, and a missing clipboard makes the call a
            // silent no-op.
            if (string.IsNullOrWhiteSpace(data))
                return;

            var clipboard = TryGetClipboard();
            if (clipboard != null)
            {
                await clipboard.SetTextAsync(data);
            }
        }
        
        public static async Task<string?> GetTextFromClipboardAsync()
        {
            // Returns null when no clipboard is available.
            var clipboard = TryGetClipboard();
            if (clipboard != null)
            {
                return await clipboard?.GetTextAsync();
            }
            return null;
        }

        private static IClipboard? TryGetClipboard()
        {
            // Only a classic desktop lifetime with MainWindow set supplies a clipboard; any other
            // lifetime, or a call made before the window exists, yields null.
            var top = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
            return top?.Clipboard;
        }

        /// <summary>
        /// The payload is XML-escaped and sits as text inside the operationName element within the
        /// soapAction element. Both elements use the soap prefix bound to namespaceUri, so the
        /// receiver must unescape it rather than read nested XML.
        /// </summary>
        public static string CreateSoapEnvelope(string soapContent, string soapAction="Action", string operationName="SourceXml", string namespaceUri = "http://tempuri.org/")
        {
            var sb = new StringBuilder();

            sb.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            sb.AppendLine($"<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:soap=\"{namespaceUri}\">");
            sb.AppendLine("  <soapenv:Header />");
            sb.AppendLine("  <soapenv:Body>");
            sb.AppendLine($"   <soap:{soapAction}>");
            sb.AppendLine($"     <soap:{operationName}>");
            sb.AppendLine($"{LocalUtils.XmlEncode(soapContent)}");
            sb.AppendLine($"     </soap:{operationName}>");
            sb.AppendLine($"   </soap:{soapAction}>");
            sb.AppendLine("  </soapenv:Body>");
            sb.AppendLine("</soapenv:Envelope>");

            return sb.ToString();
        }

        public static async Task<string> SendSoapRequestAsync(string url, string soapContent, string soapAction="Action", string operationName="SourceXml", string namespaceUri = "http://tempuri.org/")
        {
            try
            {
                using var httpClient = new HttpClient();

                var content = new StringContent(LocalUtils.CreateSoapEnvelope(soapContent, soapAction, operationName, namespaceUri), System.Text.Encoding.UTF8, "text/xml");
                // Clearing drops the content type that StringContent set, so only the explicit
                // header below is sent. SOAPAction is the namespace without its trailing slash, a
                // slash and the action, all in double quotes.
                content.Headers.Clear(); // Override default Content-Type
                content.Headers.Add("Content-Type", "text/xml;charset=utf-8");
                content.Headers.Add("SOAPAction", $"\"{namespaceUri.TrimEnd('/')}/{soapAction}\"");

                var response = await httpClient.PostAsync(url, content);
                // A non-success status throws and is caught, so callers get either the body or an
                // exception message, both as strings.
                response.EnsureSuccessStatusCode();

                return await response.Content.ReadAsStringAsync();
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }
        public static string XmlEncode(string input)
        {
            // SecurityElement.Escape replaces <, >, ", ' and & with their entities; a null input
            // returns null.
            return SecurityElement.Escape(input);
        }

        /// <summary>
        /// Takes the first ActionResult element in the tempuri namespace anywhere in the reply and
        /// HTML-decodes its text once. It then escapes any stray ampersands and parses the result.
        /// An absent or empty element throws InvalidOperationException; malformed XML throws from
        /// Parse.
        /// </summary>
        public static XDocument ExtractDecodedActionResultAsXml(string soapXml)
        {
            var doc = XDocument.Parse(soapXml);
            XNamespace tempuri = "http://tempuri.org/";
            var encoded = doc.Descendants(tempuri + "ActionResult")?.FirstOrDefault()?.Value;

            if (string.IsNullOrEmpty(encoded))
                throw new InvalidOperationException("ActionResult not found.");
            
            return XDocument.Parse(SanitizeXml(System.Net.WebUtility.HtmlDecode(encoded)));
        }
        
        /// <summary>
        /// For example, "a &amp; b" becomes "a &amp;amp; b" while "&amp;lt;" stays, and an entity
        /// outside the list, such as "&amp;nbsp;", becomes "&amp;amp;nbsp;".
        /// </summary>
        private static string SanitizeXml(string xml)
        {
            // Escape loose ampersands not already part of XML entities
            return Regex.Replace(xml, @"&(?!amp;|lt;|gt;|quot;|apos;|#\d+;|#x[a-fA-F0-9]+;)", "&amp;");
        }

        public static string RemoveDirective(string data, string dir)
        {
            // Any text containing "#" plus dir passes this check, even a longer name such as
            // "#DIRX". Only blocks whose content exactly matches the value from GetDirective are
            // removed, in both the BEGIN/END form and the "=value;" form.
            if (data.Contains("#"+dir))
            {
                var d = data.GetDirective(dir);
                data = data.Replace("#"+dir+"_BEGIN;"+d+"#"+dir+"_END;", "");
                data = data.Replace("#"+dir+"="+d+";", "");
            }

            return data;
        }
        
        public static string ComputeHash(string input, string algorithm = "SHA256")
        {
            HashAlgorithm hasher;
            
            // The name is matched case-insensitively, and an unknown name throws ArgumentException
            // before any hashing.
            switch (algorithm.ToUpper())
            {
                case "MD5":
                    hasher = MD5.Create();
                    break;
                case "SHA1":
                    hasher = SHA1.Create();
                    break;
                case "SHA256":
                    hasher = SHA256.Create();
                    break;
                case "SHA384":
                    hasher = SHA384.Create();
                    break;
                case "SHA512":
                    hasher = SHA512.Create();
                    break;
                default:
                    throw new ArgumentException("Unsupported hash algorithm", nameof(algorithm));
            }
            
            using (hasher)
            {
                var bytes = Encoding.UTF8.GetBytes(input);
                var hash = hasher.ComputeHash(bytes);
                // Output is lowercase hex with no separators, two characters per byte: 64
                // characters for SHA256 and 32 for MD5.
                return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant(); // hex string
            }
        }
        
        public static string MinifyJson(string prettyJson)
        {
            using var doc = JsonDocument.Parse(prettyJson);
            return JsonSerializer.Serialize(doc.RootElement);
        }
        
        public static string MinifyJsonNewtonsoft(string json)
        {
            return JToken.Parse(json).ToString(Newtonsoft.Json.Formatting.None);
        }
        
        /// <summary>
        /// Windows uses shell execute with the associated app, Linux uses xdg-open and macOS uses
        /// open. With unknownFile, macOS hands the path to Finder, while Linux ignores the flag.
        /// Other systems do nothing. ArgumentList passes paths with spaces as single arguments, and
        /// a missing launcher throws from Process.Start.
        /// </summary>
        public static void OpenFile(string filePath, bool unknownFile=false)
        {
            if (OperatingSystem.IsWindows())
            {
                Process.Start(new ProcessStartInfo(filePath) { UseShellExecute = true });
            }
            else if (OperatingSystem.IsLinux() || OperatingSystem.IsMacOS())
            {
                var startInfo = new ProcessStartInfo(OperatingSystem.IsMacOS() ? "open" : "xdg-open");
                if (unknownFile && OperatingSystem.IsMacOS())
                {
                    startInfo.ArgumentList.Add("-a");
                    startInfo.ArgumentList.Add("Finder");
                }
                startInfo.ArgumentList.Add(filePath);
                Process.Start(startInfo);
            }
        }

        /// <summary>
        /// Waits up to three seconds and expects a JSON object with a string "version". A timeout,
        /// a missing or non-string property, or a badly formed version all throw, and none is
        /// caught here, so the method returns a Version or throws.
        /// </summary>
        public static async Task<Version?> GetLatestVersionAsync()
        {
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(3) };

            var json = await client.GetStringAsync(HostSettings.Url("https://updates.example/files/zst/update.json"));

            var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            
            root = root.GetProperty("version");
            var version = root.GetString();
            
            return new Version(version);
        }
    }
}

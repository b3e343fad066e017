/*
 * Provides context-aware autocompletion and a simple check for a line-based directive language
 * edited in an AvaloniaEdit text area. On every request the provider rescans the whole document
 * text. It records where each known value directive (#NAME=...;) and each section (#NAME_BEGIN;
 * ... #NAME_END;) spans, then picks the narrowest span that holds the caret. ShowCompletion uses
 * that result in one of two ways: it offers a value directive's allowed values, certificates or a
 * file picker, or it lists the directives still allowed at that spot, filtered by
 * GetAvailableDirectives against the static _completions table. Each offered item is a
 * DirectiveCompletionData, which inserts its snippet, places the caret and, for value directives,
 * queues another ShowCompletion so values are offered right after the directive is chosen.
 */
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using AvaloniaEdit.CodeCompletion;
using AvaloniaEdit.Document;
using AvaloniaEdit.Editing;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using SoltaVo.Standard;

namespace MELTETIX.SimpleTestGUI.Utilities
{
    public class DirectiveCompletionProvider
    {
        /// <summary>
        /// Owner window for the certificate file dialog; when it is null, the file dialog branch in
        /// ShowCompletion shows no dialog.
        /// </summary>
        private readonly Window ParentWindow;

        public DirectiveCompletionProvider(Window parentWindow)
        {
            ParentWindow = parentWindow;
        }

        /// <summary>
        /// Returns the Directive of the innermost known span containing offset, or an empty string
        /// when the caret is in no span. Results are a section directive such as "#HEADERS" or a
        /// value directive such as "#URL=". The whole text is rescanned on each call.
        /// </summary>
        private string GetContainingBlockName(string text, int offset, bool includeEqual = false)
        {
            // Rebuilt from scratch on every call so spans from earlier document text never carry
            // over.
            _positions = new List<DirectivePosition>();

            foreach (Match m in Regex.Matches(text, @"#(?<name>\w+)_BEGIN;"))
            {
                string name = m.Groups["name"].Value;
                // Only table entries flagged as sections count, matched by Name without the '#'
                // and '_BEGIN;', so an unknown #FOO_BEGIN; creates no span.
                DirectiveCompletion? c = _completions.FirstOrDefault(c => c.Name == name && c.IsSection);
                if (c != null)
                {
                    // The span starts just after "_BEGIN;" so the marker itself is not inside its
                    // own block.
                    int start = m.Index + m.Length;
                    // The search for the end marker starts after the begin marker; an unclosed
                    // section runs to the end of the text, so a block still counts as open while
                    // it is being typed.
                    int end = text.IndexOf("#" + name + "_END;", start, StringComparison.Ordinal);

                    _positions.Add(new DirectivePosition
                    {
                        Name = name,
                        Directive = c.Directive,
                        Start = start,
                        End = end < 0 ? text.Length : end
                    });
                }
            }

            foreach (Match m in Regex.Matches(text, @"#(?<name>\w+)="))
            {
                // The whole match text, e.g. "#URL=", must equal a table Directive, so only
                // value-type entries can match here; flags and sections end differently.
                DirectiveCompletion? c = _completions.FirstOrDefault(c => c.Directive == m.Value);
                if (c != null)
                {
                    int start = m.Index + m.Length;
                    // The value ends at the next ';' anywhere after '=', or at the end of the text
                    // when none follows.
                    int end = text.IndexOf(';', start);

                    _positions.Add(new DirectivePosition
                    {
                        Name = c.Name,
                        Directive = c.Directive,
                        Start = start,
                        End = end < 0 ? text.Length : end
                    });
                }
            }

            // Both bounds are inclusive and the shortest span wins. Example: for "#URL=abc;" the
            // span is 5..8, so a caret at 5 (right after '=') or at 8 (on ';') yields "#URL=". A
            // value directive written inside a section outranks the longer section span.
            return _positions
                .Where(c => c.Start <= offset && offset <= c.End)
                .OrderBy(c => c.End - c.Start)
                .FirstOrDefault()?.Directive ?? string.Empty;
        }

        /// <summary>
        /// Holds the spans from the latest GetContainingBlockName call only; nothing else reads it.
        /// </summary>
        private List<DirectivePosition> _positions = new List<DirectivePosition>();

        private readonly List<DirectiveCompletion> _completions = new()
        {

            new DirectiveCompletion( "METHOD", "#METHOD=", "Výběr metody: POST|GET|PUT|DELETE|SYBEDOR_SOAP|...","#METHOD=;",false, "", "POST|GET|PUT|DELETE|SYBEDOR_SOAP" ),
            new DirectiveCompletion( "AUTH_METHOD", "#AUTH_METHOD=", "Výběr metody: POST|GET|PUT|DELETE|SOAP|...","#AUTH_METHOD=;",false, "", "POST|GET|PUT|DELETE|SYBEDOR_SOAP", "#AUTH_DIRS" ),
            new DirectiveCompletion( "URL", "#URL=", "Kompletní URL adresa (https://api.server.example/api/authorized-services/update-service-task/v1)" +Environment.NewLine+ "V adrese může být direktiva #DNES#, která se nahradí aktuálním datem." +Environment.NewLine+ "Dále je v adrese možné využít i substituce $in{} za předpokladu, že tělo zprávy je validní XML","#URL=;" ),
            new DirectiveCompletion( "URL_PATH", "#URL_PATH=", "Doplnění adresy (např.: /endpoint)" +Environment.NewLine+ "V adrese může být direktiva #DNES#, která se nahradí aktuálním datem." +Environment.NewLine+ "Dále je v adrese možné využít i substituce $in{} za předpokladu, že tělo zprávy je validní XML","#URL_PATH=;" ),
            new DirectiveCompletion( "HEADERS", "#HEADERS", "Blok hlaviček požadavku (na každém řádku jedna hlavička, název od hodnoty je oddělený znakem |)","#HEADERS_BEGIN;\n\r#HEADERS_END;", true, content: 2 ),
            new DirectiveCompletion( "BODY_ITEMS", "#BODY_ITEMS", "Blok těla zprávy jako NameValueCollection těla (na každém řádku jedna hlavička, název od hodnoty je oddělený znakem |)", "#BODY_ITEMS_BEGIN;\n\r#BODY_ITEMS_END;", true, "#BODY_DATA", "", "", 1 ),
            new DirectiveCompletion( "AUTH", "#AUTH=", "Způsob ověření (např.: none|Token|basic|Ntml|BearerToken)","#AUTH=;",false, "", "none|Token|basic|Ntml|BearerToken" ),
            new DirectiveCompletion( "AUTH_TOKEN_NAME", "#AUTH_TOKEN_NAME=", "Název tokenu pro #AUTH=Token","#AUTH_TOKEN_NAME=;",false, "", "token" ),
            new DirectiveCompletion( "USE_DEFAULT_CREDENTIALS", "#USE_DEFAULT_CREDENTIALS=", "Použít přihlašovací údaje uživatele","#USE_DEFAULT_CREDENTIALS=;",false, "", "true|false" ),            
            new DirectiveCompletion( "AUTH_TYPE", "#AUTH_TYPE=", "Typ autorizační hlavičky","#AUTH_TYPE=;",false, "", "Bearer" ),            
            new DirectiveCompletion( "AUTH_URL", "#AUTH_URL=", "URL pro získání tokenu (https://externalservicesmanagement-test.shop.example/sign-in)","#AUTH_URL=;",false, "", "" ),            
            new DirectiveCompletion( "AUTH_TOKEN", "#AUTH_TOKEN=", "Element s tokenem v odpovědi","#AUTH_TOKEN=;", false, "", "accessToken|access_token" ),
            new DirectiveCompletion( "USER", "#USER=", "Uživatelské jméno (pro basic/Ntml)","#USER=;" ),
            new DirectiveCompletion( "PASSWORD", "#PASSWORD=", "Uživatelské heslo (pro basic/Ntml)","#PASSWORD=;" ),
            new DirectiveCompletion( "DOMAIN", "#DOMAIN=", "Doména (pro Ntml)","#DOMAIN=;" ),
            new DirectiveCompletion( "CERT_FILE", "#CERT_FILE=", "Cesta k certifikátu","#CERT_FILE=;",allowedValues: "@cert_files@"),
            new DirectiveCompletion( "CERT_PASSWORD", "#CERT_PASSWORD=", "Heslo k certifikátu","#CERT_PASSWORD=;" ),
            new DirectiveCompletion( "CERT", "#CERT=", "Výběr certifikátu (tato direktiva je využitelná pouze zde. Nelze ji přenést do IS TALTATIA, kde naopak funguje direktiva #CERT_ID=;)","#CERT=;",allowedValues: "@certificates@"),
            new DirectiveCompletion( "AUTH_DIRS", "#AUTH_DIRS", "Blok autorizačních direktiv","#AUTH_DIRS_BEGIN;\n#AUTH_DIRS_END;", true, content: 2 ),
            new DirectiveCompletion( "AUTH_HEADERS", "#AUTH_HEADERS", "Blok hlaviček požadavku na autorizační token (na každém řádku jedna hlavička, název od hodnoty je oddělený znakem |)","#AUTH_HEADERS_BEGIN;\n#AUTH_HEADERS_END;", true, onlyForDirectives: "#AUTH_DIRS", content: 2 ),
            new DirectiveCompletion( "AUTH_BODY_DATA", "#AUTH_BODY_DATA", "Tělo požadavku (Xml nebo Json) pro autorizační token","#AUTH_BODY_DATA_BEGIN;\n#AUTH_BODY_DATA_END;", true, onlyForDirectives: "#AUTH_DIRS", content: 1 ),
            new DirectiveCompletion( "REQUEST_SIGNATURE", "#REQUEST_SIGNATURE=", "HMAC podpis přesných odchozích bajtů těla požadavku.","#REQUEST_SIGNATURE=;", allowedValues: "sha256|sha384|sha512"),
            new DirectiveCompletion( "REQUEST_SIGNATURE_SECRET", "#REQUEST_SIGNATURE_SECRET=", "Tajný klíč HMAC; podporuje také zakódování MELTETIX !enc:!.","#REQUEST_SIGNATURE_SECRET=;"),
            new DirectiveCompletion( "REQUEST_SIGNATURE_HEADER_KEY", "#REQUEST_SIGNATURE_HEADER_KEY=", "Hlavička pro výsledný HMAC podpis.","#REQUEST_SIGNATURE_HEADER_KEY=;", allowedValues: "X-Signature"),
            new DirectiveCompletion( "JWT_ALG", "#JWT_ALG=", "Podpis JWT: ES256 (Apple, P-256) nebo RS256 (Google, RSA alespoň 2048 bitů).","#JWT_ALG=;", allowedValues: "ES256|RS256"),
            new DirectiveCompletion( "JWT_KEY", "#JWT_KEY", "Privátní PEM klíč zakódovaný MELTETIX jako !enc:!. V agentovi patří do definice služby.","#JWT_KEY_BEGIN;\n\n#JWT_KEY_END;", true, content: 1),
            new DirectiveCompletion( "JWT_KID", "#JWT_KID=", "Identifikátor podpisového klíče; pro Apple vyplňte Key ID.","#JWT_KID=;"),
            new DirectiveCompletion( "JWT_ISS", "#JWT_ISS=", "Vydavatel JWT: Apple Team ID nebo Google service-account client_email.","#JWT_ISS=;"),
            new DirectiveCompletion( "JWT_CLAIMS", "#JWT_CLAIMS", "Další claims jako JSON objekt, např. scope a aud pro Google. iss, iat a exp nastavuje program.","#JWT_CLAIMS_BEGIN;\n\n#JWT_CLAIMS_END;", true, content: 1),
            new DirectiveCompletion( "JWT_TTL_SEC", "#JWT_TTL_SEC=", "Platnost JWT v sekundách (1–3600). Apple 1800, Google 3600.","#JWT_TTL_SEC=;", allowedValues: "1800|3600"),
            new DirectiveCompletion( "JWT_RESULT", "#JWT_RESULT;", "Dosadí podepsaný JWT do hlavičky nebo těla, také uvnitř autentizačního podvolání.","#JWT_RESULT;", onlyForDirectives: "#HEADERS|#AUTH_HEADERS|#BODY_DATA|#AUTH_BODY_DATA|#BODY_ITEMS", canRepeat: true),
            new DirectiveCompletion( "HTTP_HANDLER", "#HTTP_HANDLER=", "WINHTTP: na Windows použije WinHTTP, na Macu nativní transport moderního .NET.","#HTTP_HANDLER=;", allowedValues: "WINHTTP"),
            new DirectiveCompletion( "HTTP_VERSION", "#HTTP_VERSION=", "Vyžaduje HTTP/2. Transport se zvolí podle platformy; funguje na Windows i Macu.","#HTTP_VERSION=;", allowedValues: "2.0"),
            new DirectiveCompletion( "LOG_WITH_SECRET", "#LOG_WITH_SECRET;","Vypne maskování tajných hodnot v HTTP logu, včetně autentizačního podvolání.","#LOG_WITH_SECRET;"),
            new DirectiveCompletion( "TIME_TRACE", "#TIME_TRACE=", "Časový log agenta v režimu CLIENT: ON vybere prodlevy s kontextem, FULL zapíše vše. SERVER používá HTTP hlavičku time-trace.","#TIME_TRACE=;", allowedValues: "ON|FULL"),
            new DirectiveCompletion( "TIMEOUT_SEC", "#TIMEOUT_SEC=", "Timeout HTTP požadavku v sekundách.","#TIMEOUT_SEC=;"),
            new DirectiveCompletion( "AUTH_URL_PATH", "#AUTH_URL_PATH=", "Cesta pro získání přístupového tokenu, např. /token pro Google.","#AUTH_URL_PATH=;"),
            new DirectiveCompletion( "AUTH_TOKEN_EXPIRES_IN", "#AUTH_TOKEN_EXPIRES_IN=", "Element odpovědi s délkou platnosti tokenu v sekundách.","#AUTH_TOKEN_EXPIRES_IN=;", allowedValues: "expires_in"),
            new DirectiveCompletion( "AUTH_TIMEOUT_SEC", "#AUTH_TIMEOUT_SEC=", "Timeout autentizačního podvolání v sekundách.","#AUTH_TIMEOUT_SEC=;", onlyForDirectives: "#AUTH_DIRS"),
            new DirectiveCompletion( "BODY_DATA", "#BODY_DATA", "Tělo požadavku, např. JSON, XML nebo formulářová data.","#BODY_DATA_BEGIN;\n\n#BODY_DATA_END;", true, notAllowedDirective: "#BODY_ITEMS", content: 1, canRepeat: false),
            new DirectiveCompletion( "REST_XML_TO_JSON", "#REST_XML_TO_JSON;","Převod XML do JSON","#REST_XML_TO_JSON;" ),
            new DirectiveCompletion( "WITHOUT_ROOT", "#WITHOUT_ROOT;","Odebrání root elementu z JSON","#WITHOUT_ROOT;" ),
            new DirectiveCompletion( "TIMEOUT", "#TIMEOUT=", "Timeout požadavku","#TIMEOUT=;" ),
            new DirectiveCompletion( "RESPONSE_BODY_IS_FILE", "#RESPONSE_BODY_IS_FILE;","Výsledek jako soubor","#RESPONSE_BODY_IS_FILE;" ),
            new DirectiveCompletion( "RESPONSE_FILE_TO_HEX", "#RESPONSE_FILE_TO_HEX;","Soubor převede na HEX","#RESPONSE_FILE_TO_HEX;" ),
            new DirectiveCompletion( "RESPONSE_FILE_TO_BASE64", "#RESPONSE_FILE_TO_BASE64;","Soubor převede na base64","#RESPONSE_FILE_TO_BASE64;" ),
            new DirectiveCompletion( "FILE_UPLOADS", "#FILE_UPLOADS;","Data jako soubor pro UploadFile()","#FILE_UPLOADS;" ),
            new DirectiveCompletion( "UPLOAD_STRING", "#UPLOAD_STRING;","Data se pošlou jako UploadString()","#UPLOAD_STRING;" ),
            new DirectiveCompletion( "", "Content-Type|", "Header: Content-Type určuje obsah těla požadavku","Content-Type|", allowedValues: "application/json|application/json;charset=utf-8|xml/text", onlyForDirectives: "#HEADERS|#AUTH_HEADERS" ),
            new DirectiveCompletion( "", "Token|", "Header: Autentizační token","Token|", onlyForDirectives: "#HEADERS|#AUTH_HEADERS" ),
            new DirectiveCompletion( "SOURCE_COND", "#SOURCE_COND=", "Pro analýzu CMD: něco jako: //root[./e_mail_real/text()='email@company.example']","#SOURCE_COND=;" ),
            new DirectiveCompletion( "RESULT_COND", "#RESULT_COND=", "Pro analýzu CMD: něco jako: //root[./e_mail_real/text()='email@company.example']","#RESULT_COND=;" ),
            new DirectiveCompletion( "SOURCE_CONTAINS", "#SOURCE_CONTAINS=", "Pro analýzu CMD: něco jako: email@company.example","#SOURCE_CONTAINS=;" ),
            new DirectiveCompletion( "RESULT_CONTAINS", "#RESULT_CONTAINS=", "Pro analýzu CMD: něco jako: email@company.example","#RESULT_CONTAINS=;" ),
            new DirectiveCompletion( "LOG_CONTAINS", "#LOG_CONTAINS=", "Pro analýzu CMD: něco jako: email@company.example nebo //#xLOG_CONTAINS=4D336A5A-FC4C-4A91-A454-87A05BA19B1D;","#LOG_CONTAINS=;" ),
            new DirectiveCompletion( "PING", "#PING=", "Pro analýzu Term: číslo","#PING=;" ),
            new DirectiveCompletion( "ITEM", "#ITEM=", "Pro převod Xml do excelu: název elementu item","#ITEM=;" ),
            new DirectiveCompletion( "NO_HISTORY", "#NO_HISTORY;","Výsledek se nebude zapisovat do historie volání.","#NO_HISTORY;" ),
            new DirectiveCompletion( "WEBCLIENT", "#WEBCLIENT","Pro komunikaci se použije starší(obsolete) metoda WebClient namísto aktuálního HttpClient.","#WEBCLIENT;" ),
            new DirectiveCompletion( "IGNORE_SSL_ERRORS", "#IGNORE_SSL_ERRORS","Budou ignorovány chyby při SSL (např. neplatný certifikát).","#IGNORE_SSL_ERRORS;" ),
            new DirectiveCompletion( "ALLOW_AUTO_REDIRECT", "#ALLOW_AUTO_REDIRECT;","Povoluje HttpClientovi automatické přesměrování.","#ALLOW_AUTO_REDIRECT;" ),
        };

        /// <summary>
        /// Collects "#NAME" for every "#NAME_BEGIN;" in the text, so the keys compare directly with
        /// section Directive values.
        /// </summary>
        private HashSet<string> ExtractSectionNames(string text) => Regex.Matches(text, @"#(\w+)_BEGIN;").Cast<Match>().Select(m => "#" + m.Groups[1].Value).ToHashSet();
        /// <summary>
        /// Normalises each directive occurrence to the table's key form. The lazy name stops at the
        /// first terminator, so "#HEADERS_BEGIN;" gives "#HEADERS", "#URL=x;" gives "#URL=" and
        /// "#NO_HISTORY;" gives "#NO_HISTORY;".
        /// </summary>
        private HashSet<string> ExtractDirectives(string text) => Regex.Matches(text, @"#(?<name>\w+?)(?:_BEGIN;|=|;)").Cast<Match>().Select(m => m.Groups["name"].Value switch { string name when m.Value.EndsWith("=") => "#" + name + "=", string name when m.Value.EndsWith("_BEGIN;") => "#" + name, string name => "#" + name + ";" }).ToHashSet();

        /// <summary>
        /// Filters the table for the caret position. An entry is dropped when it is excluded by the
        /// enclosing section, when it is a section already present or barred by a present section,
        /// when it is a non-repeatable directive already used, or when it is restricted to other
        /// sections.
        /// </summary>
        public IEnumerable<DirectiveCompletion> GetAvailableDirectives(string text, int offset)
        {
            var existingSections = ExtractSectionNames(text);
            var existingDirectives = ExtractDirectives(text);

            string insideBlock = GetContainingBlockName(text, offset);

            foreach (var c in _completions)
            {
                if (!string.IsNullOrEmpty(insideBlock))
                {
                    // p is found for any non-empty insideBlock, because that value always comes
                    // from a table Directive.
                    var p = _completions.FirstOrDefault(c => c.Directive == insideBlock);
                    var containsCurrentSection = c.OnlyForDirectives.Split('|').Contains(insideBlock);

                    // Every section entry in the table has a non-zero Content. Inside one, only
                    // entries whose OnlyForDirectives names it survive. Inside #AUTH_DIRS that
                    // leaves at most AUTH_METHOD, AUTH_HEADERS, AUTH_BODY_DATA and
                    // AUTH_TIMEOUT_SEC.
                    if (p.Content != 0)
                    {
                        if (!containsCurrentSection)
                        {
                            continue;
                        }
                    }
                }

                // A section is offered only if it does not exist yet and its NotAllowedDirective
                // section does not exist either. This makes BODY_DATA and BODY_ITEMS exclude each
                // other. The empty default never blocks, since the extracted names always have at
                // least one word character.
                if (!c.IsSection || (!existingSections.Contains(c.Directive) && !existingSections.Contains(c.NotAllowedDirective)))
                {
                    // Only JWT_RESULT sets CanRepeat, so it is the only entry offered again once
                    // it appears in the text.
                    if (c.CanRepeat || !existingDirectives.Contains(c.Directive))
                    {
                        // At top level insideBlock is empty, and a non-empty OnlyForDirectives
                        // list never contains "", so section-restricted entries such as the header
                        // names stay hidden outside their sections.
                        if (c.OnlyForDirectives == "" || c.OnlyForDirectives.Split('|').Contains(insideBlock))
                        {
                            yield return c;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Fills and opens a completion window for the caret. It is async void, so the UI caller
        /// does not wait, and the method may finish after the file dialog closes.
        /// </summary>
        public async void ShowCompletion(TextArea textArea)
        {
            var text = textArea.Document.Text;
            var insideBlock = GetContainingBlockName(text, textArea.Caret.Offset);

            var window = new CompletionWindow(textArea);
            var completionData = window.CompletionList.CompletionData;

            // Caret sits in the value part of a directive such as "#AUTH=|;", so values are listed
            // instead of directives.
            if (!string.IsNullOrEmpty(insideBlock) && insideBlock.EndsWith("="))
            {
                var directiveCompletion = _completions.FirstOrDefault(c => c.Directive == insideBlock);
                var allowedValues = directiveCompletion.AllowedValues;

                if(allowedValues != null)
                {
                    if (allowedValues == "@certificates@")
                    {
                        // Certificates are read from the LocalMachine store first and then from
                        // CurrentUser, and all of them go into the same list.
                        var certificates = CertificateHelper.GetAvailableCertificates(System.Security.Cryptography.X509Certificates.StoreLocation.LocalMachine);

                        foreach(var certificate in certificates) {
                            // The displayed text is the certificate name. The inserted snippet is
                            // "Storage|Id|Name", so the value written into the directive carries
                            // the store and identifier as well.
                            completionData.Add(new DirectiveCompletionData(new DirectiveCompletion("", certificate.Name, "Thumbprint: " + certificate.Id + ", platnost od: " + certificate.NotAfter.ToString(), certificate.Storage + "|" + certificate.Id + "|" + certificate.Name), textArea, this));
                        }

                        certificates = CertificateHelper.GetAvailableCertificates(System.Security.Cryptography.X509Certificates.StoreLocation.CurrentUser);

                        foreach (var certificate in certificates) {

                            completionData.Add(new DirectiveCompletionData(new DirectiveCompletion("", certificate.Name, "Thumbprint: " + certificate.Id + ", platnost od: " + certificate.NotAfter.ToString(), certificate.Storage + "|" + certificate.Id + "|" + certificate.Name), textArea, this));
                        }

                        // Shown here and returned early, so the final Show below does not run a
                        // second time.
                        window.Show();

                        return;
                    }
                    else if (allowedValues == "@cert_files@")
                    {
                        // Lets the user pick a single .pfx or .p12 file instead of choosing from a
                        // list.
                        var dialog = new OpenFileDialog {
                            Title = "Vybrat soubor s certifikátem",
                            AllowMultiple = false,
                            Filters = new List<FileDialogFilter>
                            {
                                new FileDialogFilter { Name = "Certifikáty", Extensions = { "pfx", "p12" } }
                            }
                        };

                        var parent = ParentWindow;
                        // Without a parent window no dialog opens, and control falls through to
                        // the final Show with an empty list.
                        if (parent is not null)
                        {
                            var result = await dialog.ShowAsync(parent);

                            if (result is not null && result.Length > 0)
                            {
                                string selectedFile = result[0];

                                // The path is inserted at the caret's position after the dialog
                                // closes, and no completion window is shown.
                                textArea.Document.Insert(textArea.Caret.Offset, selectedFile);
                            }

                            return;
                        }
                    }
                    else
                    {
                        // Each '|' item becomes its own entry used as both text and snippet. For
                        // example, #METHOD= offers POST, GET, PUT, DELETE and SYBEDOR_SOAP.
                        var values = allowedValues.Split('|');

                        foreach (var value in values) {
                            completionData.Add(new DirectiveCompletionData(new DirectiveCompletion("", value, value, value), textArea, this));
                        }
                    }
                }
            }
            else
            {
                // Caret is at top level or inside a section, so the filtered directive list is
                // offered.
                foreach (var completion in GetAvailableDirectives(text, textArea.Caret.Offset))
                {
                    completionData.Add(new DirectiveCompletionData(completion, textArea, this));
                }
            }

            window.Show();
        }

        /// <summary>
        /// Checks, line by line, that every non-blank line inside #AUTH_DIRS_BEGIN; starts with
        /// #AUTH_, and returns one error per offending line using 1-based line numbers.
        /// </summary>
        public List<ValidationError> Validate(string text)
        {
            // Splitting on '\n' leaves '\r' at line ends, and the Trim below removes it before the
            // suffix checks.
            var lines = text.Split('\n');
            var errors = new List<ValidationError>();
            string? currentSection = null;

            for (int i = 0; i < lines.Length; i++)
            {
                var line = lines[i].Trim();

                // Tracking is flat: a line such as "#AUTH_DIRS_BEGIN;" sets the current section to
                // "AUTH_DIRS", and any later BEGIN line replaces it.
                if (line.StartsWith("#") && line.EndsWith("_BEGIN;"))
                {
                    currentSection = line.Replace("#", "").Replace("_BEGIN;", "");
                    continue;
                }

                // Any END line clears the section, whatever its name, so lines after a nested
                // block's end are no longer checked.
                if (line.StartsWith("#") && line.EndsWith("_END;"))
                {
                    currentSection = null;
                    continue;
                }

                if (currentSection == "AUTH_DIRS")
                {
                    if (!line.StartsWith("#AUTH_") && !string.IsNullOrWhiteSpace(line))
                    {
                        errors.Add(new ValidationError(i + 1,
                            "Nepovolená direktiva uvnitř #AUTH_DIRS_BEGIN; musí začínat #AUTH_"));
                    }
                }
            }

            return errors;
        }

        /// <summary>
        /// Returns the full text of the document line that holds the caret.
        /// </summary>
        private string GetCurrentLine(TextArea area)
        {
            var offset = area.Caret.Offset;
            var line = area.Document.GetLineByOffset(offset);
            return area.Document.GetText(line);
        }
    }

    /// <summary>
    /// One span found by GetContainingBlockName. Start is the first offset after the opening
    /// marker. End is the offset of the closing ';' or "#NAME_END;", or the text length when
    /// neither is found.
    /// </summary>
    public class DirectivePosition
    {
        public string Name { get; set; }
        public string Directive { get; set; }
        public int Start { get; set; }
        public int End { get; set; }
    }

    /// <summary>
    /// Immutable description of one completion entry. The meaning of each field is given at the
    /// _completions table.
    /// </summary>
    public class DirectiveCompletion
    {
        public string Name { get; }
        public string Directive { get; }
        public string Description { get; }
        public string Snippet { get; }
        public bool IsSection { get; }
        public string NotAllowedDirective { get; }
        public string AllowedValues { get; }
        public string OnlyForDirectives { get; }
        public bool CanRepeat { get; } 
        public int Content { get; }

        /// <summary>
        /// Optional strings default to "", which means no exclusion, no value list and no section
        /// restriction. Content defaults to 0, which means no filtering inside the block.
        /// </summary>
        public DirectiveCompletion(string name, string directive, string description, string snippet, bool isSection = false, string notAllowedDirective = "", string allowedValues = "", string onlyForDirectives = "", int content = 0, bool canRepeat = false)
        {
            Name = name;
            Directive = directive;
            Description = description;
            Snippet = snippet;
            IsSection = isSection;
            NotAllowedDirective = notAllowedDirective;
            AllowedValues = allowedValues;
            OnlyForDirectives = onlyForDirectives;
            Content = content;
            CanRepeat = canRepeat;
        }
    }

    /// <summary>
    /// Adapts a DirectiveCompletion to AvaloniaEdit's completion list. It keeps the provider so
    /// that choosing a value directive can reopen completion for its value.
    /// </summary>
    public class DirectiveCompletionData : ICompletionData
    {
        private readonly DirectiveCompletion _completion;
        private readonly TextArea _textArea;
        private DirectiveCompletionProvider _provider;

        public DirectiveCompletionData(DirectiveCompletion completion, TextArea textArea, DirectiveCompletionProvider provider)
        {
            _completion = completion;
            _textArea   = textArea;
            _provider = provider;
        }

        public IImage Image => null;

        /// <summary>
        /// The list shows and matches the Directive, while Complete inserts the separate Snippet.
        /// </summary>
        public string Text => _completion.Directive;

        public object Content => _completion.Directive;

        public object Description => _completion.Description;

        public double Priority => 0;

        /// <summary>
        /// Replaces the typed segment with the snippet, then positions the caret according to the
        /// kind of entry.
        /// </summary>
        public void Complete(
            TextArea textArea,
            ISegment completionSegment,
            EventArgs insertionRequestEventArgs)
        {
            var snippet = _completion.Snippet;

            try
            {
                // When a '#' already precedes the typed segment, the snippet's leading '#' is
                // dropped so it is not doubled. At offset 0 the Substring throws, and the empty
                // catch keeps the full snippet.
                if (textArea.Document.Text.Length > 0 && textArea.Document.Text.Substring(completionSegment.Offset - 1, 1) == "#")
                {
                    snippet = snippet.Substring(1);
                }

                // Posted at Background priority so it runs after the insertion and caret move
                // below. The caret then lies inside the new "#X=" span, and the values for that
                // directive are offered.
                if (snippet.EndsWith("=;")) {
                    Dispatcher.UIThread.Post(() =>
                    {
                        _provider.ShowCompletion(textArea);
                    }, DispatcherPriority.Background);
                }
            }
            catch (Exception) { }

            // The offset is captured before the segment is removed, because the snippet is
            // inserted at that same place.
            int startOffset = completionSegment.Offset;
            
            textArea.Document.Replace(
                completionSegment,
                "");

            textArea.Document.Insert(startOffset, snippet);

            // umístění do '='
            if (snippet.EndsWith("=;"))
            {
                // Puts the caret between '=' and ';'. Example: "#AUTH=;" (length 7) inserted at 10
                // gives caret 16, right before ';'.
                int caretOffset = startOffset + snippet.Length - 1;
                textArea.Caret.Offset = caretOffset;
                return;
            }

            // kurzor pod sekci
            if (_completion.IsSection)
            {
                // The caret goes to the start of the line after the BEGIN marker. Example: in
                // "#BODY_DATA_BEGIN;\n\n#BODY_DATA_END;" the ';' is at 16 and the following '\n'
                // moves it to 18, the empty middle line.
                int endOfLine = snippet.IndexOf(';') + 1;

                // A '\r' and then a '\n' right after ';' are each skipped only when they appear in
                // that order.
                if (endOfLine < snippet.Length && snippet[endOfLine] == '\r')
                    endOfLine++;

                if (endOfLine < snippet.Length && snippet[endOfLine] == '\n')
                    endOfLine++;

                int caretOffset = startOffset + endOfLine;
                textArea.Caret.Offset = caretOffset;
                return;
            }

            // kurzor za ';'
            if (textArea.Document.Text.Length > textArea.Caret.Offset)
            {
                // When a value or flag is completed right before an existing ';', the caret steps
                // over it and a newline is inserted, so typing continues on a fresh line.
                if (textArea.Document.Text[textArea.Caret.Offset] == ';')
                { 
                    textArea.Caret.Offset++;
                    textArea.Document.Insert(textArea.Caret.Offset, "\n");
                }
            }
        }
    }
}

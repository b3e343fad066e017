using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Xml;

namespace SyviRo.Utils;

/// <summary>
/// XML to JSON converter utility.
/// Target: .NET 10.0 / C# 14.0
/// </summary>
public static class XmlToJsonUtils
{
    #region JSON literals (all extracted as constants)
    private const string Null = "null";
    private const string True = "true";
    private const string False = "false";

    // Key structure of a JSON object
    private const string AttrPrefix = "\"@";          // "@AttributeName":
    private const string TextKey = "\"#text\":";      // "#text": value
    private const string QuoteColon = "\":";          // closing quote + colon

    // Escape sequences for JSON strings
    private const string EscapedQuote = "\\\"";      // \"
    private const string EscapedBackslash = "\\\\";  // \\
    private const string EscapedN = "\\n";           // \n
    private const string EscapedR = "\\r";           // \r
    private const string EscapedT = "\\t";           // \t
    private const string EscapedB = "\\b";           // \b
    private const string EscapedF = "\\f";           // \f
    private const string EscapedU = "\\u";           // \u (prefix for unicode escape)
    #endregion

    #region Suffix constants
    private const string SuffixAlwaysInteger = "_json_always_integer";
    private const string SuffixAlwaysDecimal = "_json_always_decimal";
    private const string SuffixAlwaysBool = "_json_always_bool";
    private const string SuffixNull = "_json_null";
    private const string SuffixAlwaysString = "_json_always_string";
    private const string SuffixAlwaysArray = "_json_always_array";
    private const string SuffixInsideAlwaysArray = "_json_inside_always_array";
    private const string RootArrayElementName = "json_always_array";

    // Combined arrays for fast iteration in GetForcedTypeFromSuffix and RemoveTypeSuffix
    // Order matters: longest suffix first ensures correct suffix removal
    [TaltatiaStaticConstantOKAttribute]
    private static readonly string[] AllSuffixStrings =
    [
        SuffixInsideAlwaysArray, SuffixAlwaysInteger, SuffixAlwaysDecimal,
        SuffixAlwaysString, SuffixAlwaysArray, SuffixAlwaysBool,
        SuffixNull
    ];

    /// <summary>
    /// Kept parallel to AllSuffixStrings by index; a null entry marks an array-only suffix that
    /// forces no value type.
    /// </summary>
    [TaltatiaStaticConstantOKAttribute]
    private static readonly DetectedJsonType?[] AllSuffixTypes =
    [
        null, DetectedJsonType.Integer, DetectedJsonType.Decimal,
        DetectedJsonType.String, null, DetectedJsonType.Boolean,
        DetectedJsonType.Null
    ];
    #endregion

    #region Indents
    // Pre-computed indents for fast access (up to 32 levels)
    [TaltatiaStaticConstantOKAttribute]
    private static readonly string[] DefaultIndents = GenerateIndents(32, 2);

    private static string[] GenerateIndents(int maxDepth, int indentSize)
    {
        string[] arr = new string[maxDepth];
        for (int i = 0; i < maxDepth; i++)
        {
            arr[i] = new string(' ', i * indentSize);
        }
        return arr;
    }
    #endregion

    #region Public API
    /// <summary>
    /// Converts XML to JSON using default or indented settings.
    /// </summary>
    /// <param name="xml">Input XML string</param>
    /// <param name="pretty">Format output for readability?</param>
    /// <returns>JSON string</returns>
    public static string Xml2Json(string xml, bool pretty = false)
    {
        if (xml == null) throw new ArgumentNullException(nameof(xml));

        // Use pre-defined settings
        return Xml2Json(xml, pretty ? JsonOutputSettings.Indented : JsonOutputSettings.Default);
    }

    /// <summary>
    /// Converts XML to JSON with full settings control.
    /// </summary>
    public static string Xml2Json(string xml, JsonOutputSettings settings)
    {
        if (xml == null) throw new ArgumentNullException(nameof(xml));
        if (settings == null) throw new ArgumentNullException(nameof(settings));

        Dictionary<string, DetectedJsonType>? typeMap = null;

        if (settings.DetectTypes)
        {
            // First pass: analysis (StringReader - no rewind)
            typeMap = new Dictionary<string, DetectedJsonType>();

            using (var stringReader = new StringReader(xml))
            using (var analysisReader = XmlReader.Create(stringReader))
            {
                AnalyzeTypes(analysisReader, typeMap, settings.UseLocalNames, settings.OmitXmlnsAttributes);
            }
        }

        // Second pass or single pass: generation (StringReader - no rewind)
        using (var stringReader = new StringReader(xml))
        using (var reader = XmlReader.Create(stringReader))
        {
            // The input length is only the starting capacity of the output builder.
            string result = Xml2JsonCore(reader, settings, xml.Length, typeMap);
            // Only the string overload unwraps json_content_for_result; the Stream and XmlReader
            // overloads return the raw result.
            return ExtractContentForResult(result);
        }
    }

    /// <summary>
    /// Converts XML from stream to JSON.
    /// </summary>
    public static string Xml2Json(Stream stream, JsonOutputSettings? settings = null)
    {
        if (stream == null) throw new ArgumentNullException(nameof(stream));
        settings ??= JsonOutputSettings.Default;

        Dictionary<string, DetectedJsonType>? typeMap = null;

        if (settings.DetectTypes)
        {
            // Type detection reads the input twice, so the stream must be rewound between the
            // passes.
            if (!stream.CanSeek)
            {
                throw new InvalidOperationException(
                    "DetectTypes vyžaduje stream s podporou Seek. " +
                    "Použijte string overload nebo nastavte DetectTypes=false.");
            }

            typeMap = new Dictionary<string, DetectedJsonType>();
            long originalPos = stream.Position;

            // CloseInput = false keeps the stream open after the analysis reader is disposed, so
            // it can still be rewound and read again.
            var readerSettings = new XmlReaderSettings { CloseInput = false };
            using (var analysisReader = XmlReader.Create(stream, readerSettings))
            {
                AnalyzeTypes(analysisReader, typeMap, settings.UseLocalNames, settings.OmitXmlnsAttributes);
            }

            // Return stream to original position
            stream.Position = originalPos;
        }

        // This reader closes the stream when disposed, using the default CloseInput setting of a
        // Stream overload.
        using var reader = XmlReader.Create(stream);
        // 4096 is only an initial builder capacity, because a stream's length may not be known.
        return Xml2JsonCore(reader, settings, 4096, typeMap);
    }

    /// <summary>
    /// Converts XML from XmlReader to JSON.
    /// </summary>
    public static string Xml2Json(XmlReader reader, JsonOutputSettings? settings = null)
    {
        if (reader == null) throw new ArgumentNullException(nameof(reader));
        settings ??= JsonOutputSettings.Default;

        // DetectTypes with XmlReader is not supported (requires multiple passes)
        if (settings.DetectTypes)
        {
            // An XmlReader can be read forward only once, so the analysis pass cannot run before
            // generation.
            throw new InvalidOperationException(
                "DetectTypes není podporováno pro XmlReader. " +
                "Použijte string nebo Stream overload.");
        }

        return Xml2JsonCore(reader, settings, 4096, null);
    }
    #endregion

    #region Type analysis
    /// <summary>
    /// First pass over XML to analyze types of individual elements and attributes.
    /// Uses StringBuilder for path building (zero allocations for path manipulation).
    /// </summary>
    private static void AnalyzeTypes(
        XmlReader reader,
        Dictionary<string, DetectedJsonType> typeMap,
        bool useLocalNames,
        bool omitXmlns)
    {
        // Pre-allocate StringBuilder for path (capacity 256 covers most cases)
        var pathBuilder = new StringBuilder(256);

        // Skips the XML declaration, comments and whitespace until the first element; a document
        // without one leaves the map empty.
        while (reader.Read() && reader.NodeType != XmlNodeType.Element) { }

        if (reader.NodeType == XmlNodeType.Element)
        {
            AnalyzeElement(reader, typeMap, pathBuilder, useLocalNames, omitXmlns);
        }
    }

    /// <summary>
    /// Records one type per slash-joined path; sibling elements with the same name share a path, so
    /// their values merge in one entry.
    /// </summary>
    private static void AnalyzeElement(
        XmlReader reader,
        Dictionary<string, DetectedJsonType> typeMap,
        StringBuilder pathBuilder,
        bool useLocalNames,
        bool omitXmlns)
    {
        string name = useLocalNames ? reader.LocalName : reader.Name;
        bool isEmpty = reader.IsEmptyElement;

        // Remember path length before adding current element
        int pathLengthBefore = pathBuilder.Length;

        // Append current element to path
        if (pathBuilder.Length > 0)
        {
            pathBuilder.Append('/');
        }
        pathBuilder.Append(name);
        // The path keeps the raw name with its type suffix, matching what WriteElement appends.
        string currentPath = pathBuilder.ToString();

        // Analysis of attributes
        if (reader.HasAttributes)
        {
            while (reader.MoveToNextAttribute())
            {
                if (omitXmlns && IsXmlnsAttribute(reader.Name))
                    continue;

                string attrName = useLocalNames ? reader.LocalName : reader.Name;
                // Attribute paths use "/@", matching the paths WriteElement builds so lookups find
                // them.
                string attrPath = currentPath + "/@" + attrName;
                UpdateTypeMap(typeMap, attrPath, reader.Value);
            }
            reader.MoveToElement();
        }

        if (isEmpty)
        {
            // Restore path length - we're going back up
            pathBuilder.Length = pathLengthBefore;
            return;
        }

        // Collecting text content for #text
        StringBuilder? textBuilder = null;
        bool endOfElement = false;

        while (!endOfElement && reader.Read())
        {
            switch (reader.NodeType)
            {
                case XmlNodeType.Element:
                    AnalyzeElement(reader, typeMap, pathBuilder, useLocalNames, omitXmlns);
                    break;

                case XmlNodeType.Text:
                case XmlNodeType.CDATA:
                    textBuilder ??= new StringBuilder();
                    textBuilder.Append(reader.Value);
                    break;

                case XmlNodeType.EndElement:
                    endOfElement = true;
                    break;
            }
        }

        // Analysis of text value
        if (textBuilder != null && textBuilder.Length > 0)
        {
            UpdateTypeMap(typeMap, currentPath, textBuilder.ToString());
        }

        // Restore path length - we're going back up
        pathBuilder.Length = pathLengthBefore;
    }

    private static void UpdateTypeMap(
        Dictionary<string, DetectedJsonType> typeMap,
        string path,
        string value)
    {
        var detectedType = DetectType(value);

        // Types widen as more values arrive: Integer with Decimal becomes Decimal, any other mix
        // becomes String, e.g. "1" then "x" gives String.
        if (typeMap.TryGetValue(path, out var existingType))
        {
            if (existingType != detectedType)
            {
                // Compatible types
                if ((existingType == DetectedJsonType.Integer && detectedType == DetectedJsonType.Decimal) ||
                    (existingType == DetectedJsonType.Decimal && detectedType == DetectedJsonType.Integer))
                {
                    typeMap[path] = DetectedJsonType.Decimal;
                }
                else
                {
                    // Incompatible types → String
                    typeMap[path] = DetectedJsonType.String;
                }
            }
        }
        else
        {
            typeMap[path] = detectedType;
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static DetectedJsonType DetectType(string value)
    {
        // Empty text is classified as String, so an empty value at a path forces every value at
        // that path to be written as a string.
        if (string.IsNullOrEmpty(value))
            return DetectedJsonType.String;

        // Fast rejection - string constants are length 4 or 5
        int len = value.Length;

        // Boolean check (most common non-numeric type)
        if (len == 4 && EqualsTrue(value))
            return DetectedJsonType.Boolean;
        if (len == 5 && EqualsFalse(value))
            return DetectedJsonType.Boolean;

        // Null check
        if (len == 4 && EqualsNull(value))
            return DetectedJsonType.Null;

        // Integer check (must be all digits)
        if (IsInteger(value) && long.TryParse(value, out _))
            return DetectedJsonType.Integer;

        // Decimal check (digits + one separator)
        // Use period (.) as invariant format since we normalize ',' to '.' for JSON output
        if (IsDecimal(value) && double.TryParse(value,
            System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture,
            out _))
            return DetectedJsonType.Decimal;

        return DetectedJsonType.String;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static bool EqualsFalse(string value) =>
        value.Length == 5 &&
        (value[0] == 'f' || value[0] == 'F') &&
        (value[1] == 'a' || value[1] == 'A') &&
        (value[2] == 'l' || value[2] == 'L') &&
        (value[3] == 's' || value[3] == 'S') &&
        (value[4] == 'e' || value[4] == 'E');
    #endregion

    #region Core implementation (refactored to extract common logic)
    /// <summary>
    /// Shared core for all Xml2Json overloads.
    /// </summary>
    private static string Xml2JsonCore(
        XmlReader reader,
        JsonOutputSettings settings,
        int estimatedLength,
        Dictionary<string, DetectedJsonType>? typeMap)
    {
        var sb = new StringBuilder(estimatedLength);
        var context = new WriteContext(settings, typeMap);

        // Pre-allocate StringBuilder for path if needed
        StringBuilder? pathBuilder = settings.DetectTypes ? new StringBuilder(256) : null;

        // Find root element
        while (reader.Read() && reader.NodeType != XmlNodeType.Element) { }

        if (reader.NodeType == XmlNodeType.Element)
        {
            string rootName = GetName(reader, context.UseLocalNames);

            // The synthetic json_always_array root element is written as an array
            if (string.Equals(rootName, RootArrayElementName, StringComparison.Ordinal))
            {
                WriteRootAsArray(reader, sb, context, pathBuilder);
            }
            else if (context.WithoutRoot)
            {
                WriteRootContent(reader, sb, context, pathBuilder);
            }
            else
            {
                sb.Append('{');
                if (context.Pretty)
                {
                    sb.Append(context.NewLine);
                }

                // Indent level 1 places the root key one step inside the outer braces.
                WriteElement(reader, sb, context, 1, writeKey: true, pathBuilder);

                if (context.Pretty)
                {
                    sb.Append(context.NewLine);
                }

                sb.Append('}');
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// Writes the root element content WITHOUT the root key.
    /// Used when WithoutRoot = true.
    /// </summary>
    private static void WriteRootContent(
        XmlReader reader,
        StringBuilder sb,
        in WriteContext ctx,
        StringBuilder? pathBuilder)
    {
        // With WithoutRoot the root's attributes and its own text are never written; only child
        // elements appear.
        string name = GetName(reader, ctx.UseLocalNames);
        bool isEmpty = reader.IsEmptyElement;

        // Append root name to path
        pathBuilder?.Append(name);

        if (reader.HasAttributes)
        {
            reader.MoveToElement(); // Move back to element to read children
        }

        if (isEmpty)
        {
            // Empty root element → empty object
            sb.Append("{}");
            return;
        }

        // Buffer to collect children content avoids double pass
        var contentBuffer = new StringBuilder();
        var elementChildren = new ChildInfo[16];
        int elementCount = 0;
        bool endOfElement = false;

        // Single pass through children
        while (!endOfElement && reader.Read())
        {
            switch (reader.NodeType)
            {
                case XmlNodeType.Element:
                    string childName = GetName(reader, ctx.UseLocalNames);
                    int childStart = contentBuffer.Length;

                    // Capture child content to buffer
                    WriteElement(reader, contentBuffer, ctx, 0, writeKey: false, pathBuilder);

                    // Track child location
                    if (elementCount >= elementChildren.Length)
                    {
                        // The array doubles when full, 16, 32, 64, so the number of children is
                        // not limited.
                        var newArr = new ChildInfo[elementChildren.Length * 2];
                        Array.Copy(elementChildren, newArr, elementChildren.Length);
                        elementChildren = newArr;
                    }
                    elementChildren[elementCount++] = new ChildInfo
                    {
                        Name = childName,
                        Start = childStart,
                        Length = contentBuffer.Length - childStart
                    };
                    break;

                case XmlNodeType.EndElement:
                    endOfElement = true;
                    break;
            }
        }

        // A root holding only text or only attributes is also written as {}.
        if (elementCount == 0)
        {
            // No children - empty object
            sb.Append("{}");
            return;
        }

        // Build {child1: value1, child2: value2}
        sb.Append('{');
        if (ctx.Pretty) sb.Append(ctx.NewLine);

        string content = contentBuffer.ToString();

        // Write children inline (flat object, no extra braces)
        bool first = true;
        WriteChildrenCore(sb, content, elementChildren, elementCount, ctx, indent: 0, ref first);

        if (ctx.Pretty) sb.Append(ctx.NewLine);
        sb.Append('}');
    }

    /// <summary>
    /// Writes the synthetic json_always_array element as a JSON array.
    /// The element itself is removed - only its children are output as array items.
    /// Output format: [{...}] or [] for empty.
    /// </summary>
    private static void WriteRootAsArray(
        XmlReader reader,
        StringBuilder sb,
        in WriteContext ctx,
        StringBuilder? pathBuilder)
    {
        bool isEmpty = reader.IsEmptyElement;

        // Append root name to path
        pathBuilder?.Append(RootArrayElementName);

        if (isEmpty)
        {
            // Empty array: []
            sb.Append("[]");
            return;
        }

        // Collect all children content
        var contentBuffer = new StringBuilder();
        var children = new ChildInfo[16];
        int childCount = 0;
        bool endOfElement = false;

        while (!endOfElement && reader.Read())
        {
            switch (reader.NodeType)
            {
                case XmlNodeType.Element:
                    string name = GetName(reader, ctx.UseLocalNames);
                    int start = contentBuffer.Length;

                    // Indent 1 is passed because the children are written inside one array item
                    // object.
                    WriteElement(reader, contentBuffer, ctx, indent: 1, writeKey: false, pathBuilder);

                    if (childCount >= children.Length)
                    {
                        var newArr = new ChildInfo[children.Length * 2];
                        Array.Copy(children, newArr, children.Length);
                        children = newArr;
                    }
                    children[childCount++] = new ChildInfo
                    {
                        Name = name,
                        Start = start,
                        Length = contentBuffer.Length - start
                    };
                    break;

                case XmlNodeType.EndElement:
                    endOfElement = true;
                    break;
            }
        }

        // Output as JSON array: [child1, child2, ...]
        sb.Append('[');
        if (ctx.Pretty)
        {
            sb.Append(ctx.NewLine);
            AppendIndent(sb, 1, ctx);
        }

        // Write all children as array items (Wrap children, not the synthetic root)
        if (childCount > 0)
        {
            // Wrap children in braces for array items (e.g., [{"Id":1}, {"Id":2}])
            sb.Append('{');
            if (ctx.Pretty)
            {
                sb.Append(ctx.NewLine);
            }

            string content = contentBuffer.ToString();
            bool firstChild = true;
            WriteChildrenCore(sb, content, children, childCount, ctx, indent: 1, ref firstChild);

            if (ctx.Pretty)
            {
                sb.Append(ctx.NewLine);
                AppendIndent(sb, 1, ctx);
            }
            sb.Append('}');
        }

        if (ctx.Pretty && childCount > 0)
        {
            sb.Append(ctx.NewLine);
        }
        sb.Append(']');
    }

    /// <summary>
    /// Appends indentation using pre-computed indents or efficient computation.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static void AppendIndent(StringBuilder sb, int indent, in WriteContext ctx)
    {
        // The pre-computed table only holds two-space indents for depths 0 to 31; other sizes or
        // deeper levels are built each time.
        if (ctx.IndentSize == 2 && indent < DefaultIndents.Length)
        {
            sb.Append(DefaultIndents[indent]);
        }
        else
        {
            sb.Append(' ', indent * ctx.IndentSize);
        }
    }

    /// <summary>
    /// Appends a comma and optionally a newline (for pretty printing).
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static void AppendComma(StringBuilder sb, in WriteContext ctx)
    {
        sb.Append(',');
        if (ctx.Pretty)
        {
            sb.Append(ctx.NewLine);
        }
    }

    /// <summary>
    /// Gets element name (LocalName or Name depending on settings).
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static string GetName(XmlReader reader, bool useLocalNames)
        => useLocalNames ? reader.LocalName : reader.Name;

    /// <summary>
    /// Checks if attribute is an xmlns declaration (should be omitted from JSON output).
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static bool IsXmlnsAttribute(string name)
        => string.Equals(name, "xmlns", StringComparison.Ordinal) ||
           name.StartsWith("xmlns:", StringComparison.Ordinal);

    /// <summary>
    /// Checks if element name has a suffix that forces its JSON type.
    /// Uses combined arrays for fast iteration without String.Concat allocations.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static DetectedJsonType? GetForcedTypeFromSuffix(string name)
    {
        for (int i = 0; i < AllSuffixStrings.Length; i++)
        {
            string suffix = AllSuffixStrings[i];
            var type = AllSuffixTypes[i];
            // Array suffixes carry no type, so they are skipped here, and a name like
            // "x_json_inside_always_array" gets no forced type.
            if (type.HasValue && name.EndsWith(suffix, StringComparison.Ordinal))
                return type;
        }
        return null;
    }

    /// <summary>
    /// Checks if element name has an always_array suffix.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static bool HasAlwaysArraySuffix(string name)
        => name.EndsWith(SuffixAlwaysArray, StringComparison.Ordinal) ||
           name.EndsWith(SuffixInsideAlwaysArray, StringComparison.Ordinal);

    /// <summary>
    /// Removes type suffix from element name.
    /// Uses combined array for fast iteration without String.Concat allocations.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static string RemoveTypeSuffix(string name)
    {
        for (int i = 0; i < AllSuffixStrings.Length; i++)
        {
            string suffix = AllSuffixStrings[i];
            if (name.EndsWith(suffix, StringComparison.Ordinal))
            {
                // Only the first matching suffix is removed, so a name carrying two suffixes keeps
                // the inner one.
                return name.Substring(0, name.Length - suffix.Length);
            }
        }
        return name;
    }

    /// <summary>
    /// Writes any XML element to JSON.
    /// </summary>
    private static void WriteElement(
        XmlReader reader,
        StringBuilder sb,
        in WriteContext ctx,
        int indent,
        bool writeKey,
        StringBuilder? pathBuilder)
    {
        // Names of elements and attributes keep their suffix for type and array decisions, while
        // the JSON key uses the name without it.
        string name = GetName(reader, ctx.UseLocalNames);
        bool isEmpty = reader.IsEmptyElement;

        // Step 1: Determine forced type from suffix
        DetectedJsonType? forcedType = GetForcedTypeFromSuffix(name);
        string jsonName = RemoveTypeSuffix(name);

        // Step 2: Build path for type map lookup (optimization: no StringBuilder join)
        int currentPathLength = 0;
        string? currentPathString = null;
        if (pathBuilder != null)
        {
            currentPathLength = pathBuilder.Length;
            // Append current element to path
            if (pathBuilder.Length > 0)
            {
                pathBuilder.Append('/');
            }
            // The path keeps the full name with its suffix, since AnalyzeElement records paths the
            // same way.
            pathBuilder.Append(name);
            currentPathString = pathBuilder.ToString();
        }

        // Step 3: Write key if needed
        if (writeKey)
        {
            if (ctx.Pretty)
            {
                // When a child is written with writeKey false, its key and indent are written
                // later by WriteChildrenCore, not here.
                AppendIndent(sb, indent, ctx);
            }

            sb.Append('"');
            EscapeJsonString(jsonName, sb);
            sb.Append(QuoteColon);

            if (ctx.Pretty)
            {
                sb.Append(' ');
            }
        }

        // Step 4: Collect children
        int attrCount = 0;
        string[]? attrNames = null;
        string[]? attrValues = null;
        string[]? attrPaths = null;
        DetectedJsonType?[]? attrForcedTypes = null;

        // Read attributes if present
        if (reader.HasAttributes)
        {
            // The arrays are sized by the full attribute count, so skipped xmlns entries leave
            // unused slots beyond attrCount.
            int maxAttrs = reader.AttributeCount;
            attrNames = new string[maxAttrs];
            attrValues = new string[maxAttrs];
            attrForcedTypes = new DetectedJsonType?[maxAttrs];

            if (ctx.DetectTypes)
            {
                attrPaths = new string[maxAttrs];
            }

            while (reader.MoveToNextAttribute())
            {
                string attrName = GetName(reader, ctx.UseLocalNames);

                // The xmlns test uses the qualified Name, since with local names "xmlns:a" would
                // appear as "a".
                if (ctx.OmitXmlns && IsXmlnsAttribute(reader.Name))
                    continue;

                // Detect forced type from attribute suffix
                attrForcedTypes[attrCount] = GetForcedTypeFromSuffix(attrName);
                attrNames[attrCount] = RemoveTypeSuffix(attrName);
                attrValues[attrCount] = reader.Value;

                if (attrPaths != null && currentPathString != null)
                    attrPaths[attrCount] = currentPathString + "/@" + attrName;

                attrCount++;
            }
            reader.MoveToElement();
        }

        if (isEmpty)
        {
            // Empty element <foo/> or with attributes <foo attr="value"/>
            WriteEmptyElement(sb, attrNames, attrValues, attrPaths, attrForcedTypes, attrCount, ctx, indent);

            // Step 5: Restore path length - we're going back up
            if (pathBuilder != null)
            {
                pathBuilder.Length = currentPathLength;
            }
            return;
        }

        // Element with content - collect children
        // Pre-allocate array with reasonable initial capacity (grown on overflow)
        var children = new ChildInfo[16];
        int childCount = 0;
        int textStart = -1;
        int textLength = 0;

        // Buffer to collect content avoids double pass
        int bufferStartPos = sb.Length;
        bool endOfElement = false;

        // Single pass: read children and write them to buffer simultaneously
        while (!endOfElement && reader.Read())
        {
            switch (reader.NodeType)
            {
                case XmlNodeType.Element:
                    // Sub-element - write directly to buffer
                    string childName = GetName(reader, ctx.UseLocalNames);
                    int childStart = sb.Length - bufferStartPos;
                    // The child is written without a key; WriteChildrenCore adds the key and
                    // groups repeated names.
                    WriteElement(reader, sb, ctx, indent + 1, writeKey: false, pathBuilder);

                    // Track child location (offset from buffer start)
                    if (childCount >= children.Length)
                    {
                        // Overflow - extend array
                        var newArr = new ChildInfo[children.Length * 2];
                        Array.Copy(children, newArr, children.Length);
                        children = newArr;
                    }
                    children[childCount++] = new ChildInfo
                    {
                        Name = childName,
                        Start = childStart,
                        Length = sb.Length - bufferStartPos - childStart
                    };
                    break;

                case XmlNodeType.Text:
                case XmlNodeType.CDATA:
                    if (textStart < 0)
                        textStart = sb.Length - bufferStartPos;
                    int textStart0 = sb.Length;
                    // Text is written raw and cut out before escaping; adjacent text and CDATA
                    // nodes add up to one value.
                    sb.Append(reader.Value);
                    textLength += sb.Length - textStart0;
                    break;

                case XmlNodeType.EndElement:
                    endOfElement = true;
                    break;
            }
        }

        // Extract text from buffer (before modifications)
        string content = sb.ToString(bufferStartPos, sb.Length - bufferStartPos);
        // Dropping the buffered span before writing the final form keeps the output in order.
        sb.Length = bufferStartPos; // Truncate

        bool hasChildren = childCount > 0;
        bool hasTextValue = textLength > 0;
        bool hasAttrs = attrCount > 0;

        string? textValue = (hasTextValue && textStart >= 0)
            ? content.Substring(textStart, textLength)
            : null;

        // An element with only text becomes a bare value, e.g. <a>5</a> writes "a": "5", or 5 when
        // typed as Integer.
        if (!hasChildren && !hasAttrs && hasTextValue)
        {
            // Only text: "key": "value"
            WriteTypedValue(sb, textValue!, currentPathString, forcedType, ctx);
        }
        else if (!hasChildren && !hasAttrs)
        {
            // Element without content:
            // - With _json_always_string suffix or EmptyAsString → "" (empty string)
            // - Otherwise → null
            if (forcedType == DetectedJsonType.String || ctx.EmptyAsString)
            {
                sb.Append("\"\"");
            }
            else
            {
                sb.Append(Null);
            }
        }
        else
        {
            // Object {...}
            sb.Append('{');
            if (ctx.Pretty)
            {
                sb.Append(ctx.NewLine);
            }

            bool first = true;

            // Write attributes
            WriteAttributes(sb, attrNames, attrValues, attrPaths, attrForcedTypes, attrCount, ctx, indent + 1, ref first);

            // Write text value
            WriteTextValue(sb, textValue, currentPathString, forcedType, ctx, indent + 1, ref first);

            // Write children
            if (hasChildren)
            {
                // Children are written at indent + 1 inside WriteChildrenCore, which adds one more
                // step itself.
                WriteChildrenCore(sb, content, children, childCount, ctx, indent, ref first);
            }

            if (ctx.Pretty)
            {
                sb.Append(ctx.NewLine);
                AppendIndent(sb, indent, ctx);
            }
            sb.Append('}');
        }

        // Step 6: Restore path length - we're going back up to parent level
        if (pathBuilder != null)
        {
            pathBuilder.Length = currentPathLength;
        }
    }

    /// <summary>
    /// Writes an empty element with attributes: {"@attr":"value"} or null if no attributes.
    /// </summary>
    private static void WriteEmptyElement(
        StringBuilder sb,
        string[]? attrNames,
        string[]? attrValues,
        string[]? attrPaths,
        DetectedJsonType?[]? attrForcedTypes,
        int attrCount,
        in WriteContext ctx,
        int indent)
    {
        // An empty element without attributes is always null here; EmptyAsString and the string
        // suffix only apply to start/end pairs such as <a></a>.
        if (attrCount == 0)
        {
            sb.Append(Null);
            return;
        }

        sb.Append('{');
        if (ctx.Pretty)
        {
            sb.Append(ctx.NewLine);
        }

        // Write all attributes
        for (int i = 0; i < attrCount; i++)
        {
            if (i > 0) AppendComma(sb, ctx);
            if (ctx.Pretty)
            {
                AppendIndent(sb, indent + 1, ctx);
            }

            sb.Append(AttrPrefix);
            EscapeJsonString(attrNames![i], sb);
            sb.Append(QuoteColon);

            if (ctx.Pretty)
            {
                sb.Append(' ');
            }

            DetectedJsonType? forcedType = attrForcedTypes?[i];
            WriteTypedValue(sb, attrValues![i], attrPaths?[i], forcedType, ctx);
        }

        if (ctx.Pretty)
        {
            sb.Append(ctx.NewLine);
            AppendIndent(sb, indent, ctx);
        }
        sb.Append('}');
    }

    /// <summary>
    /// Writes attributes (prefix @).
    /// </summary>
    private static void WriteAttributes(
        StringBuilder sb,
        string[]? attrNames,
        string[]? attrValues,
        string[]? attrPaths,
        DetectedJsonType?[]? attrForcedTypes,
        int attrCount,
        in WriteContext ctx,
        int indent,
        ref bool first)
    {
        for (int i = 0; i < attrCount; i++)
        {
            if (!first)
            {
                AppendComma(sb, ctx);
            }
            first = false;

            if (ctx.Pretty)
            {
                AppendIndent(sb, indent, ctx);
            }

            sb.Append(AttrPrefix);
            EscapeJsonString(attrNames![i], sb);
            sb.Append(QuoteColon);

            if (ctx.Pretty)
            {
                sb.Append(' ');
            }

            DetectedJsonType? forcedType = attrForcedTypes?[i];
            WriteTypedValue(sb, attrValues![i], attrPaths?[i], forcedType, ctx);
        }
    }

    /// <summary>
    /// Writes text value (#text key) inside an object.
    /// </summary>
    private static void WriteTextValue(
        StringBuilder sb,
        string? textValue,
        string? path,
        DetectedJsonType? forcedType,
        in WriteContext ctx,
        int indent,
        ref bool first)
    {
        if (textValue == null)
            return;

        if (!first)
        {
            AppendComma(sb, ctx);
        }
        first = false;

        if (ctx.Pretty)
        {
            AppendIndent(sb, indent, ctx);
        }

        sb.Append(TextKey);

        if (ctx.Pretty)
        {
            sb.Append(' ');
        }

        WriteTypedValue(sb, textValue, path, forcedType, ctx);
    }

    /// <summary>
    /// Writes a typed value (string, integer, decimal, boolean, null).
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static void WriteTypedValue(
        StringBuilder sb,
        string value,
        string? path,
        DetectedJsonType? forcedType,
        in WriteContext ctx)
    {
        if (forcedType.HasValue)
        {
            WriteValueWithType(sb, value, forcedType.Value, ctx.CorrectDecimals);
        }
        else if (ctx.DetectTypes && ctx.TypeMap != null && path != null)
        {
            // Lookup type from TypeMap
            if (!ctx.TypeMap.TryGetValue(path, out var type))
            {
                type = DetectedJsonType.String;
            }
            WriteValueWithType(sb, value, type, ctx.CorrectDecimals);
        }
        else
        {
            // Without type detection - always as string
            sb.Append('"');
            EscapeJsonString(value, sb);
            sb.Append('"');
        }
    }

    /// <summary>
    /// Writes value with specific type.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static void WriteValueWithType(
        StringBuilder sb,
        string value,
        DetectedJsonType jsonType,
        bool correctDecimals)
    {
        switch (jsonType)
        {
            case DetectedJsonType.Boolean:
                // A forced Boolean writes false for anything not spelled true in any case, so
                // "yes" and "1" become false.
                sb.Append(EqualsTrue(value) ? True : False);
                break;

            case DetectedJsonType.Null:
                if (EqualsNull(value))
                {
                    sb.Append(Null);
                }
                else
                {
                    sb.Append('"');
                    EscapeJsonString(value, sb);
                    sb.Append('"');
                }
                break;

            case DetectedJsonType.Integer:
                // IsInteger allows spaces and the empty string, so "1 2" or "" would be written as
                // a bare token that is not valid JSON.
                if (IsInteger(value))
                {
                    sb.Append(value);
                }
                else if (EqualsNull(value))
                {
                    sb.Append(Null);
                }
                else
                {
                    sb.Append('"');
                    EscapeJsonString(value, sb);
                    sb.Append('"');
                }
                break;

            case DetectedJsonType.Decimal:
                // IsDecimal accepts several separators and spaces without parsing, e.g. "1.2.3" is
                // passed on as a number.
                if (IsDecimal(value))
                {
                    AppendDecimalValue(sb, value, correctDecimals);
                }
                else if (EqualsNull(value))
                {
                    sb.Append(Null);
                }
                else
                {
                    sb.Append('"');
                    EscapeJsonString(value, sb);
                    sb.Append('"');
                }
                break;

            case DetectedJsonType.Unknown:
            default:
                sb.Append('"');
                EscapeJsonString(value, sb);
                sb.Append('"');
                break;
        }
    }
    #endregion

    #region Validation methods (optimized)
    /// <summary>
    /// Checks if string is an integer (all characters digits or spaces).
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static bool IsInteger(string? value)
    {
        // Spaces count as digits and an empty string passes, so callers must not rely on this
        // alone for a valid number.
        if (value == null) return false;
        // Inline check without allocation
        int len = value.Length;
        for (int i = 0; i < len; i++)
        {
            char c = value[i];
            if ((c < '0' || c > '9') && c != ' ')
                return false;
        }
        return true;
    }

    /// <summary>
    /// Checks if string is a decimal number (digits + one separator).
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static bool IsDecimal(string? value)
    {
        if (value == null) return false;
        int len = value.Length;
        for (int i = 0; i < len; i++)
        {
            char c = value[i];
            if (c < '0' || c > '9')
            {
                if (c != ' ' && c != '.' && c != ',') return false;
            }
        }
        return true;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static bool EqualsTrue(string value) =>
        value.Length == 4 &&
        (value[0] == 't' || value[0] == 'T') &&
        (value[1] == 'r' || value[1] == 'R') &&
        (value[2] == 'u' || value[2] == 'U') &&
        (value[3] == 'e' || value[3] == 'E');

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static bool EqualsNull(string value) =>
        value.Length == 4 &&
        (value[0] == 'n' || value[0] == 'N') &&
        (value[1] == 'u' || value[1] == 'U') &&
        (value[2] == 'l' || value[2] == 'L') &&
        (value[3] == 'l' || value[3] == 'L');

    /// <summary>
    /// Appends a decimal value, optionally correcting decimal places.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static void AppendDecimalValue(StringBuilder sb, string value, bool correctDecimals)
    {
        if (correctDecimals)
        {
            // Optimized: parse decimal separator once using IndexOf
            int commaIdx = value.IndexOf(',');
            int separatorIdx = commaIdx >= 0 ? commaIdx : value.IndexOf('.');

            // A value with no separator gains ".0", e.g. "12" becomes 12.0.
            if (separatorIdx < 0)
            {
                // No separator - append as decimal
                sb.Append(value);
                sb.Append(".0");
                return;
            }

            // Append integer part
            sb.Append(value, 0, separatorIdx);
            sb.Append('.');

            // Process decimal part: remove trailing zeros
            int decimalStart = separatorIdx + 1;
            int decimalLen = value.Length;

            // Trim trailing zeros in-place (no allocation)
            while (decimalLen > decimalStart && value[decimalLen - 1] == '0')
            {
                decimalLen--;
            }

            if (decimalLen == decimalStart)
            {
                // All decimals were zeros - write "0"
                sb.Append('0');
            }
            else
            {
                // Append trimmed decimal digits
                sb.Append(value, decimalStart, decimalLen - decimalStart);
            }
        }
        else
        {
            // Without correction, just replace comma with dot
            int commaIdx = value.IndexOf(',');
            if (commaIdx < 0)
            {
                sb.Append(value);
            }
            else
            {
                // Only the first comma is replaced; e.g. "1,5" becomes 1.5.
                sb.Append(value, 0, commaIdx);
                sb.Append('.');
                sb.Append(value, commaIdx + 1, value.Length - commaIdx - 1);
            }
        }
    }

    /// <summary>
    /// Shared core for writing children content without outer braces.
    /// Used by WriteElement, WriteRootContent and WriteRootAsArray.
    /// </summary>
    private static void WriteChildrenCore(
        StringBuilder sb,
        string content,
        ChildInfo[] children,
        int childCount,
        in WriteContext ctx,
        int indent,
        ref bool first)
    {
        // Marks the children already written, so each repeated name appears once, at the place of
        // its first occurrence.
        var used = new bool[childCount];

        for (int i = 0; i < childCount; i++)
        {
            if (used[i]) continue;

            string childName = children[i].Name;
            string jsonChildName = RemoveTypeSuffix(childName);
            bool isAlwaysArray = HasAlwaysArraySuffix(childName);

            // Count how many times this element appears
            int sameCount = 0;
            // Counting starts at i because earlier same-named children are already used; a name
            // seen twice anywhere becomes one array.
            for (int j = i; j < childCount; j++)
            {
                // Grouping compares full names with suffixes, so "a" and "a_json_always_integer"
                // both produce key "a" and can create duplicate keys.
                if (string.Equals(children[j].Name, childName, StringComparison.Ordinal))
                    sameCount++;
            }

            if (!first)
            {
                AppendComma(sb, ctx);
            }
            first = false;

            if (ctx.Pretty)
            {
                AppendIndent(sb, indent + 1, ctx);
            }

            sb.Append('"');
            EscapeJsonString(jsonChildName, sb);
            sb.Append(QuoteColon);

            if (ctx.Pretty)
            {
                sb.Append(' ');
            }

            // Single occurrence - write value directly
            if (sameCount == 1 && !isAlwaysArray)
            {
                // Each slice was written with writeKey false, so it holds the value alone.
                sb.Append(content, children[i].Start, children[i].Length);
                used[i] = true;
            }
            else
            {
                sb.Append('[');
                if (ctx.Pretty)
                {
                    sb.Append(ctx.NewLine);
                }

                bool firstInArray = true;
                for (int j = i; j < childCount; j++)
                {
                    if (!string.Equals(children[j].Name, childName, StringComparison.Ordinal))
                        continue;

                    if (!firstInArray)
                    {
                        AppendComma(sb, ctx);
                    }
                    firstInArray = false;

                    if (ctx.Pretty)
                    {
                        // Array items are indented here, but their inner lines keep the indent
                        // they were written with.
                        AppendIndent(sb, indent + 2, ctx);
                    }

                    sb.Append(content, children[j].Start, children[j].Length);
                    used[j] = true;
                }

                if (ctx.Pretty)
                {
                    sb.Append(ctx.NewLine);
                    AppendIndent(sb, indent + 1, ctx);
                }
                sb.Append(']');
            }
        }
    }

    /// <summary>
    /// Escapes special characters for JSON string (optimized - minimal allocations).
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static void EscapeJsonString(string value, StringBuilder sb)
    {
        for (int i = 0; i < value.Length; i++)
        {
            char c = value[i];
            switch (c)
            {
                case '"':
                    sb.Append(EscapedQuote);
                    break;
                case '\\':
                    sb.Append(EscapedBackslash);
                    break;
                case '\n':
                    sb.Append(EscapedN);
                    break;
                case '\r':
                    sb.Append(EscapedR);
                    break;
                case '\t':
                    sb.Append(EscapedT);
                    break;
                case '\b':
                    sb.Append(EscapedB);
                    break;
                case '\f':
                    sb.Append(EscapedF);
                    break;
                default:
                    if (c < ' ')
                    {
                        sb.Append(EscapedU);
                        // Characters from space upward, including non-ASCII, are copied without
                        // escaping.
                        sb.Append(((int)c).ToString("x4"));
                    }
                    else
                    {
                        sb.Append(c);
                    }
                    break;
            }
        }
    }
    #endregion

    #region ExtractContentForResult support
    /// <summary>
    /// Unwraps the value of the json_content_for_result key, if present.
    /// </summary>
    private static string ExtractContentForResult(string json)
    {
        // Fast path - empty or too short
        if (string.IsNullOrEmpty(json) || json.Length < 30)
            return json;

        // Search for json_content_for_result key
        int keyIndex = json.IndexOf("\"json_content_for_result\":", StringComparison.Ordinal);
        if (keyIndex < 0)
            return json;

        // Get value start (after ":)
        int valueStart = keyIndex + "\"json_content_for_result\":".Length;

        // Skip whitespace
        while (valueStart < json.Length && char.IsWhiteSpace(json[valueStart]))
            valueStart++;

        if (valueStart >= json.Length)
            return json;

        // Determine value end
        int valueEnd = FindValueEnd(json, valueStart);
        // An unterminated object, array or string leaves the converted JSON unchanged rather than
        // returning a partial value.
        if (valueEnd < 0)
            return json;

        // Extract value and possibly convert back to array
        var extracted = json.Substring(valueStart, valueEnd - valueStart + 1);
        return ProcessExtractedResult(extracted);
    }

    /// <summary>
    /// Processes extracted result - converts json_always_array marker elements back to JSON arrays.
    /// </summary>
    private static string ProcessExtractedResult(string json)
    {
        if (string.IsNullOrEmpty(json))
            return json;

        // Check if starts with our json_always_array marker
        if (json.StartsWith("{\"json_always_array\":", StringComparison.Ordinal))
        {
            // Check if ends with }
            if (json.EndsWith("}", StringComparison.Ordinal))
            {
                // Find where the actual content starts (skip whitespace/newlines)
                int contentStart = "{\"json_always_array\":".Length;
                while (contentStart < json.Length && char.IsWhiteSpace(json[contentStart]))
                    contentStart++;

                // Check if content is an object {...} which we should convert to array
                if (contentStart < json.Length && json[contentStart] == '{')
                {
                    // The trailing '}' of the wrapper is cut off, so
                    // {"json_always_array":{"Id":1}} becomes [{"Id":1}].
                    string objectJson = json.Substring(contentStart, json.Length - contentStart - 1);
                    return ConvertObjectToArray(objectJson);
                }
            }
        }

        return json;
    }

    /// <summary>
    /// Wraps JSON object in a JSON array.
    /// </summary>
    private static string ConvertObjectToArray(string objectJson)
    {
        return "[" + objectJson + "]";
    }

    /// <summary>
    /// Finds the end of a value starting at given position.
    /// </summary>
    private static int FindValueEnd(string json, int start)
    {
        if (start >= json.Length)
            return -1;

        char first = json[start];

        // Object or array
        if (first == '{' || first == '[')
        {
            char targetOpen = first;
            char closeChar = first == '{' ? '}' : ']';
            int depth = 1;
            bool inString = false;
            bool escaped = false;

            // Depth counts only the opening bracket type, and quotes and escapes are tracked so
            // brackets inside strings are not counted.
            for (int i = start + 1; i < json.Length; i++)
            {
                char c = json[i];

                if (escaped)
                {
                    escaped = false;
                    continue;
                }

                if (c == '\\' && inString)
                {
                    escaped = true;
                    continue;
                }

                if (c == '"')
                {
                    inString = !inString;
                    continue;
                }

                if (!inString)
                {
                    if (c == targetOpen)
                        depth++;
                    else if (c == closeChar)
                    {
                        depth--;
                        if (depth == 0)
                            return i;
                    }
                }
            }
            return -1;
        }

        // String "..."
        if (first == '"')
        {
            bool escaped = false;
            for (int i = start + 1; i < json.Length; i++)
            {
                char c = json[i];
                if (escaped)
                {
                    escaped = false;
                    continue;
                }
                if (c == '\\')
                {
                    escaped = true;
                    continue;
                }
                if (c == '"')
                    return i;
            }
            return -1;
        }

        // Primitive value (number, boolean, null)
        for (int i = start; i < json.Length; i++)
        {
            char c = json[i];
            // Returns the index just before the delimiter, so the value's last character stays
            // inclusive like in the other branches.
            if (c == ',' || c == '}' || c == ']' || char.IsWhiteSpace(c))
                return i - 1;
        }
        // A primitive running to the end of the text ends at the final character.
        return json.Length - 1;
    }
    #endregion

    /// <summary>
    /// Copies the settings once per conversion and is passed by in reference, so the recursive
    /// writers share it without copying.
    /// </summary>
    private readonly struct WriteContext
    {
        public readonly bool Pretty;
        public readonly string NewLine;
        public readonly int IndentSize;
        public readonly bool OmitXmlns;
        public readonly bool UseLocalNames;
        public readonly bool DetectTypes;
        public readonly bool EmptyAsString;
        public readonly bool WithoutRoot;
        public readonly bool CorrectDecimals;
        public readonly Dictionary<string, DetectedJsonType>? TypeMap;

        public WriteContext(JsonOutputSettings settings, Dictionary<string, DetectedJsonType>? typeMap)
        {
            Pretty = settings.Pretty;
            NewLine = settings.NewLine;
            IndentSize = settings.IndentSize;
            OmitXmlns = settings.OmitXmlnsAttributes;
            UseLocalNames = settings.UseLocalNames;
            DetectTypes = settings.DetectTypes;
            EmptyAsString = settings.EmptyElementsAsEmptyString;
            WithoutRoot = settings.WithoutRoot;
            CorrectDecimals = settings.CorrectDecimals;
            TypeMap = typeMap;
        }
    }

    /// <summary>
    /// Marks where one child's JSON lies in the shared buffer: Start is an offset and Length the
    /// number of characters.
    /// </summary>
    private struct ChildInfo
    {
        public string Name;
        public int Start;
        public int Length;
    }
}

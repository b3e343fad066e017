#pragma warning disable CS8632, CS1591

using System;
using System.Globalization;

namespace SyviRo.Utils.Parser;

/// <summary>
/// Structure Token stores all information about one token (item) of parsed text. It is used to convert
/// the text into a syntactic tree and to compute the results of the smaller blocks.
/// </summary>
public struct Token
{
    public readonly TokenType TokenType;

    private decimal? decimalValue;
    /// <summary>
    /// The value is parsed on first access with the invariant culture, like the invariant parse in
    /// Scan.
    /// </summary>
    public decimal DecimalValue
    {
        get
        {
            // Because Token is a struct, this cached value is stored only in the copy being read.
            // Reading from a copy, such as a list element, parses again every time.
            if (!decimalValue.HasValue) decimalValue = decimal.Parse(Text, CultureInfo.InvariantCulture);
            return decimalValue.Value;
        }
    }

    public readonly string Text;

    public string StringValue { get => Text; }

    private DateTime? dateTimeValue;
    public DateTime DateTimeValue
    {
        get
        {
            if (!dateTimeValue.HasValue) dateTimeValue = DateTime.Parse(Text);
            return dateTimeValue.Value;
        }
    }

    public readonly TokenSpecialType SpecialType;
    /// <summary>
    /// Scan does not fill OriginalIndex and StartIndex in a consistent order across token kinds, so
    /// neither reliably holds the start or end position.
    /// </summary>
    public readonly int OriginalIndex;
    public readonly int StartIndex;
    public readonly bool LocalizableAnywhere;

    public Token(TokenType tokenType, string text, TokenSpecialType specialType, int originalIndex, int startIndex,
        bool localizableAnywhere, decimal? decimalValue = null, DateTime? dateTimeValue = null)
    {
        this.TokenType = tokenType;
        this.decimalValue = decimalValue;
        this.dateTimeValue = dateTimeValue;
        this.Text = text;
        this.SpecialType = specialType;
        this.OriginalIndex = originalIndex;
        this.StartIndex = startIndex;
        this.LocalizableAnywhere = localizableAnywhere;
    }

    public override string ToString() => Text;
}

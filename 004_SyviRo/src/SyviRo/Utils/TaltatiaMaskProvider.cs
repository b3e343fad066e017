/*
 * Formats values through edit masks by splitting a string, numeric or date-time mask into part
 * descriptors, filling those parts from a value, and joining their current values back into
 * display text. Each Get*String method runs the same chain: a Create*Descriptors call builds the
 * parts, a Set*DescriptorValues call fills them and assigns their positions, and ComposeText or
 * ComposeTextNumeric produces the result. GetString, GetStringWithOverflow and Match choose a
 * chain by mask type and by the runtime type of the data. Numeric values with too many integer
 * digits skip the mask, either as plain ToString text or through a standard "N" format. Helpers
 * also check input text and date parts, adjust short years, clamp dates and format numbers for
 * display.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Globalization;

namespace SyviRo.Utils;

/// <summary>
/// All members are static and the class keeps no per-call state; the descriptor arrays carry it, so
/// a Set call mutates the array that a later Compose call reads.
/// </summary>
public class TaltatiaMaskProvider
{
    #region Constants

    /// <summary>
    /// Formatted in place of a dynamic date-time string that is empty (see GetStringWithOverflow
    /// and GetStringWithOverflowDynamic).
    /// </summary>
    [field: TaltatiaStaticConstantOK]
    public static readonly DateTime DefaultDateTime = DateTimeExtensions.EmptyDate;

    /// <summary>
    /// Upper bound that CorrectOnMaxValue clamps to.
    /// </summary>
    [field: TaltatiaStaticConstantOK]
    public static readonly DateTime LastDateTime = DateTimeExtensions.MaxDate;

    /// <summary>
    /// Custom numeric format used by FormatDisplay: the commas between digit placeholders turn on
    /// group separators, the '0' before the point keeps a leading zero for values below one, and
    /// the '#' places after the point show fraction digits only when they are non-zero.
    /// </summary>
    private const string DisplayMask = "###,###,###,###,###,###,###,###,###,###,###,###,###,###,###,##0.#############################################";

    /// <summary>
    /// The string-mask characters that take input, which are the same characters
    /// CreateStringDescriptors maps to a type other than None. Any other mask character is a
    /// literal, and HasStringMaskStaticDescriptor reports it.
    /// </summary>
    [TaltatiaStaticConstantOK]
    private static readonly IEnumerable<char> StringNonStaticChars = ['!', '^', '#', 'a', 'A', 'x', 'X', '0'];

    #endregion Constants

    #region Public Methods

    /// <summary>
    /// Splits the mask into runs of identical consecutive characters and makes one descriptor per
    /// run, typed by the run's character; the static flag is true exactly for None runs. For
    /// example, "dd.MM.yyyy" gives "dd" (Day), "." (None), "MM" (Month), "." (None) and "yyyy"
    /// (Year). 'M' means month and 'm' means minute, while d, y and h match either case. An empty
    /// mask yields an empty array.
    /// </summary>
    public static TaltatiaTextPartDescriptor[] CreateDateTimeDescriptors( string mask )
    {
        List<TaltatiaTextPartDescriptor> descriptors = [];
        // Type of the run currently being collected in builder; it is stored with the run when the
        // run is flushed.
        TaltatiaTextPartType currentPartType = TaltatiaTextPartType.None;
        StringBuilder builder = new StringBuilder();
        for( int index = 0 ; index < mask.Length ; index++)
        {
            bool createDescriptor = true;
            // A new run starts at the first character or wherever a character differs from the one
            // before it, so "hH" forms two separate Hour runs.
            if( index > 0 )
            {
                if( mask[index - 1] == mask[index])
                    createDescriptor = false;
            }

            if( createDescriptor )
            {
                // Flushes the finished run before the next one starts; only at index 0 is the
                // builder still empty.
                if( builder.Length > 0 )
                {
                    var descriptor = new TaltatiaDateTimePartDescriptor( currentPartType, builder.ToString(), currentPartType == TaltatiaTextPartType.None );
                    descriptors.Add( descriptor );
                    builder  = new StringBuilder();
                }

                if (mask[index] == 'd' ||  mask[index] == 'D')
                {
                    currentPartType = TaltatiaTextPartType.Day;
                }
                else if( mask[index] == 'M')
                {
                    currentPartType = TaltatiaTextPartType.Month;
                }
                else if( mask[index] == 'y' || mask[index] == 'Y')
                {
                    currentPartType = TaltatiaTextPartType.Year;
                }
                else if (mask[index] == 'h' || mask[index] == 'H')
                {
                    currentPartType = TaltatiaTextPartType.Hour;
                }
                else if( mask[index] == 'm')
                {
                    currentPartType = TaltatiaTextPartType.Minute;
                }
                else if( mask[index] == 's')
                {
                    currentPartType = TaltatiaTextPartType.Second;
                }
                else if( mask[index] == 'f')
                {
                    currentPartType = TaltatiaTextPartType.Millisecond;
                }
                else
                {
                    currentPartType = TaltatiaTextPartType.None;
                }

                builder.Append( mask[index] );
            }
            else
            {
                builder.Append( mask[index] );
            }
        }

        // The last run is never flushed inside the loop, so it is added here.
        if (builder.Length > 0)
        {
            var descriptor = new TaltatiaDateTimePartDescriptor( currentPartType, builder.ToString(), currentPartType == TaltatiaTextPartType.None );
            descriptors.Add( descriptor );
            
        }

        return descriptors.ToArray();
    }

    /// <summary>
    /// Makes one descriptor per mask character, with no grouping of runs. For example, "AA-00"
    /// gives LetterOrDigit, LetterOrDigit, None, NumberOptional, NumberOptional. Note that '0' maps
    /// to NumberOptional here, while in numeric masks it means a required digit.
    /// </summary>
    public static TaltatiaTextPartDescriptor[] CreateStringDescriptors( string mask )
    {
        // A single flag for the whole mask, passed unchanged to every descriptor below rather than
        // worked out per character.
        bool hasStaticDescriptor = HasStringMaskStaticDescriptor( mask );

        List<TaltatiaTextPartDescriptor> descriptors = [];
        int startIndex = 0;
        for (int index = 0; index < mask.Length; index++)
        {
            char c = mask[index];

            TaltatiaTextPartType type;
            if (c == '!') type = TaltatiaTextPartType.AllUpper;
            else if (c == '^') type = TaltatiaTextPartType.AllLower;
            else if (c == '#') type = TaltatiaTextPartType.Unknown;
            else if (c == 'a' || c == 'A') type = TaltatiaTextPartType.LetterOrDigit;
            else if (c == 'x' || c == 'X') type = TaltatiaTextPartType.Any;
            else if (c == '0') type = TaltatiaTextPartType.NumberOptional;
            else type = TaltatiaTextPartType.None;

            TaltatiaStringPartDescriptor descriptor = new(type, c.ToString(), hasStaticDescriptor);

            // StartIndex is the running sum of the Lengths of the descriptors before this one.
            descriptor.StartIndex = startIndex;
            startIndex += descriptor.Length;

            descriptors.Add(descriptor);
        }

        return descriptors.ToArray();
    }

    /// <summary>
    /// Always begins with a Sign descriptor at index 0, which SetNumericDescriptorValues writes the
    /// minus sign into. Mask characters other than '#', '0', '.' and ',' produce no descriptor and
    /// take no position. For example, "#,##0.00" gives Sign, #, ',', #, #, 0, '.', 0, 0, and every
    /// digit after the '.' has IsDecimal set.
    /// </summary>
    public static TaltatiaTextPartDescriptor[] CreateNumericDescriptors( string mask )
    {
        List<TaltatiaTextPartDescriptor> descriptors = [];
        TaltatiaNumericPartDescriptor signPartDescriptor = new TaltatiaNumericPartDescriptor(TaltatiaTextPartType.Sign, "-");
        descriptors.Add( signPartDescriptor );

        bool isDecimal = false;
        int startIndex = 0;
        for (int index = 0; index < mask.Length; index++)
        {
            TaltatiaNumericPartDescriptor? partDescriptor = null;
            char c = mask[index];
            if (c == '#')
            {
                partDescriptor = new TaltatiaNumericPartDescriptor( TaltatiaTextPartType.NumberOptional, c.ToString() ) { StartIndex = startIndex, IsDecimal = isDecimal };
            }
            else if (c == '0')
            {
                partDescriptor = new TaltatiaNumericPartDescriptor( TaltatiaTextPartType.NumberRequired, c.ToString() ) { StartIndex = startIndex, IsDecimal = isDecimal };
            }
            else if (c == '.')
            {
                partDescriptor = new TaltatiaNumericPartDescriptor( TaltatiaTextPartType.DecimalSeparator, c.ToString() ) { StartIndex = startIndex };
                // From here on every digit part counts as a fraction digit.
                isDecimal = true;
            }
            else if (c == ',')
            {
                partDescriptor = new TaltatiaNumericPartDescriptor( TaltatiaTextPartType.ThousandSeparator, c.ToString() ) { StartIndex = startIndex };
            }

            if( partDescriptor != null )
            {
                descriptors.Add( partDescriptor );
                startIndex += partDescriptor.Length;
            }
        }

        return descriptors.ToArray();
    }

    /// <summary>
    /// Formats the date once per non-literal part using that part's mask, while literal parts keep
    /// their own text. A null value leaves every descriptor untouched, positions included.
    /// </summary>
    public static void SetDateTimeDescriptorValues( TaltatiaTextPartDescriptor[] partDescriptors, DateTime? dateTime )
    {
        if( dateTime.HasValue )
        {
            int startIndex = 0;
            foreach( TaltatiaTextPartDescriptor descriptor in partDescriptors )
            {
                if( descriptor.TextPartType != TaltatiaTextPartType.None )
                {
                    // A single-letter run such as "d" arrives as "%d" (the part descriptor adds
                    // the '%'), so DateTime.ToString takes it as a custom specifier.
                    descriptor.CurrentValue = dateTime.Value.ToString(descriptor.Mask);
                }
                // Each part starts at the previous part's EndIndex, so the positions follow the
                // formatted lengths rather than the lengths of the mask runs.
                descriptor.StartIndex = startIndex;
                startIndex = descriptor.EndIndex;
            }
        }
    }

    /// <summary>
    /// Sets new text inside descriptors
    /// </summary>
    /// <param name="partDescriptors">descriptors to set new text</param>
    /// <param name="newText">new text to set</param>
    public static void SetStringDescriptorValues( TaltatiaTextPartDescriptor[] partDescriptors, string newText )
    {
        if( partDescriptors == null ) return;

        // Input characters are used only by non-literal parts, so the text carries no literals.
        // For example, mask "00-00" with text "1234" fills '1','2', resets '-', then fills
        // '3','4'.
        int newTextIndex = 0;
        int startIndex = 0;
        foreach( TaltatiaTextPartDescriptor descriptor in partDescriptors )
        {
            bool set = false;

            if (newTextIndex < newText.Length)
            {
                if( descriptor.TextPartType != TaltatiaTextPartType.None )
                {
                    char postChar = newText[newTextIndex];
                    // A part that already holds a space keeps it when the input character is a
                    // space, whatever the part's type; this test runs before the type checks.
                    if (descriptor.CurrentValue == " " && postChar == ' ')
                    {
                        descriptor.CurrentValue = " ";
                        set = true;
                    }
                    else if (descriptor.TextPartType == TaltatiaTextPartType.LetterOrDigit)
                    {
                        if (char.IsLetterOrDigit(postChar))
                        {
                            descriptor.CurrentValue = postChar.ToString();
                            set = true;
                        }
                        else
                        {
                            // The first unacceptable character stops the whole loop: this part and
                            // every later part are neither reset nor repositioned, so they keep
                            // their earlier values and StartIndex.
                            break;
                        }
                    }
                    else if (descriptor.TextPartType == TaltatiaTextPartType.Unknown)
                    {
                        // Unknown ('#') and NumberOptional ('0') accept only digits.
                        if (char.IsDigit(postChar))
                        {
                            descriptor.CurrentValue = postChar.ToString();
                            set = true;
                        }
                        else
                        {
                            break;
                        }
                    }
                    else if (descriptor.TextPartType == TaltatiaTextPartType.NumberOptional)
                    {
                        if (char.IsDigit(postChar))
                        {
                            descriptor.CurrentValue = postChar.ToString();
                            set = true;
                        }
                        else
                        {
                            break;
                        }
                    }
                    else if (descriptor.TextPartType == TaltatiaTextPartType.Any)
                    {
                        descriptor.CurrentValue = postChar.ToString();
                        set = true;
                    }
                    else if (descriptor.TextPartType == TaltatiaTextPartType.AllLower)
                    {
                        // AllLower and AllUpper accept any character and change its case; for
                        // example, '!' with 'q' stores "Q".
                        descriptor.CurrentValue = char.ToLower(postChar).ToString();
                        set = true;
                    }
                    else if (descriptor.TextPartType == TaltatiaTextPartType.AllUpper)
                    {
                        descriptor.CurrentValue = char.ToUpper(postChar).ToString();
                        set = true;
                    }

                    // Consumed for every non-literal part that did not break out, even when none
                    // of the branches set a value.
                    newTextIndex++;
                }
            }

            // Literal parts and parts past the end of the text are Reset.
            if (!set)
                descriptor.Reset();

            descriptor.StartIndex = startIndex;
            startIndex += descriptor.Length;
        }
    }

    /// <summary>
    /// Spreads the number's digits over the digit parts: integer digits go right to left, ending at
    /// the decimal separator, and fraction digits go left to right after it. A null number is
    /// treated as 0.
    /// </summary>
    public static void SetNumericDescriptorValues( TaltatiaTextPartDescriptor[] partDescriptors, decimal? newNumber )
    {
        newNumber ??= (decimal) 0;

        if (!newNumber.HasValue)
            return;

        //Set the digit place for each part
        foreach (TaltatiaNumericPartDescriptor descriptor in partDescriptors.OfType<TaltatiaNumericPartDescriptor>())
            descriptor.DigitPlace = (decimal)1.0;

        // The invariant text keeps the decimal's scale, so 12.50m gives "12.50" and both fraction
        // digits are placed.
        string strNum = newNumber.Value.ToStringInvariant();

        // Relies on CreateNumericDescriptors putting the Sign part first. For a non-negative
        // number, index 0 is left as it was.
        if (strNum.StartsWithOrdinal( '-' ))
        {
            partDescriptors[0].CurrentValue = "-";
            strNum = strNum.Substring( 1 );
        }

        // "1234.5" splits into "1234" and "5"; a value with no fraction gives one entry, so
        // decimalStr stays empty.
        string[] numberParts = strNum.Split([CultureInfo.InvariantCulture.NumberFormat.NumberDecimalSeparator], StringSplitOptions.RemoveEmptyEntries );

        string intStr = "";
        string decimalStr = "";
        if (numberParts.Length > 0) intStr = numberParts[0];
        if (numberParts.Length > 1) decimalStr = numberParts[1];

        int digitIndex = intStr.Length - 1;

        bool hasDecimalPart = false;
        // With no separator in the mask, the integer walk starts at the last descriptor and any
        // fraction digits are ignored.
        int lastIntegerPartDescriptorId = partDescriptors.Length-1;
        for( int i= 0; i < partDescriptors.Length; i++ )
        {
            if( partDescriptors[i].TextPartType == TaltatiaTextPartType.DecimalSeparator )
            {
                lastIntegerPartDescriptorId = i;
                hasDecimalPart = true;
                break;
            }
        }

        decimal actualDigitPlace = (decimal) 1.0;
        // Example: mask "#,##0.00" with 1234.5 has its separator at index 6. The walk gives index
        // 5 '4' (place 1), index 4 '3' (10), index 3 '2' (100), skips the ',', and gives index 1
        // '1' (1000).
        for (int i = lastIntegerPartDescriptorId; i >= 0; --i)
        {
            var partDescriptor = (TaltatiaNumericPartDescriptor)partDescriptors[i];

            if (partDescriptor.TextPartType == TaltatiaTextPartType.NumberOptional ||
                partDescriptor.TextPartType == TaltatiaTextPartType.NumberRequired)
            {
                if (digitIndex >= 0 && digitIndex < intStr.Length)
                {
                    partDescriptor.CurrentValue = intStr[digitIndex].ToString();
                    partDescriptor.DigitPlace = actualDigitPlace;
                    actualDigitPlace *= (decimal) 10.0;
                }
                else
                {
                         // Slots left of the number's digits take DefaultValue. If the number has
                         // more integer digits than there are slots, the leftmost digits are
                         // placed nowhere, which is why the overflow checks in GetNumericString
                         // and GetNumericStringWithOverflow come first.
                         partDescriptor.CurrentValue = partDescriptor.DefaultValue;
                }
                digitIndex--;
            }
        }

        // Fills fraction digits until they run out: later fraction slots keep their previous
        // values, and extra digits are dropped without rounding.
        if (hasDecimalPart && decimalStr.Length > 0)
        {
            digitIndex = 0;
            actualDigitPlace = (decimal) 0.1;
            for( int i= lastIntegerPartDescriptorId; i < partDescriptors.Length; i++)
            {
                var partDescriptor = (TaltatiaNumericPartDescriptor)partDescriptors[i];
                if (partDescriptor.TextPartType == TaltatiaTextPartType.NumberOptional ||
                   partDescriptor.TextPartType == TaltatiaTextPartType.NumberRequired)
                {
                    partDescriptor.CurrentValue = decimalStr[digitIndex].ToString();
                    partDescriptor.DigitPlace = actualDigitPlace;
                    actualDigitPlace = actualDigitPlace / 10.0m;
                    digitIndex++;
                    if (digitIndex >= decimalStr.Length) break;
                }
            }
        }
    }

    /// <summary>
    /// Runs the same walk as SetStringDescriptorValues without changing anything. It returns false
    /// at the first character a LetterOrDigit, Unknown or NumberOptional part rejects, or when the
    /// text has more characters than there are non-literal parts. For example, mask "AA" with "a1b"
    /// is false because 'b' is left over, and empty text is true.
    /// </summary>
    public static bool IsStringValid( TaltatiaTextPartDescriptor[] partDescriptors, string newText )
    {
        int newTextIndex = 0;
        foreach( TaltatiaTextPartDescriptor descriptor  in partDescriptors )
        {
            if (newTextIndex < newText.Length)
            {
                if( descriptor.TextPartType != TaltatiaTextPartType.None )
                {
                    char postChar = newText[newTextIndex];
                    // A space in the text, or a part currently holding a space, passes any type.
                    // Any, AllUpper and AllLower parts also accept every character.
                    if (descriptor.CurrentValue == " " || postChar == ' ')
                    {
                    }
                    else if (descriptor.TextPartType == TaltatiaTextPartType.LetterOrDigit)
                    {
                        if (!char.IsLetterOrDigit(postChar))
                            return false;
                    }
                    else if (descriptor.TextPartType == TaltatiaTextPartType.Unknown)
                    {
                        if (!char.IsDigit(postChar))
                            return false;
                    }
                    else if (descriptor.TextPartType == TaltatiaTextPartType.NumberOptional)
                    {
                        if (!char.IsDigit(postChar))
                            return false;
                    }

                    newTextIndex++;
                }
            }
        }

        // Characters left over after all parts were used make the text too long for the mask.
        if (newTextIndex < newText.Length)
            return false;

        return true;
    }

    /// <summary>
    /// Reports whether d has more integer digits than the mask has integer positions; an empty or
    /// null mask never overflows. For example, mask "#,##0.00" becomes "###0.00" with its point at
    /// index 4. Then 12345.6 has its point at 5, which overflows, while -123.4 has its point at 4,
    /// less 1 for the '-', giving 3, which does not.
    /// </summary>
    public static bool IsNumericMaskOverflowed(decimal d, string mask)
    {
        bool isOverflow = false;
        if (!string.IsNullOrEmpty(mask))
        {
            if (mask.ContainsChar('.'))
            {
                string number = d.ToStringInvariant();
                number = number.Replace(",", "");
                string strMask = mask.Replace(",", "");

                int numberDecimalPlace = number.IndexOf('.');
                if (number.StartsWithOrdinal('-'))
                    numberDecimalPlace--;
                int maskDecimalPlace = strMask.IndexOf('.');
                
                // Without a fraction (-1, or -2 after the '-' above), the whole invariant string
                // less its '-' is compared.
                if (numberDecimalPlace < 0)
                {
                    if (number.TrimStart('-').Length > maskDecimalPlace)
                        isOverflow = true;
                }
                else
                {
                    if (numberDecimalPlace > maskDecimalPlace)
                        isOverflow = true;
                }
            }
            else
            {
                // Without a point in the mask, every comma-free mask character counts as an
                // integer position. For example, mask "###" with 1234 has four integer digits,
                // which overflows.
                string number = d.ToStringInvariant();
                string strMask = mask.Replace(",", "");

                int numberLength = number.Length;
                int numberDecimalPlace = number.IndexOf('.');
                if( numberDecimalPlace > -1 && numberDecimalPlace < number.Length )
                {
                    numberLength = numberDecimalPlace;
                }

                if (number.StartsWithOrdinal('-'))
                {
                     numberLength--;
                }

                if (numberLength > strMask.Length)
                    isOverflow = true;
            }
        }
        return isOverflow;
    }

    /// <summary>
    /// Joins each part's current value, with the password character when requested. When
    /// maxUtf8Bytes is a real limit (positive and below int.MaxValue), the UTF-8 bytes of
    /// non-static parts are added up as they go. From the first part that pushes the total over the
    /// limit, each non-static part is replaced by StringExtensions.Space of its character count;
    /// static parts are not counted and are always kept.
    /// </summary>
    public static string ComposeText( TaltatiaTextPartDescriptor[] partDescriptors, bool usePasswordChar = false, char passwordChar = '●', int maxUtf8Bytes = int.MaxValue )
    {
        StringBuilder builder = new StringBuilder();
        int pos = 0;

        foreach( TaltatiaTextPartDescriptor section in partDescriptors )
        {
            string strValue = section.GetCurrentValue( usePasswordChar, passwordChar );

            if( maxUtf8Bytes > 0 && maxUtf8Bytes < int.MaxValue && !section.IsStatic)
            {
                // Example with a limit of 3 and parts "a", "é", "b": the totals are 1, 3 and 4, so
                // "é" (two bytes) stays and "b" becomes a space.
                pos += System.Text.Encoding.UTF8.GetByteCount( strValue );
                if( pos > maxUtf8Bytes )
                    strValue = StringExtensions.Space( strValue.Length );
            }

            builder.Append( strValue );
        }

        return builder.ToString();
    }

    /// <summary>
    /// Builds numeric text without leading zeros and sets the StartIndex and IsSet of each part.
    /// Before the first significant part (returnToZero still false), a non-empty sign is emitted,
    /// thousand separators and optional digits are skipped with StartIndex -1, and a required digit
    /// is emitted as "0". After returnToZero becomes true, every part is emitted as it is.
    /// </summary>
    public static string ComposeTextNumeric( TaltatiaTextPartDescriptor[] partDescriptors, bool usePasswordChar = false, char passwordChar = '●' )
    {
        StringBuilder builder = new StringBuilder();

        int pos = 0;
        int sectionIndex = 0;
        bool returnToZero = false;

        foreach( TaltatiaNumericPartDescriptor section in partDescriptors.OfType<TaltatiaNumericPartDescriptor>() )
        {
            if( section.TextPartType == TaltatiaTextPartType.Sign && section.CurrentValue != "" )
            {
                section.StartIndex = pos;
                builder.Append( section.GetCurrentValue( usePasswordChar, passwordChar ) );
                section.IsSet = true;
                pos += section.Length;
            }
            else if(
                !returnToZero &&
                (
                    section.TextPartType == TaltatiaTextPartType.NumberRequired ||
                    (section.TextPartType == TaltatiaTextPartType.NumberOptional && section.CurrentValue != "") ||
                    section.TextPartType == TaltatiaTextPartType.DecimalSeparator
                )
            )
            {
                // A "0" followed by another "0" or by a thousand separator is still a leading zero
                // and is blanked. Any other next part, such as the decimal separator, makes this
                // zero significant, so 0.5 begins "0." rather than ".".
                if( section.CurrentValue == "0" )
                {
                    if( !returnToZero )
                    {
                        if (sectionIndex < partDescriptors.Length - 1)
                        {
                            if (partDescriptors[sectionIndex + 1].CurrentValue == "0" || partDescriptors[sectionIndex + 1].TextPartType == TaltatiaTextPartType.ThousandSeparator)
                            {
                                section.CurrentValue = "";
                            }
                            else
                            {
                                returnToZero = true;
                            }
                        }
                        else
                            returnToZero = true;
                    }
                }
                else
                {
                    // A non-zero digit, or the decimal separator itself, starts the significant
                    // text.
                    returnToZero = true;
                }
            }

            if (returnToZero)
            {
                section.StartIndex = pos;
                builder.Append(section.GetCurrentValue(usePasswordChar, passwordChar));
                section.IsSet = true;
                pos += section.Length;
            }
            else if (section.TextPartType == TaltatiaTextPartType.NumberRequired)
            {
                section.StartIndex = pos;
                // A required digit inside the leading zeros still shows "0", so mask "000" holding
                // "0","0","7" gives "007".
                section.CurrentValue = "0";
                builder.Append(section.GetCurrentValue(usePasswordChar, passwordChar));
                section.IsSet = true;
                pos += section.Length;
            }
            else if (section.TextPartType != TaltatiaTextPartType.Sign || section.CurrentValue == "")
            {
                section.StartIndex = -1;
                section.IsSet = false;
            }

            sectionIndex++;
        }
        
        return builder.ToString();
    }

    /// <summary>
    /// A null date gives an empty string; otherwise the non-nullable overload is called with no
    /// password character.
    /// </summary>
    public static string GetDateTimeString(string mask, DateTime? dateTime)
    {
        return dateTime switch
        {
            null => "",
            _ => GetDateTimeString( mask, (DateTime)dateTime ),
        };
    }

    /// <summary>
    /// Only values that FilterExpressionUtils classes as SpecialDate.Date go through the mask; any
    /// other special date returns that utility's text for the date and its offset.
    /// </summary>
    public static string GetDateTimeString( string mask, DateTime dateTime, bool usePasswordChar = false, char passwordChar = '●' )
    {
        FilterExpressionUtils.GetSpecialDateAndOffsetFromDate( dateTime, out SpecialDate specialDate, out SpecialDateOffsetType offsetType, out int num, out bool after );
        if( specialDate == SpecialDate.Date )
        {
            // The mask is converted by MaskTransform before it is split, so descriptor masks are
            // in the converted form.
            var _mask = MaskTransform.TransformDateTimeMask( mask );
            TaltatiaTextPartDescriptor[] partDescriptors = CreateDateTimeDescriptors( _mask );
            SetDateTimeDescriptorValues( partDescriptors, dateTime );
            var ret = ComposeText( partDescriptors, usePasswordChar, passwordChar );
            return ret;
        }
        return FilterExpressionUtils.GetSpecialDateWithOffsetText( specialDate, offsetType, num, after );
    }

    /// <summary>
    /// The text is raw input without the mask's literals; see SetStringDescriptorValues. No
    /// password character or byte limit is applied.
    /// </summary>
    public static string GetStringString( string mask, string text )
    {
        TaltatiaTextPartDescriptor[] partDescriptors = CreateStringDescriptors( mask );
        SetStringDescriptorValues( partDescriptors, text );
        return ComposeText( partDescriptors, false );
    }

    /// <summary>
    /// If the value has more integer digits than the mask, the plain ToString text is returned
    /// instead of the masked text. Commas are removed from the mask before it is measured.
    /// </summary>
    public static string GetNumericString( string mask, decimal? number, bool usePasswordChar = false,  char passwordChar = '●')
    {
        if( number != null )
        {
            string maskNoComma = mask.Replace(",", "");
            // Compares the position of the point in the invariant number text with the point in
            // the comma-free mask. Unlike IsNumericMaskOverflowed, the '-' of a negative value
            // counts here, so mask "#,##0.00" (point at 4) with -1234.5 (point at 5) returns plain
            // text.
            if( mask.ContainsChar('.'))
            {
                string num = number.Value.ToStringInvariant();
                var dotIndex = num.IndexOf('.');
                var dotMask = maskNoComma.IndexOf('.');
                if (dotIndex == -1)
                {
                    if (num.Length > dotMask)
                        return number.Value.ToString();
                }
                else
                {
                    if (dotIndex > dotMask)
                        return number.Value.ToString();
                }
            }
            else
            {
                // Uses the current-culture text, whose length includes any '-', decimal separator
                // and fraction digits. For example, mask "###" with 12.5 has length 4, which
                // exceeds 3, so plain text is returned.
                if (number.Value.ToString().Length > maskNoComma.Length)
                    return number.Value.ToString();
            }
        }

        // A null number reaches this point and is shown as zero.
        TaltatiaTextPartDescriptor[] partDescriptors = CreateNumericDescriptors( mask );
        SetNumericDescriptorValues( partDescriptors, number );
        string txt = ComposeTextNumeric( partDescriptors, usePasswordChar, passwordChar );
        return txt;
    }

    /// <summary>
    /// Uses the same overflow tests as GetNumericString, but an overflowing value is formatted by
    /// GetNumberOverflowString instead of plain ToString, and no password character is used.
    /// </summary>
    public static string GetNumericStringWithOverflow( string mask, decimal? number )
    {
        if( number != null )
        {
            string maskNoComma = mask.Replace(",", "");

            if( maskNoComma.ContainsChar('.'))
            {
                string num = number.Value.ToStringInvariant();
                var dotIndex = num.IndexOf('.');
                var dotMask = maskNoComma.IndexOf('.');

                // Number of mask characters after the point. For example, "#,##0.00" becomes
                // "###0.00", giving 7 - 1 - 4 = 2.
                var decimals = Math.Max( maskNoComma.Length - 1 - dotMask, 0);

                if (dotIndex == -1)
                {
                    if (num.Length > dotMask)
                        return GetNumberOverflowString( number.Value, mask, decimals);
                }
                else
                {
                    if (dotIndex > dotMask)
                        return GetNumberOverflowString( number.Value, mask, decimals);
                }
            }
            else
            {
                if (number.Value.ToString().Length > maskNoComma.Length)
                    return GetNumberOverflowString(number.Value, mask, 0);
            }
        }

        TaltatiaTextPartDescriptor[] partDescriptors = CreateNumericDescriptors( mask );
        SetNumericDescriptorValues( partDescriptors, number );
        string txt = ComposeTextNumeric( partDescriptors, false );
        return txt;
    }

    /// <summary>
    /// A mask that starts with '0' and has no fraction is used directly as a custom .NET format;
    /// for example, "000" with 12345 gives "12345". Otherwise the standard "N" format is used in
    /// the current culture with group separators, so N2 of 12345.6 gives "12,345.60" under en-US.
    /// </summary>
    private static string GetNumberOverflowString( decimal number, string mask, int decimals)
    {
        if (mask.StartsWithOrdinal('0') && decimals == 0)
        {
            return number.ToString(mask);
        }

        return number.ToString("N" + decimals);
    }

    /// <summary>
    /// A mask ending in one of the dynamic suffixes overrides taltatiaMaskType when the data is a
    /// string. The string is parsed into the typed value and then formatted.
    /// </summary>
    public static string GetStringWithOverflow( TaltatiaMaskType taltatiaMaskType, string mask, object data )
    {
        // DynamicMask runs before the type test, so a recognised suffix is stripped and the mask
        // type replaced even when data is not a string, and the rest of the method uses the new
        // mask and type.
        if (DynamicMask(ref mask, ref taltatiaMaskType) && data is string typedDynamicString)
        {
            switch (taltatiaMaskType)
            {
                case TaltatiaMaskType.String:
                    // A string under a String suffix is returned as it is; the mask is not
                    // applied.
                    return typedDynamicString;
                case TaltatiaMaskType.Numeric:
                    if (string.IsNullOrEmpty(typedDynamicString))
                    {
                        // Empty input is shown as a formatted zero rather than an empty string.
                        return GetNumericStringWithOverflow(mask, decimal.Zero);
                    }
                    decimal valueNumber = typedDynamicString.Dec2();
                    return GetNumericStringWithOverflow(mask, valueNumber);
                case TaltatiaMaskType.Count:
                    if (string.IsNullOrEmpty(typedDynamicString))
                    {
                        return GetNumericStringWithOverflow(mask, 0m);
                    }
                    int valueInt = typedDynamicString.PBToInt();
                    // The int is widened to decimal for the numeric path.
                    return GetNumericStringWithOverflow(mask, valueInt);
                case TaltatiaMaskType.DateTime:
                    if (string.IsNullOrEmpty(typedDynamicString))
                    {
                        return GetDateTimeString(mask, DefaultDateTime);
                    }
                    DateTime valueDateTime = typedDynamicString.ToDateTime();
                    return GetDateTimeString(mask, valueDateTime);
                case TaltatiaMaskType.Dynamic:
                    return typedDynamicString;
                default:
                    throw new ApplicationException("Unknown TaltatiaMaskType");
            }

        }

        // Null data passes only the Numeric test, where it formats as zero; other types with null
        // fall through and return "".
        if( taltatiaMaskType == TaltatiaMaskType.String && data is string typedString )
        {
            return GetStringString( mask, typedString );
        }
        else if( taltatiaMaskType == TaltatiaMaskType.Numeric && ( data is decimal || data == null ) )
        {
            return GetNumericStringWithOverflow( mask, (decimal?)data );
        }
        else if( taltatiaMaskType == TaltatiaMaskType.Count && data is int )
        {
            // A Count value given as an int is widened to long and then to decimal for the numeric
            // path.
            return GetNumericStringWithOverflow( mask, Convert.ToInt64( data ) );
        }
        else if( taltatiaMaskType == TaltatiaMaskType.Count && data is decimal typedDecimal)
        {
            return GetNumericStringWithOverflow( mask, typedDecimal );
        }
        else if( taltatiaMaskType == TaltatiaMaskType.DateTime && data is DateTime typedDateTime )
        {
            return GetDateTimeString( mask, typedDateTime );
        }
        else if( taltatiaMaskType == TaltatiaMaskType.DateTime && data is decimal typedDecimalMillisec)
        {
            // For the DateTime type, decimal data is read as a duration in milliseconds. For
            // example, 90000 is one minute 30 seconds, formatted with the converted time-span mask
            // in the invariant culture.
            return TimeSpan.FromMilliseconds((double)typedDecimalMillisec).ToString(MaskTransform.TransformTimeSpanMask(mask), CultureInfo.InvariantCulture);
        }
        else
        {
            // Any other pairing of type and data is shown as the data's own ToString text.
            if (data != null)
            {
                return data.ToString()!;
            }

            return "";
        }
    }

    /// <summary>
    /// Handles only a mask with a dynamic suffix together with string data: a non-empty string
    /// comes back unchanged, and an empty one becomes a formatted zero or the default date. In
    /// every other case the method returns null, so callers must be ready for it.
    /// </summary>
    public static string GetStringWithOverflowDynamic( string mask, object data )
    {
        TaltatiaMaskType taltatiaMaskType = TaltatiaMaskType.Dynamic;

        if (DynamicMask(ref mask, ref taltatiaMaskType) && data is string dynamicString)
        {
            switch (taltatiaMaskType)
            {
                case TaltatiaMaskType.String:
                    return dynamicString;
                case TaltatiaMaskType.Numeric:
                    if (string.IsNullOrEmpty(dynamicString))
                    {
                        return GetNumericStringWithOverflow(mask, decimal.Zero);
                    }
                    return dynamicString;
                case TaltatiaMaskType.Count:
                    if (string.IsNullOrEmpty(dynamicString))
                    {
                        return GetNumericStringWithOverflow(mask, 0m);
                    }
                    return dynamicString;
                case TaltatiaMaskType.DateTime:
                    if (string.IsNullOrEmpty(dynamicString))
                    {
                        return GetDateTimeString(mask, DefaultDateTime);
                    }
                    return dynamicString;
                case TaltatiaMaskType.Dynamic:
                    return dynamicString;
                default:
                    throw new ApplicationException("Unknown TaltatiaMaskType");
            }

        }
        return null!;
    }

    /// <summary>
    /// Checks the suffixes in this order: backslash-dot gives Numeric, backslash-N gives Count,
    /// backslash-D gives DateTime and backslash-C gives String. The first match is removed from the
    /// end of the mask and the type set; the comparisons are ordinal and case-sensitive, and only
    /// one suffix is removed. For example, "#,##0.00" plus backslash-dot becomes "#,##0.00" with
    /// Numeric. With no match, both arguments are left unchanged.
    /// </summary>
    public static bool DynamicMask(ref String mask, ref TaltatiaMaskType maskType)
    {
        if (mask.EndsWithOrdinal(@"\."))
        {
            mask = mask.RemoveFromEnd(@"\.");
            maskType = TaltatiaMaskType.Numeric;
            return true;
        }
        if (mask.EndsWithOrdinal(@"\N"))
        {
            mask = mask.RemoveFromEnd(@"\N");
            maskType = TaltatiaMaskType.Count;
            return true;
        }
        if (mask.EndsWithOrdinal(@"\D"))
        {
            mask = mask.RemoveFromEnd(@"\D");
            maskType = TaltatiaMaskType.DateTime;
            return true;
        }
        if (mask.EndsWithOrdinal(@"\C"))
        {
            mask = mask.RemoveFromEnd(@"\C");
            maskType = TaltatiaMaskType.String;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Works like GetStringWithOverflow but without the dynamic suffixes: overflowing numbers fall
    /// back to plain ToString, and Count accepts only int data.
    /// </summary>
    public static string GetString( TaltatiaMaskType taltatiaMaskType, string mask, object data )
    {
        if( taltatiaMaskType == TaltatiaMaskType.String && data is string typedString )
        {
            return GetStringString( mask, typedString );
        }
        else if( taltatiaMaskType == TaltatiaMaskType.Numeric && ( data is decimal || data == null ) )
        {
            return GetNumericString( mask, (decimal?)data );
        }
        else if( taltatiaMaskType == TaltatiaMaskType.Count && data is int typedInt)
        {
            return GetNumericString( mask, typedInt );
        }
        else if( taltatiaMaskType == TaltatiaMaskType.DateTime && data is DateTime typedDateTime )
        {
            return GetDateTimeString( mask, typedDateTime );
        }
        else
        {
            if( data != null )
            {
                return data.ToString()!;
            }

            return "";
        }
    }

    /// <summary>
    /// Chooses the formatter from the runtime type of the data alone. Null data takes the numeric
    /// path and is shown as zero; PBDecimal is converted to decimal first.
    /// </summary>
    public static string GetString( string mask, object data )
    {
        if( data is string typedString )
        {
            return GetStringString( mask, typedString );
        }
        else if( data is decimal || data == null )
        {
            return GetNumericString( mask, (decimal?)data );
        }
        else if( data is int typedInt)
        {
            return GetNumericString( mask, typedInt );
        }
        else if( data is PBDecimal typedPbDecimal )
        {
            return GetNumericString( mask, (decimal)typedPbDecimal );
        }
        else if( data is DateTime typedDateTime )
        {
            return GetDateTimeString( mask, typedDateTime );
        }
        else
        {
            if( data != null )
            {
                return data.ToString()!;
            }

            return "";
        }
    }

    /// <summary>
    /// Builds a sample string from the mask by writing MaxLength characters for each part, chosen
    /// only by the part's type: '4' or '8' for digits and date parts, 'A' or 'a' for letters, '-'
    /// for the sign. Literal parts also become 'A' rather than their own text, and mask types other
    /// than the four listed throw.
    /// </summary>
    public static string GetTestString( TaltatiaMaskType taltatiaMaskType, string mask )
    {
        TaltatiaTextPartDescriptor[] descriptors = taltatiaMaskType switch
        {
            TaltatiaMaskType.String => CreateStringDescriptors( mask ),
            TaltatiaMaskType.Numeric => CreateNumericDescriptors( mask ),
            TaltatiaMaskType.Count => CreateNumericDescriptors( mask ),
            TaltatiaMaskType.DateTime => CreateDateTimeDescriptors( mask ),
            _ => throw new NotImplementedException(),
        };

        var arr = descriptors;
        StringBuilder builder = new StringBuilder();
        foreach (TaltatiaTextPartDescriptor section in arr)
        {
            for (int i = 0; i < section.MaxLength; i++)
            {
                switch (section.TextPartType)
                {
                    case TaltatiaTextPartType.LetterOrDigit:
                        builder.Append("A");
                        break;
                    case TaltatiaTextPartType.Any:
                        builder.Append("A");
                        break;
                    case TaltatiaTextPartType.Day:
                        builder.Append("8");
                        break;
                    case TaltatiaTextPartType.DecimalSeparator:
                        builder.Append(",");
                        break;
                    case TaltatiaTextPartType.Unknown:
                        builder.Append("4");
                        break;
                    case TaltatiaTextPartType.NumberOptional:
                        builder.Append("4");
                        break;
                    case TaltatiaTextPartType.NumberRequired:
                        builder.Append("4");
                        break;
                    case TaltatiaTextPartType.ThousandSeparator:
                        builder.Append("8");
                        break;
                    case TaltatiaTextPartType.Hour:
                        builder.Append("8");
                        break;
                    case TaltatiaTextPartType.AllLower:
                        builder.Append("a");
                        break;
                    case TaltatiaTextPartType.Millisecond:
                        builder.Append("8");
                        break;
                    case TaltatiaTextPartType.Sign:
                        builder.Append("-");
                        break;
                    case TaltatiaTextPartType.Minute:
                        builder.Append("8");
                        break;
                    case TaltatiaTextPartType.Month:
                        builder.Append("8");
                        break;
                    case TaltatiaTextPartType.Second:
                        builder.Append("8");
                        break;
                    case TaltatiaTextPartType.None:
                        builder.Append("A");
                        break;
                    case TaltatiaTextPartType.AllUpper:
                        builder.Append("A");
                        break;
                    case TaltatiaTextPartType.Year:
                        builder.Append("8");
                        break;
                }
            }
        }
        return builder.ToString();
    }

    /// <summary>
    /// Formats the value with the mask and matches the resulting text against the pattern through
    /// TaltatiaSearcher. It returns false when the type and data do not pair, including null data.
    /// </summary>
    public static bool Match( TaltatiaMaskType taltatiaMaskType, string mask, object data, string pattern )
    {
        if( taltatiaMaskType == TaltatiaMaskType.String && data is string typedString )
        {
            return MatchString( mask, typedString, pattern );
        }
        else if( taltatiaMaskType == TaltatiaMaskType.Numeric && data is decimal typedNumber )
        {
            return MatchNumeric( mask, typedNumber, pattern );
        }
        else if( taltatiaMaskType == TaltatiaMaskType.Count && data is int typedInt)
        {
            return MatchNumeric( mask, typedInt, pattern );
        }
        else if( taltatiaMaskType == TaltatiaMaskType.DateTime && data is DateTime typedDateTime )
        {
            return MatchDateTime( mask, typedDateTime, pattern );
        }

        return false;
    }


    private static bool MatchDateTime( string mask, DateTime dateTime, string pattern )
    {
        string str = GetDateTimeString( mask, dateTime );
        return TaltatiaSearcher.Match( str, pattern );
    }

    /// <summary>
    /// Uses GetNumericString, so an overflowing value is matched as its plain ToString text.
    /// </summary>
    private static bool MatchNumeric( string mask, decimal p, string pattern )
    {
        string str = GetNumericString( mask, p );
        return TaltatiaSearcher.Match( str, pattern );
    }

    private static bool MatchString( string mask, string p, string pattern )
    {
        string str = GetStringString( mask, p );
        return TaltatiaSearcher.Match( str, pattern );
    }

    /// <summary>
    /// The defaults make a mask without a given part still describe a valid date at midnight. When
    /// a value does not parse, int.TryParse sets that field to 0; for example, a month name from
    /// "MMM" becomes 0, which IsDateCorrect then rejects. If a part type appears twice, the later
    /// one wins, and descriptors that are not date-time parts are ignored.
    /// </summary>
    public static void GetPartValues( TaltatiaTextPartDescriptor[] partDescriptors, out int year, out int month, out int day, out int hour, out int minute, out int second, out int millisecond)
    {
        year = 1;
        month = 1;
        day = 1;
        hour = 0;
        minute = 0;
        second = 0;
        millisecond = 0;

        foreach( TaltatiaDateTimePartDescriptor descriptor in partDescriptors.OfType<TaltatiaDateTimePartDescriptor>() )
        {
            switch( descriptor.TextPartType )
            {
                case TaltatiaTextPartType.Day:
                    int.TryParse( descriptor.CurrentValue, out day );
                    break;
                case TaltatiaTextPartType.Month:
                    int.TryParse( descriptor.CurrentValue, out month );
                    break;
                case TaltatiaTextPartType.Year:
                    int.TryParse( descriptor.CurrentValue, out year );
                    break;
                case TaltatiaTextPartType.Hour:
                    int.TryParse( descriptor.CurrentValue, out hour );
                    break;
                case TaltatiaTextPartType.Minute:
                    int.TryParse( descriptor.CurrentValue, out minute );
                    break;
                case TaltatiaTextPartType.Second:
                    int.TryParse( descriptor.CurrentValue, out second );
                    break;
                case TaltatiaTextPartType.Millisecond:
                    int.TryParse( descriptor.CurrentValue, out millisecond );
                    break;
            }
        }
    }

    public static bool IsDateCorrect( TaltatiaTextPartDescriptor[] partDescriptors )
    {
        // Milliseconds are read but not checked.
        GetPartValues( partDescriptors, out int year, out int month, out int day, out int hour, out int minute, out int second, out int millisecond);

        return IsDateCorrect( year, month, day, hour, minute, second );
    }

    public static bool IsDateCorrect( int year, int month, int day, int hour, int minute, int second )
    {
        // The year and month checks run before DateTime.DaysInMonth, which throws for a month
        // outside 1 to 12.
        if( year < 1)
            return false;

        if (month < 1 || month > 12)
            return false;

        if (day < 1 || day > 31)
            return false;

        if (hour < 0 || hour > 23)
            return false;

        if (minute < 0 || minute > 59)
            return false;

        if (second < 0 || second > 59)
            return false;

        // Catches days that exist in no year for that month; for example, day 29 in a non-leap
        // February is rejected.
        int daysInMonth = DateTime.DaysInMonth(year, month);
        if (day > daysInMonth)
            return false;

        return true;
    }

    /// <summary>
    /// Expands short years: 1 to 49 become 2000 plus the year, 50 to 99 become 1900 plus the year,
    /// 100 to 999 become 2000 plus the year (123 becomes 2123), and 1000 to 1899 become 1901. Years
    /// from 1900 on are kept. The rebuilt value drops ticks below a millisecond and has
    /// DateTimeKind.Unspecified.
    /// </summary>
    public static DateTime? CorrectYear( DateTime? dateTime )
    {
        if( dateTime != null )
        {
            int yearInit = -1;

            int year = dateTime.Value.Year;
            DateTime currentDateTime = dateTime.Value;
            if( year >= 0 && year < 100)
            {
                if( year < 50 )
                    yearInit = 2000 + year;
                else
                    yearInit = 1900 + year;
            }
            else if( year < 1000 )
            {
                yearInit = 2000 + year;
            }
            else if( year < 1900 )
            {
                yearInit = 1901;
            }

            if( yearInit > -1)
            {
                // The year changes only if the day still exists in that month of the new year. For
                // example, day 29 of February in year 1600 stays as it is, because 1901 has no
                // such day.
                if( DateTime.DaysInMonth(yearInit, currentDateTime.Month) >= currentDateTime.Day )
                    return new DateTime(yearInit, currentDateTime.Month, currentDateTime.Day, currentDateTime.Hour, currentDateTime.Minute, currentDateTime.Second, currentDateTime.Millisecond );
            }
        }

        return dateTime;
    }

    /// <summary>
    /// Clamps values later than LastDateTime to LastDateTime; null and earlier values pass through.
    /// </summary>
    public static DateTime? CorrectOnMaxValue( DateTime? dateTime )
    {
        if( dateTime != null )
        {
            if( dateTime > LastDateTime )
            {
                dateTime = LastDateTime;
            }
        }

        return dateTime;
    }

    /// <summary>
    /// True if any part is static; a null or empty array gives false.
    /// </summary>
    public static bool HasStaticDescriptor( TaltatiaTextPartDescriptor[] partDescriptors )
    {
        if( partDescriptors == null ) return false;

        foreach(TaltatiaTextPartDescriptor descriptor  in partDescriptors )
        {
            if( descriptor.IsStatic ) return true;
        }

        return false;
    }

    public static string FormatDisplay( double number, int enteredDecimalPlace = 0, bool isDecimalSeparatorEntered = false )
    {
        // A zero with enteredDecimalPlace below -1 shows entered trailing zeros: -3 gives "0,"
        // followed by Math.Abs(-3 + 1) = 2 zeros, that is "0,00".
        if ( number == 0.0  && enteredDecimalPlace < -1)
        {
            return "0," + new string( '0', Math.Abs( enteredDecimalPlace + 1 ) );
        }

        // Values outside plus or minus 999999999999999 use the "e" format, for example 1e16 gives
        // "1.000000e+016". Because && binds tighter than ||, the test for values below 1e-22
        // applies only to positive numbers.
        if ( 
                number < -999999999999999.0 || 
                number > 999999999999999.0 || 
                Math.Abs( number ) < 1e-22 &&
                number > 0.0 )
        {
            return number.ToString("e");
        }

        // Uses DisplayMask in the current culture and appends "," when the user has typed a
        // decimal separator with no digits after it yet.
        return number.ToString( DisplayMask ) + (isDecimalSeparatorEntered ? "," : "" );
    }

    /// <summary>
    /// Returns true at the first character that is not in StringNonStaticChars: "AA-00" is true
    /// because of the '-', while "AA00", an empty mask and a null mask are false.
    /// </summary>
    public static bool HasStringMaskStaticDescriptor( string mask )
    {
        if( string.IsNullOrEmpty( mask) ) return false;

        foreach( char c in mask)
        {
            bool found = false;
            foreach( char c2 in StringNonStaticChars)
            {
                if( c2 == c)
                {
                    found = true;
                    break;
                }
            }
            if( !found )
            {
                return true;
            }
        }

        return false;

    }

    #endregion Public Methods
}

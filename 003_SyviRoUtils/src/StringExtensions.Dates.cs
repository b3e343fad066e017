using System;
using System.Globalization;
using System.Linq;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;

namespace SyviRo.Utils {
public static partial class StringExtensions {
    // Vrací text za uvedeným textem (pokud není nalezen, vrací default).
    public static string TextAfterText(this string str, string after, string defa, StringComparison comparisonType ) {
        // PBPos reports 0 or less when the separator is not found; a match at the very start is
        // also rejected because 0 or less is treated as not found. The text after it begins at
        // position l + after.Length.
        var l = PBPos( str, after, comparisonType );
        if( l <= 0 ) return defa;
        return PBMid( str, l + after.Length );
    }
    /// <summary>
    /// The from and to arguments narrow the search range. The fallback and offset rules match the
    /// overload above.
    /// </summary>
    public static string TextAfterText(this string str, string after, string defa, int from, int to ) {
        var l = PBPos( str, after, from, to );
        if( l <= 0 ) return defa;
        return PBMid( str, l + after.Length );
    }
    public static string TextAfterText(this string str, string after, string defa, int from, StringComparison comparisonType ) {
        var l = PBPos( str, after, from, comparisonType );
        if( l <= 0 ) return defa;
        return PBMid( str, l + after.Length );
    }
    public static string TextAfterText(this string str, string after, string defa, int from, int to, StringComparison comparisonType ) {
        var l = PBPos( str, after, from, to, comparisonType );
        if( l <= 0 ) return defa;
        return PBMid( str, l + after.Length );
    }
    /// <summary>
    /// nth picks which occurrence of the separator to cut at. If fewer occurrences exist, PBPos
    /// gives 0 or less and defa is returned.
    /// </summary>
    public static string TextAfterText(this string str, int nth, string after, string defa ) {
        var p = PBPos( str, nth, after );
        if( p <= 0 ) return defa;
        return PBMid( str, p + after.Length );
    }
    public static string TextAfterText(this string str, int nth, string after, string defa, int from ) {
        var p = PBPos( str, nth, after, from );
        if( p <= 0 ) return defa;
        return PBMid( str, p + after.Length );
    }
    public static string TextAfterText(this string str, int nth, string after, string defa, StringComparison comparisonType ) {
        var p = PBPos( str, nth, after, comparisonType );
        if( p <= 0 ) return defa;
        return PBMid( str, p + after.Length );
    }
    public static string TextAfterText(this string str, int nth, string after, string defa, int from, int to ) {
        var p = PBPos( str, nth, after, from, to );
        if( p <= 0 ) return defa;
        return PBMid( str, p + after.Length );
    }
    public static string TextAfterText(this string str, int nth, string after, string defa, int from, StringComparison comparisonType ) {
        var p = PBPos( str, nth, after, from, comparisonType );
        if( p <= 0 ) return defa;
        return PBMid( str, p + after.Length );
    }
    public static string TextAfterText(this string str, int nth, string after, string defa, int from, int to, StringComparison comparisonType ) {
        var p = PBPos( str, nth, after, from, to, comparisonType );
        if( p <= 0 ) return defa;
        return PBMid( str, p + after.Length );
    }
    /// <summary>
    /// This searches from the right, so the text after the last occurrence is returned. It returns
    /// an empty string when the separator is missing.
    /// </summary>
    public static string TextAfterTextRight(this string str, string after, StringComparison comparisonType = StringComparison.Ordinal ) {
        var l = PBRightPos( str, after, comparisonType );
        if( l <= 0 ) return "";
        return PBMid( str, l + after.Length );
    }
    public static string TextAfterTextRight(this string str, string after, string defa, StringComparison comparisonType = StringComparison.Ordinal ) {
        var l = PBRightPos( str, after, comparisonType );
        if( l <= 0 ) return defa;
        return PBMid( str, l + after.Length );
    }
    public static string TextBeforeText(this string str, string before, StringComparison comparisonType = StringComparison.Ordinal ) {
        var l = PBPos( str, before, comparisonType );
        if( l <= 0 ) return "";
        // l - 1 characters precede the separator. For ";" in "ab;c", l is 3 and "ab" is returned.
        return PBLeft( str, l - 1 );
    }
    public static string TextBeforeText(this string str, string before, string defa, StringComparison comparisonType = StringComparison.Ordinal ) {
        var l = PBPos( str, before, comparisonType );
        if( l <= 0 ) return defa;
        return PBLeft( str, l - 1 );
    }
    /// <summary>
    /// The ref outputs are written only when the separator is found. On false, the caller's values
    /// stay untouched.
    /// </summary>
    public static bool TextPair(this string str, string separ, ref int before, ref string after ) {
        var p = PBPos( str, separ );
        if( p <= 0 ) return false;
        // Text before the separator that is not a number becomes 0 through TryParseInt; it does
        // not fail the split.
        before = TryParseInt( PBLeft( str, p - 1 ), 0 );
        after = PBMid( str, p + separ.Length );
        return true;
    }
    public static bool TextPair(this string str, string separ, ref string before, ref int after ) {
        var p = PBPos( str, separ );
        if( p <= 0 ) return false;
        before = PBLeft( str, p - 1 );
        after = TryParseInt( PBMid( str, p + separ.Length ), 0 );
        return true;
    }
    public static bool TextPair(this string str, string separ, ref string before, ref string after ) {
        var p = PBPos( str, separ );
        if( p <= 0 ) return false;
        before = PBLeft( str, p - 1 );
        after = PBMid( str, p + separ.Length );
        return true;
    }
    /// <summary>
    /// The return value is the number of separators used, 0, 1 or 2. For "a,b,c" it returns 2 with
    /// first "a", second "b" and third "c". For "a,b" it returns 1, and third stays unchanged.
    /// </summary>
    public static int TextPair(this string str, string separ, ref string first, ref string second, ref string third ) {
        if( TextPair( str, separ, ref first, ref second ) ) {
            // second is both the source and a target. Its value is passed in before it is
            // overwritten, so the remainder after the first split is split again.
            if( TextPair( second, separ, ref second, ref third ) ) {
                return 2;
            }
            else {
                return 1;
            }
        }
        else {
            return 0;
        }
    }
    public static bool TextPair(this string str, string separ, ref string before, ref string after, int nth, StringComparison comparisonType = StringComparison.Ordinal ) {
        var p = PBPos( str, nth, separ, comparisonType );
        if( p <= 0 ) return false;
        before = PBLeft( str, p - 1 );
        after = PBMid( str, p + separ.Length );
        return true;
    }
    public static bool TextPair(this string str, string separ, int from, int to, ref string before, ref string after, int nth, StringComparison comparisonType = StringComparison.Ordinal ) {
        var p = PBPos( str, nth, separ, from, to, comparisonType );
        if( p <= 0 ) return false;
        before = PBLeft( str, p - 1 );
        after = PBMid( str, p + separ.Length );
        return true;
    }
    /// <summary>
    /// nth counts occurrences from the right end of the text.
    /// </summary>
    public static bool TextPairRight(this string str, string separ, ref string before, ref string after, int nth, StringComparison comparisonType = StringComparison.Ordinal ) {
        var p = PBRightPos( str, nth, separ, comparisonType );
        if( p <= 0 ) return false;
        before = PBLeft( str, p - 1 );
        after = PBMid( str, p + separ.Length );
        return true;
    }
    public static bool TextPairRight(this string str, string separ, int from, int to, ref string before, ref string after, int nth, StringComparison comparisonType = StringComparison.Ordinal ) {
        var p = PBRightPos( str, nth, separ, from, to, comparisonType );
        if( p <= 0 ) return false;
        before = PBLeft( str, p - 1 );
        after = PBMid( str, p + separ.Length );
        return true;
    }

    //-------------------------------------------------------------------------
    // Prověří, jestli je alespoň jedna z hodnot stejná jako aktuální hodnota této proměnné (rovnají se).
    //  - value:            Hodnota, se kterou se porovnávají values (tato proměnná)
    //  - values:           Seznam hodnot
    //  - returns:          bool
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
    public static bool EqualsAny(this string str, params string[] values) => values.Any(value => str.Equals(value));


    //-------------------------------------------------------------------------
    // Prověří, jestli je alespoň jedna z hodnot stejná jako aktuální hodnota této proměnné (rovnají se).
    //  - value:            Hodnota, se kterou se porovnávají values (tato proměnná)
    //  - comparisonType:   Způsob porovnávání hodnot
    //  - values:           Seznam hodnot
    //  - returns:          bool
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
    public static bool EqualsAny(this string str, StringComparison comparisonType, params string[] values) => values.Any(value => str.Equals(value, comparisonType));


    //-------------------------------------------------------------------------
    // Prověří, jestli je aktuální hodnota této proměnné (value) (v textu) začínající některou z hodnot values.
    //  - value:            Hodnota, se kterou se porovnávají values (tato proměnná)
    //  - values:           Seznam hodnot
    //  - returns:          bool
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
    public static bool StartsWithAny(this string str, params string[] values) => values.Any(value => str.StartsWith(value));


    //-------------------------------------------------------------------------
    // Prověří, jestli je aktuální hodnota této proměnné (value) (v textu) začínající některou z hodnot values.
    //  - value:            Hodnota, se kterou se porovnávají values (tato proměnná)
    //  - comparisonType:   Způsob porovnávání hodnot
    //  - values:           Seznam hodnot
    //  - returns:          bool
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
    public static bool StartsWithAny(this string str, StringComparison comparisonType, params string[] values) => values.Any(value => str.StartsWith(value, comparisonType));


    //-------------------------------------------------------------------------
    // Prověří, jestli je aktuální hodnota této proměnné (value) (v textu) končící některou z hodnot values.
    //  - value:            Hodnota, se kterou se porovnávají values (tato proměnná)
    //  - values:           Seznam hodnot
    //  - returns:          bool
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
    public static bool EndsWithAny(this string str, params string[] values) => values.Any(value => str.EndsWith(value));


    //-------------------------------------------------------------------------
    // Prověří, jestli je aktuální hodnota této proměnné (value) (v textu) končící některou z hodnot values.
    //  - value:            Hodnota, se kterou se porovnávají values (tato proměnná)
    //  - comparisonType:   Způsob porovnávání hodnot
    //  - values:           Seznam hodnot
    //  - returns:          bool
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
    public static bool EndsWithAny(this string str, StringComparison comparisonType, params string[] values) => values.Any(value => str.EndsWith(value, comparisonType));


    //-------------------------------------------------------------------------
    // Vrátí první hodnotu, která není null.
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
    public static string Coalesce(string val, params string[] vals) {
        // val wins even when it is empty. Only null is skipped. If vals is null or holds only
        // nulls, the result is null.
        return val ?? vals?.FirstOrDefault(v => v != null);
    }


    //-------------------------------------------------------------------------
    // Pokud je zadaná hodnota null vrací prázdný string.
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
    public static string Empty(string val) {
        return val ?? "";
    }


    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
    public static bool IsTimeString(this string text) {
        // The matchers return null or empty on success and a short failure tag otherwise, so an
        // empty result means the text is a valid time.
        return string.IsNullOrEmpty(matchTime(text, out _));
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
    public static bool IsDateString(this string text) {
        return string.IsNullOrEmpty(matchDate(text, out _));
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
    public static bool IsDateTimeString(this string text) {
        return string.IsNullOrEmpty(matchDateTime(text, out _));
    }

    /// <summary>
    /// The order is time first, then date, then date with time. The first matcher to accept the
    /// text decides the result.
    /// </summary>
    public static bool IsDateOrTimeString(this string text) {
        if( string.IsNullOrEmpty(matchTime(text, out _)) ) return true;
        if( string.IsNullOrEmpty(matchDate(text, out _)) ) return true;
        if( string.IsNullOrEmpty(matchDateTime(text, out _)) ) return true;

        return false;
    }
    //-------------------------------------------------------------------------
    // Definuje se zpracování datumu dle zadané masky.
    //  - mask:         Datumová masky. Např.: YYYY-MM-DD, YY-MM-DD, DD.MM.YYYY, ...
    //  - returns:      True, pokud se datum podařilo převést, jinak False
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
    public static bool IsDateTime(this string text, string mask) {
        return ToDateTime(text, mask, out _);
    }

    // Definuje se zpracování datumu dle zadané masky.
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
    public static DateTime ToDateTime(this string text, string mask) {
        ToDateTime(text, mask, out DateTime dt);
        return dt;
    }

    // Převod textu na datum/čas podle masky. 
    // Masky:   YYYY-MM-DD, YY-MM-DD,
    //          DD.MM.YYYY, DD.MM.YY, DD. M.YY, DD. MM.YY,
    //          D.M.YY, D.M.YYYY
    //          MM/DD/YYYY, MM/DD/YY,
    //   - mask:    Maska
    //   returns:   True, pokud se podařilo převést, jinak False
    public static bool ToDateTime(this string text, string mask, out DateTime dt) {
        // Empty text yields EmptyDate and false, so callers can tell a failed parse from a real
        // date.
        if( string.IsNullOrEmpty(text) ) {
            dt = DateTimeExtensions.EmptyDate;        // Vrací neplatné vstupní datum...
            return false;
        }

        if( string.IsNullOrEmpty(mask) ) {
            // Without a mask, dt is filled by the general conversion, but the result is still
            // false because no mask confirmed it.
            dt = text.ToDateTime(); // Masku neznám, zkouším univerzální metodu převodu
            return false;
        }
        // The user mask, such as DD.MM.YYYY, is turned into a .NET format string before
        // TryParseExact.
        mask = MaskTransform.TransformDateTimeMask(mask);

        if( DateTime.TryParseExact(text, mask, null, DateTimeStyles.None, out dt) ) {
            return true;
        }

        // Zkouším jednu alternativu
        if( mask.Contains("dd.MM.") ) {   // Pokud je maska dd.MM. , zkouším jednu alernativu (d.M.)
            // This retries with single-digit day and month, so "5.3.2021" passes a dd.MM.yyyy
            // mask. Other masks get the same exact parse a second time.
            mask = mask.Replace("dd.MM.", "d.M.");
        }
        if( DateTime.TryParseExact(text, mask, null, DateTimeStyles.None, out dt) ) {
            return true;
        }

        dt = DateTimeExtensions.EmptyDate;     // Vrací neplatné vstupní datum...
        return false;
    }

    // Pokud se datum nepodochází, vrací string naplněnej testem, co dopadal špatně.
    // Pokud se datum konvertuje vrací string prázdnej.
    private static string matchDate(string text, out DateTime dateTime) {
        // This accepts only a four-digit year, then month, then day. Each part is separated by /,
        // \, - or ., and month and day have 1 or 2 digits. The total length is 8 to 10.
        int y, o, d;
        char c;

        dateTime = DateTimeExtensions.EmptyDate;   // Převod nevyšel, přiřazuji nevalidní datum
        if( string.IsNullOrEmpty(text) ) return "empty";

        int il = text.Length;
        if( il < 8 || il > 10 ) return "len";

        int l = 0;
        c = text[l++];

        y = 0;
        for( int i = 0; i < 4; i++ ) {
            y *= 10;
            if( c < '0' || c > '9' ) return "y4";
            y += c - '0';
            c = text[l++];
            // Reaching the end inside or right after the year means the month and day are missing.
            if( l == il ) return "y+";
        }

        if( (c != '/') && (c != '\\') && (c != '-') && (c != '.') ) return "yyyy/";
        if( l == il ) return "yyyy+";
        c = text[l++];
        if( c < '0' || c > '9' ) return "mo1";

        o = c - '0';
        if( l == il ) return "mo1+";
        c = text[l++];
        if( '0' <= c && c <= '9' ) {
            o = o * 10 + c - '0';
            if( l == il ) return "mo2+";
            c = text[l++];
        }

        if( o == 0 ) return "mo0";
        if( o > 12 ) return "hh23";

        if( (c != '/') && (c != '\\') && (c != '-') && (c != '.') ) return "mo/";

        if( l == il ) return "mo+";
        c = text[l++];
        if( c < '0' || c > '9' ) return "d1";


        d = c - '0';
        // Day is the last field, so a second digit is optional and nothing may follow it.
        if( l != il ) {
            c = text[l];
            if( '0' <= c && c <= '9' ) {
                d = d * 10 + c - '0';
                l++;
            }
            if( d > 31 ) return "dd31";
        }

        if( d == 0 ) return "dd0";
        if( l != il ) return "ddx";

        // Month and day ranges are checked above; the day is also checked against the month's
        // length, so a day such as the 30th of February gives a failure tag.
        if( d > DateTime.DaysInMonth(y, o) ) return "ddmo";
        dateTime = new DateTime(y, o, d);
        return null;  // Převod se povedl, nevrací se žádný testovací string
    }



    // Pokud se čas nepodochází, vrací string naplněnej testem, co dopadal špatně.
    // Pokud se čas konvertuje, vrací string prázdnej.
    private static string matchTime(string text, out DateTime dateTime) {
        int h, m, s;
        char c;

        // Převod nevyšel, vracím testovací string a přiřazuji nevalidní datum
        // Nová verze zdokonalená o více kontrol a řešení hh:mm:ss.xxx formátu času
        dateTime = DateTimeExtensions.EmptyDate;
        if( string.IsNullOrEmpty(text) ) return "empty";

        int iL = text.Length;
        // The length covers "h:mm:ss" up to "hh:mm:ss.ffffff" with an AM or PM suffix.
        if( iL < 5 || iL > 17 ) return "len";

        c = text[iL - 1];
        bool isPm = false, isAm = false;
        // An AM or PM suffix is stripped by shrinking iL, so the parser below never reads the last
        // two characters.
        if( c == 'M' || c == 'm' ) {
            c = text[iL - 2];
            if( c == 'A' || c == 'a' ) {
                isAm = true;
                iL -= 2;
            }
            else if( c == 'P' || c == 'p' ) {
                isPm = true;
                iL -= 2;
            }
        }

        int i = 0;
        c = text[i++];
        if( c < '0' || c > '9' ) return "h1";

        h = c - '0';
        if( i == iL ) return "h1+";
        c = text[i++];
        if( c >= '0' && c <= '9' ) {
            h = h * 10 + c - '0';
            if( i == iL ) return "h2+";
            c = text[i++];
        }
        // This converts 12-hour time: 12 AM becomes 0 and 12 PM becomes 12 again (0 + 12). 3 PM
        // becomes 15.
        if( (isPm || isAm) && h == 12 ) h = 0;
        if( isPm ) h += 12;
        if( h > 23 ) return "hh23";
        if( c != ':' ) return "hh:";
        if( i == iL ) return "hh+";

        c = text[i++];
        if( c < '0' || c > '9' ) return "m1";

        m = c - '0';
        if( i == iL ) return "m1+";
        c = text[i++];
        if( c >= '0' && c <= '9' ) {
            m = m * 10 + c - '0';
            if( i == iL ) return "m2+";
            c = text[i++];
        }
        if( m > 59 ) return "mm59";
        if( c != ':' ) return "mm:";
        if( i == iL ) return "mm+";

        c = text[i++];
        if( c < '0' || c > '9' ) return "s1";

        s = c - '0';
        // Seconds may be the last field. One digit is enough, as in "1:05:7".
        if( i != iL ) {
            c = text[i];
            if( c >= '0' && c <= '9' ) {
                s = s * 10 + c - '0';
                i++;
            }
            if( s > 59 ) return "ss59";
        }

        int ms = 0;
        if( i != iL ) {
            c = text[i++];
            if( (c != ':') && (c != '.') ) return "ss.";
            // Up to three fraction digits form milliseconds, and missing ones count as zeros. ".5"
            // gives 500 ms and ".05" gives 50 ms.
            for( int j = 0; j < 3; j++ ) {
                ms *= 10;
                if( i != iL ) {
                    c = text[i++];
                    if( c < '0' || c > '9' ) return "f1";
                    ms += c - '0';
                }
            }
            // Fraction digits 4 to 6 are validated but dropped, so ".123456" gives 123 ms.
            for( int j = 3; j < 6; j++ ) {
                if( i != iL ) {
                    c = text[i++];
                    if( c < '0' || c > '9' ) return "f4";
                }
            }
            if( i != iL ) return "f6";
        }

        int y, mon, d;
        // A time-only value is anchored to the EmptyDate day, so callers get a full DateTime whose
        // date part carries no meaning.
        y = DateTimeExtensions.EmptyDate.Year;     // Rok, měsíc a den vždy stejný, protože tady zpracovávám jen časovou část.
        mon = DateTimeExtensions.EmptyDate.Month;
        d = DateTimeExtensions.EmptyDate.Day;
        dateTime = new DateTime(y, mon, d, h, m, s, ms);
        return null;                 // Převod se povedl, nevrací se žádný testovací string
    }



    private static string matchDateTime(string text, out DateTime dateTime) {
        int y, mon, d, h, m, s;
        char c;

        // Převod nevyšel, vracím testovací string a přiřazuji nevalidní datum
        // Nová verze zdokonalená o více kontrol a řešení hh:mm:ss.xxx formátu času
        dateTime = DateTimeExtensions.EmptyDate;
        if( string.IsNullOrEmpty(text) ) return "empty";

        int iL = text.Length;
        // This is the same grammar as matchDate and matchTime joined by exactly one space. The
        // accepted length is 14 to 28 characters.
        if( iL < 14 || iL > 28 ) return "len";

        c = text[iL - 1];
        bool isPm = false, isAm = false;
        if( c == 'M' || c == 'm' ) {
            c = text[iL - 2];
            if( c == 'A' || c == 'a' ) {
                isAm = true;
                iL -= 2;
            }
            else if( c == 'P' || c == 'p' ) {
                isPm = true;
                iL -= 2;
            }
        }

        int i = 0;
        c = text[i++];

        y = 0;
        for( int j = 0; j < 4; j++ ) {
            y *= 10;
            if( c < '0' || c > '9' ) return "y4";
            y += c - '0';
            c = text[i++];
            if( i == iL ) return "y+";
        }

        if( (c != '/') && (c != '\\') && (c != '-') && (c != '.') ) return "yyyy/";
        if( i == iL ) return "yyyy+";


        c = text[i++];
        if( c < '0' || c > '9' ) return "mo1";

        mon = c - '0';
        if( i == iL ) return "mo1+";
        c = text[i++];
        if( '0' <= c && c <= '9' ) {
            mon = mon * 10 + c - '0';
            if( i == iL ) return "mo2+";
            c = text[i++];
        }

        if( mon == 0 ) return "mo0";
        if( mon > 12 ) return "hh23";

        if( (c != '/') && (c != '\\') && (c != '-') && (c != '.') ) return "mo/";

        if( i == iL ) return "mo+";
        c = text[i++];
        if( c < '0' || c > '9' ) return "d1";


        d = c - '0';
        // Unlike matchDate, the day cannot end the text, because a space and a time must follow.
        if( i == iL ) return "d1+";
        c = text[i++];
        if( '0' <= c && c <= '9' ) {
            d = d * 10 + c - '0';
            if( i == iL ) return "d2+";
            c = text[i++];
        }

        if( d > 31 ) return "dd31";
        if( d == 0 ) return "dd0";

        if( c != ' ' ) return "d t";

        if( i == iL ) return "dt+";
        c = text[i++];
        if( c < '0' || c > '9' ) return "h1";


        h = c - '0';
        if( i == iL ) return "h1+";
        c = text[i++];
        if( c >= '0' && c <= '9' ) {
            h = h * 10 + c - '0';
            if( i == iL ) return "h2+";
            c = text[i++];
        }
        if( (isPm || isAm) && h == 12 ) h = 0;
        if( isPm ) h += 12;
        if( h > 23 ) return "hh23";
        if( c != ':' ) return "hh:";
        if( i == iL ) return "hh+";

        c = text[i++];
        if( c < '0' || c > '9' ) return "m1";

        m = c - '0';
        if( i == iL ) return "m1+";
        c = text[i++];
        if( c >= '0' && c <= '9' ) {
            m = m * 10 + c - '0';
            if( i == iL ) return "m2+";
            c = text[i++];
        }
        if( m > 59 ) return "mm59";
        if( c != ':' ) return "mm:";
        if( i == iL ) return "mm+";

        c = text[i++];
        if( c < '0' || c > '9' ) return "s1";

        s = c - '0';
        if( i != iL ) {
            c = text[i];
            if( c >= '0' && c <= '9' ) {
                s = s * 10 + c - '0';
                i++;
            }
            if( s > 59 ) return "ss59";
        }

        int ms = 0;
        if( i != iL ) {
            c = text[i++];
            if( (c != ':') && (c != '.') ) return "ss.";
            for( int j = 0; j < 3; j++ ) {
                ms *= 10;
                if( i != iL ) {
                    c = text[i++];
                    if( c < '0' || c > '9' ) return "f1";
                    ms += c - '0';
                }
            }
            for( int j = 3; j < 6; j++ ) {
                if( i != iL ) {
                    c = text[i++];
                    if( c < '0' || c > '9' ) return "f4";
                }
            }
            if( i != iL ) return "f6";
        }

        // As in matchDate, a day beyond the month's length returns a failure tag.
        if( d > DateTime.DaysInMonth(y, mon) ) return "ddmo";
        dateTime = new DateTime(y, mon, d, h, m, s, ms);
        return null;    // Převod se povedl, nevrací se žádný testovací string
    }

    // Převod textu na datum/čas podobně dle univerzálních pravidel.
    // Masky: YYYY-MM-DD, YY-MM-DD, DD.MM.YYYY, DD.MM.YY, DD. M.YY, DD. MM.YY, D.M.YY, D.M.YYYY, MM/DD/YYYY, MM/DD/YY
    // Případně jen hh:mm:ss.fff
    //   returns:   Pokud se nepodaří provést konverzi, vrací se EmptyDate
    public static DateTime ToDateTime(this string text) {
        if( string.IsNullOrEmpty(text) ) return DateTimeExtensions.EmptyDate;

        DateTime dt;
        // The matchers can throw from the DateTime constructor on impossible days. The exception
        // is swallowed so the fallbacks below still run.
        try {
            if( string.IsNullOrEmpty(matchTime(text, out dt)) )        // Nejdříve zkouším, jestli to náhodou není čas
                return dt;

            if( string.IsNullOrEmpty(matchDate(text, out dt)) )        // Pak zkouším datum ve variantách, které jsou nejběžnější
                return dt;

            if( string.IsNullOrEmpty(matchDateTime(text, out dt)) )    // Pak zkouším datum s časem
                return dt;
        }
        catch( ThreadAbortException ) {
            throw;
        }
        catch { /* ignored */
        }

        try {
            // This branch applies only when every character is a digit. The length then selects
            // the layout: 8 is yyyyMMdd, 6 is HHmmss on the EmptyDate day, and 14 is
            // yyyyMMddHHmmss.
            if( ReplaceChars(text, "not [0-9]", "").Length == text.Length ) // Pokud je text jen z číselnejch znaků, převádím ho ručně podle délky na datum/čas
            {
                if( text.Length == 8 ) {
                    int yyyy = PBToInt(PBLeft(text, 4));
                    int mm = PBToInt(PBMid(text, 5, 2));
                    int dd = PBToInt(PBMid(text, 7, 2));
                    // The year is not range-checked, and the day is not checked against the month.
                    // The constructor may throw, and the catch below absorbs that.
                    if( mm >= 1 && mm <= 12 && dd >= 1 && dd <= 31 )
                        return new DateTime(yyyy, mm, dd);
                }
                else if( text.Length == 6 ) {
                    int yyyy = DateTimeExtensions.EmptyDate.Year;
                    int mm = DateTimeExtensions.EmptyDate.Month;
                    int dd = DateTimeExtensions.EmptyDate.Day;
                    int hp = PBToInt(PBLeft(text, 2));
                    int mp = PBToInt(PBMid(text, 3, 2));
                    int sp = PBToInt(PBMid(text, 5, 2));
                    if( hp < 24 && mp < 60 && sp < 60 )
                        return new DateTime(yyyy, mm, dd, hp, mp, sp);
                }
                else if( text.Length == 14 ) {
                    int yyyy = PBToInt(PBLeft(text, 4));
                    int mm = PBToInt(PBMid(text, 5, 2));
                    int dd = PBToInt(PBMid(text, 7, 2));
                    int hp = PBToInt(PBMid(text, 9, 2));
                    int mp = PBToInt(PBMid(text, 11, 2));
                    int sp = PBToInt(PBMid(text, 13, 2));
                    if( mm >= 1 && mm <= 12 && dd >= 1 && dd <= 31 && hp < 24 && mp < 60 && sp < 60 )
                        return new DateTime(yyyy, mm, dd, hp, mp, sp);
                }
            }
        }
        catch( ThreadAbortException ) {
            throw;
        }
        catch {
            /* ignored */
        }

        // The last resort is a culture-aware parse. Anything it rejects ends as EmptyDate.
        if( DateTime.TryParse(text, DateTimeExtensions.DateTimeCultureInfo, DateTimeStyles.AllowWhiteSpaces | DateTimeStyles.AssumeLocal, out dt) )
            return dt;

        return DateTimeExtensions.EmptyDate;
    }

    //-------------------------------------------------------------------------
    // Metoda vrátí vypuštěnou prostřední část textu tak, aby neměl více než X znaků.
    //  - text:             Vstupní text (textové pole)
    //  - maxCharsCount:    Maximální počet výstupních znaků
    //  - returns:          Novopostavený string
    public static string GetEllipseMiddle(this string text, int maxCharsCount) {
        if( text == null )
            return "";

        if( maxCharsCount <= 5 )
            throw new ArgumentOutOfRangeException("maxCharsCount", "maxCharsCount must be greater than 4");

        if( text.Length > maxCharsCount ) {
            // Three characters are reserved for "...". The odd leftover goes to the left part.
            // With maxCharsCount 10 and a 20-character text, 4 characters from the left and 3 from
            // the right give "abcd...xyz", 10 characters in total.
            int textWithoutEllipsis = maxCharsCount - 3; // "..."
            return $"{PBLeft(text, (textWithoutEllipsis / 2) + (textWithoutEllipsis % 2))}...{PBRight(text, textWithoutEllipsis / 2)}";
        }
        else return text;
    }

    // Vrací zcela zaplněné textování délkou, ze vstupního textu.
    public static string PBFill(this string str, int cnt) {
        // Null or empty input comes back unchanged, not as padding, because there is nothing to
        // repeat.
        if( string.IsNullOrEmpty(str) ) return str;
        if( cnt <= 0 ) return "";

        var s = new StringBuilder(cnt);
        int l = str.Length;
        // Whole copies are appended while they fit. The last partial copy is cut from the start of
        // str. For "ab" and cnt 5, the loop gives "abab" and then "a", so the result is "ababa".
        for( int i = l; i <= cnt; i += l ) {
            s.Append(str);
        }
        if( s.Length < cnt ) s.Append(PBLeft(str, cnt - s.Length));
        return s.ToString();
    }

    // Vrátit řetězec s n mezerami.
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
    public static string Space(int n) => n <= 0 ? "" : new string(' ', n);

    // Vrací prvního znaku zadaného textu, jako jeho ANSI hodnota.
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
    public static int Asc(this string src) => string.IsNullOrEmpty(src) ? 0 : Asc(src[0]);

    // Vrací ANSI hodnotu zadaného znaku (kódová stránka 1250).
    public static int Asc(char chr) {
        int chi = chr;
        // Characters below 128 map to themselves. Others are encoded with code page 1250, and only
        // the first byte is kept.
        if( chi < 128 ) return chi;

        return EncodingExtensions.Encoding1250.GetBytes(new[] { chr })[0];
    }

    // Buď z nastaveného objektu vrací string, anebo vrací prázdný string, když je to třeba.
    public static string PBStringFormat(this object v) {
        if( v == null ) return "";
        var s = v.ToString();
        // When the object's ToString is not overridden it returns the type's full name, and that
        // case is treated as no value.
        if( s == v.GetType().FullName ) return "";      // Prázdný objekt vrací v Value název třídy.
        return s;
    }
}
}

using System;
using System.Globalization;
using System.Linq;
using System.Runtime;
using System.Runtime.CompilerServices;

namespace SyviRo.Utils
{
    public static partial class StringExtensions
    {
        public static bool ContainsHtmlTags( this string text, String tags ) =>
            tags.Split( '|' ).Any( x => text.ContainsHtmlTag( x ) );

        public static bool ContainsHtmlTags( this string text ) =>
            text.ContainsHtmlTags( "a|abbr|acronym|address|area|b|base|bdo|big|blockquote|body|br|button|caption|cite|code|col|colgroup|dd|del|dfn|div|dl|DOCTYPE|dt|em|fieldset|form|h1|h2|h3|h4|h5|h6|head|html|hr|i|img|input|ins|kbd|label|legend|li|link|map|meta|noscript|object|ol|optgroup|option|p|param|pre|q|samp|script|select|small|span|strong|style|sub|sup|table|tbody|td|textarea|tfoot|th|thead|title|tr|tt|ul|var" );

        public static string FormatSqlInsert( string formatInsert, params object[] args ) {
            string columnNames = "";
            string columnValues = "";
            bool isName = true;
            foreach ( object arg in args ) {
                if ( isName )
                    columnNames += ", " + (string)arg;
                else {
                    string valStr = arg switch {
                        null => "null",
                        string str => str.ToStringSql(),
                        DateTime dat => dat.ToStringSql(),
                        Enum enu => enu.ToStringSql(),
                        _ => Convert.ToString( arg, CultureInfo.InvariantCulture )!
                    };

                    columnValues += ", " + valStr;
                }

                isName = !isName;
            }

            return String.Format( formatInsert, PBMid( columnNames, 3 ), PBMid( columnValues, 3 ) );
        }

        public static string FormatSqlUpdate( string formatUpdate, params object[] args ) {
            string columnNamesAndValues = "";
            bool isName = true;
            foreach ( object arg in args ) {
                if ( isName )
                    columnNamesAndValues += ", " + (string)arg;
                else {
                    string valStr = arg switch {
                        null => "null",
                        string str => str.ToStringSql(),
                        DateTime dat => dat.ToStringSql(),
                        Enum enu => enu.ToStringSql(),
                        _ => Convert.ToString( arg, CultureInfo.InvariantCulture )!
                    };

                    columnNamesAndValues += " = " + valStr;
                }

                isName = !isName;
            }

            return String.Format( formatUpdate, PBMid( columnNamesAndValues, 3 ) );
        }

        /// <summary>
        /// Converts the specified character to uppercase using ASCII-only transformation.
        /// </summary>
        /// <param name="c">The character to be converted to uppercase.</param>
        /// <returns>The uppercased character if <paramref name="c"/> is a lowercase ASCII letter ('a'–'z'); otherwise, the original character.</returns>
        /// <remarks>
        /// Only affects ASCII lowercase letters ('a'–'z'). All other characters (including lowercase characters
        /// from other scripts) are returned unchanged. 
        /// </remarks>
        [MethodImpl( MethodImplOptions.AggressiveInlining )]
        [TargetedPatchingOptOut( "Performance critical to inline this type of method across NGen image boundaries" )]
        public static char ToUpperAscii( this char c ) {
            uint u = c;
            return u >= 'a' && u <= 'z'
                ? (char)( u & ~0x20U )  // Clear bit 5 → uppercase
                : c;
        }

        [MethodImpl( MethodImplOptions.AggressiveInlining )]
        [TargetedPatchingOptOut( "Performance critical to inline this type of method across NGen image boundaries" )]
        public static bool IsUpperAscii( this char c ) {
            uint u = c;
            return u < 'a' || u > 'z';
        }

        /// <summary>
        /// Converts the specified character to its lowercase equivalent using ASCII-only transformation.
        /// </summary>
        /// <param name="c">The character to be converted to lowercase.</param>
        /// <returns>The lowercased character if it is an uppercase ASCII letter ('A'–'Z'); otherwise, the original character unchanged.</returns>
        /// <remarks>
        /// Only affects ASCII uppercase letters ('A'–'Z'). All other characters (including uppercase characters
        /// from other scripts) are returned unchanged.
        /// </remarks>
        [MethodImpl( MethodImplOptions.AggressiveInlining )]
        [TargetedPatchingOptOut( "Performance critical to inline this type of method across NGen image boundaries" )]
        public static char ToLowerAscii( this char c ) {
            uint u = c;
            return u >= 'A' && u <= 'Z'
                ? (char)( u | 0x20U )  // Set bit 5 → lowercase
                : c;
        }

        [MethodImpl( MethodImplOptions.AggressiveInlining )]
        [TargetedPatchingOptOut( "Performance critical to inline this type of method across NGen image boundaries" )]
        public static bool IsLowerAscii( this char c )
        {
            unchecked {
                uint u = (uint)(c - 'A');
                return u > ( 'Z' - 'A' );
            }
        }

        /// <summary>
        /// Converts the specified character to its uppercase equivalent using CP1250 (Central European) rules.
        /// </summary>
        /// <param name="c">The character to be converted to uppercase.</param>
        /// <returns>The uppercased character if it is a lowercase letter (ASCII 'a'–'z' or a supported CP1250 lowercase letter in the range 0xE1–0x17E);
        /// otherwise, the original character.</returns>
        /// <remarks>
        /// Handles diacritics specifically from 1250 code page so its work for Czech, Slovak, Polish, Hungarian and Romanian  
        /// characters. Characters outside the supported CP1250 lowercase ranges are returned unchanged.
        /// </remarks>
        public static char ToUpperCp1250( this char c ) {
            ushort uc = c;
            return uc switch {
                >= 'a' and <= 'z' => (char)( uc & 0xFFDF ),
                >= 0xE1 and <= 0x17E => uc switch {
                    0xE1 => 'Á',  // yE¡ LATIN SMALL LETTER A WITH ACUTE (á)
                    0xE2 => 'Â',  // yE¢ LATIN SMALL LETTER A WITH CIRCUMFLEX (â)
                    0xE4 => 'Ä',  // yE¤ LATIN SMALL LETTER A WITH DIAERESIS (ä)
                    0xE7 => 'Ç',  // yE§ LATIN SMALL LETTER C WITH CEDILLA (ç)
                    0xE9 => 'É',  // yE© LATIN SMALL LETTER E WITH ACUTE (é)
                    0xEB => 'Ë',  // yE« LATIN SMALL LETTER E WITH DIAERESIS (ë)
                    0xED => 'Í',  // yE­ LATIN SMALL LETTER I WITH ACUTE (í)
                    0xEE => 'Î',  // yEˋ LATIN SMALL LETTER I WITH CIRCUMFLEX (î)
                    0xF3 => 'Ó',  // yF³ LATIN SMALL LETTER O WITH ACUTE (ó)
                    0xF4 => 'Ô',  // yF´ LATIN SMALL LETTER O WITH CIRCUMFLEX (ô)
                    0xF6 => 'Ö',  // yF¶ LATIN SMALL LETTER O WITH DIAERESIS (ö)
                    0xFA => 'Ú',  // yF‡ LATIN SMALL LETTER U WITH ACUTE (ú)
                    0xFC => 'Ü',  // yF‰ LATIN SMALL LETTER U WITH DIAERESIS (ü)
                    0xFD => 'Ý',  //ŠX LATIN SMALL LETTER Y WITH ACUTE (ý);
                    0x103 => 'Ă',   // LATIN SMALL LETTER A WITH BREVE (ă)
                    0x105 => 'Ą',   // LATIN SMALL LETTER A WITH OGONEK (ą)
                    0x107 => 'Ć',   // LATIN SMALL LETTER C WITH ACUTE (ć)
                    0x10D => 'Č',   // zC· LATIN SMALL LETTER C WITH CARON (č)
                    0x10F => 'Ď',   // zC— LATIN SMALL LETTER D WITH CARON (ď)
                    0x111 => 'Đ',   // LATIN SMALL LETTER D WITH STROKE (đ)
                    0x119 => 'Ę',   // zC£ LATIN SMALL LETTER E WITH OGONEK (ę)
                    0x11B => 'Ě',   // yE¬ LATIN SMALL LETTER E WITH CARON (ě)
                    0x13A => 'Ĺ',   // LATIN SMALL LETTER L WITH ACUTE (ĺ)
                    0x13E => 'Ľ',   // yEš LATIN SMALL LETTER L WITH CARON (ľ)
                    0x142 => 'Ł',   // yE[ LATIN SMALL LETTER L WITH STROKE (ł)
                    0x144 => 'Ń',   // yE} LATIN SMALL LETTER N WITH ACUTE (ń)
                    0x148 => 'Ň',   // yE² LATIN SMALL LETTER N WITH CARON (ň)
                    0x151 => 'Ő',   // yETM LATIN SMALL LETTER O WITH DOUBLE ACUTE (ő)
                    0x155 => 'Ŕ',   // yET LATIN SMALL LETTER R WITH ACUTE (ŕ)
                    0x159 => 'Ř',   // yE™ LATIN SMALL LETTER R WITH CARON (ř)
                    0x15B => 'Ś',   // yEş LATIN SMALL LETTER S WITH ACUTE (ś)
                    0x15F => 'Ş',   // yEš LATIN SMALL LETTER S WITH CEDILLA (ş)
                    0x161 => 'Š',   // zC› LATIN SMALL LETTER S WITH CARON (š)
                    0x163 => 'Ţ',   // zEš LATIN SMALL LETTER T WITH CEDILLA (ţ)
                    0x165 => 'Ť',   // zC{ LATIN SMALL LETTER T WITH CARON (ť)
                    0x16F => 'Ů',   // zCc LATIN SMALL LETTER U WITH RING ABOVE (ů)
                    0x171 => 'Ű',   // zCŽ LATIN SMALL LETTER U WITH DOUBLE ACUTE (ű)
                    0x17A => 'Ź',   // yEˆ LATIN SMALL LETTER Z WITH ACUTE (ź)
                    0x17C => 'Ż',   // zCś LATIN SMALL LETTER Z WITH DOT ABOVE (ż)
                    0x17E => 'Ž',   // zCř LATIN SMALL LETTER Z WITH CARON (ž)
                    _ => c
                },
                _ => c
            };
        }

        /// <summary>
        /// Gets a value indicating whether the specified character is an upper-case character using CP1250 (Central European) rules.
        /// </summary>
        /// <param name="c">The character to be tested.</param>
        public static bool IsUpperCp1250( this char c ) {
            ushort uc = c;

            return uc switch {
                >= 'a' and <= 'z' => false,
                >= 0xE1 and <= 0x17E => uc switch {
                    0xE1 => false,  // yE¡ LATIN SMALL LETTER A WITH ACUTE (á)
                    0xE2 => false,  // yE¢ LATIN SMALL LETTER A WITH CIRCUMFLEX (â)
                    0xE4 => false,  // yE¤ LATIN SMALL LETTER A WITH DIAERESIS (ä)
                    0xE7 => false,  // yE§ LATIN SMALL LETTER C WITH CEDILLA (ç)
                    0xE9 => false,  // yE© LATIN SMALL LETTER E WITH ACUTE (é)
                    0xEB => false,  // yE« LATIN SMALL LETTER E WITH DIAERESIS (ë)
                    0xED => false,  // yE­ LATIN SMALL LETTER I WITH ACUTE (í)
                    0xEE => false,  // yEˋ LATIN SMALL LETTER I WITH CIRCUMFLEX (î)
                    0xF3 => false,  // yF³ LATIN SMALL LETTER O WITH ACUTE (ó)
                    0xF4 => false,  // yF´ LATIN SMALL LETTER O WITH CIRCUMFLEX (ô)
                    0xF6 => false,  // yF¶ LATIN SMALL LETTER O WITH DIAERESIS (ö)
                    0xFA => false,  // yF‡ LATIN SMALL LETTER U WITH ACUTE (ú)
                    0xFC => false,  // yF‰ LATIN SMALL LETTER U WITH DIAERESIS (ü)
                    0xFD => false,  //ŠX	LATIN SMALL LETTER Y WITH ACUTE (ý);
                    0x103 => false,   // LATIN SMALL LETTER A WITH BREVE (ă)
                    0x105 => false,   // LATIN SMALL LETTER A WITH OGONEK (ą)
                    0x107 => false,   // LATIN SMALL LETTER C WITH ACUTE (ć)
                    0x10D => false,   // zC· LATIN SMALL LETTER C WITH CARON (č)
                    0x10F => false,   // zC— LATIN SMALL LETTER D WITH CARON (ď)
                    0x111 => false,   // LATIN SMALL LETTER D WITH STROKE (đ)
                    0x119 => false,   // zC£ LATIN SMALL LETTER E WITH OGONEK (ę)
                    0x11B => false,   // yE¬ LATIN SMALL LETTER E WITH CARON (ě)
                    0x13A => false,   // LATIN SMALL LETTER L WITH ACUTE (ĺ)
                    0x13E => false,  // yEš LATIN SMALL LETTER L WITH CARON (ľ)
                    0x142 => false,   // yE[ LATIN SMALL LETTER L WITH STROKE (ł)
                    0x144 => false,   // yE} LATIN SMALL LETTER N WITH ACUTE (ń)
                    0x148 => false,   // yE² LATIN SMALL LETTER N WITH CARON (ň)
                    0x151 => false,   // yETM LATIN SMALL LETTER O WITH DOUBLE ACUTE (ő)
                    0x155 => false,   // yET LATIN SMALL LETTER R WITH ACUTE (ŕ)
                    0x159 => false,   // yE™ LATIN SMALL LETTER R WITH CARON (ř)
                    0x15B => false,   // yEş LATIN SMALL LETTER S WITH ACUTE (ś)
                    0x15F => false,   // yEš LATIN SMALL LETTER S WITH CEDILLA (ş)
                    0x161 => false,   // zC› LATIN SMALL LETTER S WITH CARON (š)
                    0x163 => false,   // zEš LATIN SMALL LETTER T WITH CEDILLA (ţ)
                    0x165 => false,   // zC{ LATIN SMALL LETTER T WITH CARON (ť)
                    0x16F => false,   // zCc LATIN SMALL LETTER U WITH RING ABOVE (ů)
                    0x171 => false,   // zCŽ LATIN SMALL LETTER U WITH DOUBLE ACUTE (ű)
                    0x17A => false,   // yEˆ LATIN SMALL LETTER Z WITH ACUTE (ź)
                    0x17C => false,   // zCś LATIN SMALL LETTER Z WITH DOT ABOVE (ż)
                    0x17E => false,   // zCř LATIN SMALL LETTER Z WITH CARON (ž)
                    _ => true
                },
                _ => true
            };
        }

        /// <summary>
        /// Converts the specified character to its lowercase equivalent using CP1250 (Central European) rules.
        /// </summary>
        /// <param name="c">The character to be converted to lowercase.</param>
        /// <returns>The lowercased character if it is an uppercase character (ASCII 'A'–'Z' or a supported CP1250 uppercase letter in the range 0xC1–0x17D);
        /// otherwise, the original character.</returns>
        /// <remarks>
        /// Handles diacritics specifically from 1250 code page so its work for Czech, Slovak, Polish, Hungarian and Romanian  
        /// characters. Characters outside the supported CP1250 uppercase ranges are returned unchanged.
        /// </remarks>
        public static char ToLowerCp1250( this char c ) {
            ushort uc = c;
            return uc switch {
                >= 'A' and <= 'Z' => (char)( uc | 0x0020 ),
                >= 0xC1 and <= 0x17D => uc switch {
                    0xC1 => 'á',    // Á LATIN CAPITAL LETTER A WITH ACUTE
                    0xC2 => 'â',    // Â LATIN CAPITAL LETTER A WITH CIRCUMFLEX
                    0xC4 => 'ä',    // Ä LATIN CAPITAL LETTER A WITH DIAERESIS
                    0xC7 => 'ç',    // Ç LATIN CAPITAL LETTER C WITH CEDILLA
                    0xC9 => 'é',    // É LATIN CAPITAL LETTER E WITH ACUTE
                    0xCB => 'ë',    // Ë LATIN CAPITAL LETTER E WITH DIAERESIS
                    0xCD => 'í',    // Í LATIN CAPITAL LETTER I WITH ACUTE
                    0xCE => 'î',    // Î LATIN CAPITAL LETTER I WITH CIRCUMFLEX
                    0xD3 => 'ó',    // Ó LATIN CAPITAL LETTER O WITH ACUTE
                    0xD4 => 'ô',    // Ô LATIN CAPITAL LETTER O WITH CIRCUMFLEX
                    0xD6 => 'ö',    // Ö LATIN CAPITAL LETTER O WITH DIAERESIS
                    0xDA => 'ú',    // Ú LATIN CAPITAL LETTER U WITH ACUTE
                    0xDC => 'ü',    // Ü LATIN CAPITAL LETTER U WITH DIAERESIS
                    0xDD => 'ý',    // Ý LATIN CAPITAL LETTER Y WITH ACUTE
                    0x102 => 'ă',   // Ă LATIN CAPITAL LETTER A WITH BREVE
                    0x104 => 'ą',   // Ą LATIN CAPITAL LETTER A WITH OGONEK
                    0x106 => 'ć',   // Ć LATIN CAPITAL LETTER C WITH ACUTE
                    0x10C => 'č',   // Č LATIN CAPITAL LETTER C WITH CARON
                    0x10E => 'ď',   // Ď LATIN CAPITAL LETTER D WITH CARON
                    0x110 => 'đ',   // Đ LATIN CAPITAL LETTER D WITH STROKE
                    0x118 => 'ę',   // Ę LATIN CAPITAL LETTER E WITH OGONEK
                    0x11A => 'ě',   // Ě LATIN CAPITAL LETTER E WITH CARON
                    0x139 => 'ĺ',   // Ĺ LATIN CAPITAL LETTER L WITH ACUTE
                    0x13D => 'ľ',   // Ľ LATIN CAPITAL LETTER L WITH CARON
                    0x141 => 'ł',   // Ł LATIN CAPITAL LETTER L WITH STROKE
                    0x143 => 'ń',   // Ń LATIN CAPITAL LETTER N WITH ACUTE
                    0x147 => 'ň',   // Ň LATIN CAPITAL LETTER N WITH CARON
                    0x150 => 'ő',   // Ő LATIN CAPITAL LETTER O WITH DOUBLE ACUTE
                    0x154 => 'ŕ',   // Ŕ LATIN CAPITAL LETTER R WITH ACUTE
                    0x158 => 'ř',   // Ř LATIN CAPITAL LETTER R WITH CARON
                    0x15A => 'ś',   // Ś LATIN CAPITAL LETTER S WITH ACUTE
                    0x15E => 'ş',   // Ş LATIN CAPITAL LETTER S WITH CEDILLA
                    0x160 => 'š',   // Š LATIN CAPITAL LETTER S WITH CARON
                    0x162 => 'ţ',   // Ţ LATIN CAPITAL LETTER T WITH CEDILLA
                    0x164 => 'ť',   // Ť LATIN CAPITAL LETTER T WITH CARON
                    0x16E => 'ů',   // Ů LATIN CAPITAL LETTER U WITH RING ABOVE
                    0x170 => 'ű',   // Ű LATIN CAPITAL LETTER U WITH DOUBLE ACUTE
                    0x179 => 'ź',   // Ź LATIN CAPITAL LETTER Z WITH ACUTE
                    0x17B => 'ż',   // Ż LATIN CAPITAL LETTER Z WITH DOT ABOVE
                    0x17D => 'ž',   // Ž LATIN CAPITAL LETTER Z WITH CARON
                    _ => c
                },
                _ => c
            };
        }

        /// <summary>
        /// Gets a value indicating whether the specified character is a lower-case character using CP1250 (Central European) rules.
        /// </summary>
        /// <param name="c">The character to be tested.</param>
        public static bool IsLowerCp1250( this char c ) {
            ushort uc = c;

            return uc switch {
                >= 'A' and <= 'Z' => false,
                >= 0xC1 and <= 0x17D => uc switch {
                    0xC1 => false,    // Á LATIN CAPITAL LETTER A WITH ACUTE
                    0xC2 => false,    // Â LATIN CAPITAL LETTER A WITH CIRCUMFLEX
                    0xC4 => false,    // Ä LATIN CAPITAL LETTER A WITH DIAERESIS
                    0xC7 => false,    // Ç LATIN CAPITAL LETTER C WITH CEDILLA
                    0xC9 => false,    // É LATIN CAPITAL LETTER E WITH ACUTE
                    0xCB => false,    // Ë LATIN CAPITAL LETTER E WITH DIAERESIS
                    0xCD => false,    // Í LATIN CAPITAL LETTER I WITH ACUTE
                    0xCE => false,    // Î LATIN CAPITAL LETTER I WITH CIRCUMFLEX
                    0xD3 => false,    // Ó LATIN CAPITAL LETTER O WITH ACUTE
                    0xD4 => false,    // Ô LATIN CAPITAL LETTER O WITH CIRCUMFLEX
                    0xD6 => false,    // Ö LATIN CAPITAL LETTER O WITH DIAERESIS
                    0xDA => false,    // Ú LATIN CAPITAL LETTER U WITH ACUTE
                    0xDC => false,    // Ü LATIN CAPITAL LETTER U WITH DIAERESIS
                    0xDD => false,    // Ý LATIN CAPITAL LETTER Y WITH ACUTE
                    0x102 => false,   // Ă LATIN CAPITAL LETTER A WITH BREVE
                    0x104 => false,   // Ą LATIN CAPITAL LETTER A WITH OGONEK
                    0x106 => false,   // Ć LATIN CAPITAL LETTER C WITH ACUTE
                    0x10C => false,   // Č LATIN CAPITAL LETTER C WITH CARON
                    0x10E => false,   // Ď LATIN CAPITAL LETTER D WITH CARON
                    0x110 => false,   // Đ LATIN CAPITAL LETTER D WITH STROKE
                    0x118 => false,   // Ę LATIN CAPITAL LETTER E WITH OGONEK
                    0x11A => false,   // Ě LATIN CAPITAL LETTER E WITH CARON
                    0x139 => false,   // Ĺ LATIN CAPITAL LETTER L WITH ACUTE
                    0x13D => false,   // Ľ LATIN CAPITAL LETTER L WITH CARON
                    0x141 => false,   // Ł LATIN CAPITAL LETTER L WITH STROKE
                    0x143 => false,   // Ń LATIN CAPITAL LETTER N WITH ACUTE
                    0x147 => false,   // Ň LATIN CAPITAL LETTER N WITH CARON
                    0x150 => false,   // Ő LATIN CAPITAL LETTER O WITH DOUBLE ACUTE
                    0x154 => false,   // Ŕ LATIN CAPITAL LETTER R WITH ACUTE
                    0x158 => false,   // Ř LATIN CAPITAL LETTER R WITH CARON
                    0x15A => false,   // Ś LATIN CAPITAL LETTER S WITH ACUTE
                    0x15E => false,   // Ş LATIN CAPITAL LETTER S WITH CEDILLA
                    0x160 => false,   // Š LATIN CAPITAL LETTER S WITH CARON
                    0x162 => false,   // Ţ LATIN CAPITAL LETTER T WITH CEDILLA
                    0x164 => false,   // Ť LATIN CAPITAL LETTER T WITH CARON
                    0x16E => false,   // Ů LATIN CAPITAL LETTER U WITH RING ABOVE
                    0x170 => false,   // Ű LATIN CAPITAL LETTER U WITH DOUBLE ACUTE
                    0x179 => false,   // Ź LATIN CAPITAL LETTER Z WITH ACUTE
                    0x17B => false,   // Ż LATIN CAPITAL LETTER Z WITH DOT ABOVE
                    0x17D => false,   // Ž LATIN CAPITAL LETTER Z WITH CARON
                    _ => true
                },
                _ => true
            };
        }
        /// <summary>
        /// Determines whether the comma-separated list contains any string that exactly matches the input string according to the specified case-comparison behavior and delimiter.
        /// Accepts regardless of any comma at start or end of <paramref name="commaSeparated"/> or <paramref name="findStr"/>.
        /// Accepts if <paramref name="findStr"/> is null or empty. 
        /// Similar to 
        /// <code>
        /// Comma(source).Contains( Comma(findStr) );<br/>
        /// Where Comma (x) ~ Sanitizes string that may contains leading or trailing comma into string with one comma char at begin and one comma char at end.
        /// </code>
        /// but without any temporary string allocations like sanitizations or Item arrays. 
        /// So method benefit are in performance. 
        /// </summary>
        /// <param name="commaSeparated">The comma-separated source like "`Entry,Duty-Cart,Package-Part,Cargo,DUTIE,Document`"</param>
        /// <param name="findStr">The string to find like "`duty-cart`"</param>
        /// <param name="compare">The case-comparison mode:
        ///  <see cref="CaseCompareEnum.CaseSensitive"/> (exact match),
        ///  <see cref="CaseCompareEnum.IgnoreCaseAscii"/> (ASCII-only case-insensitive),
        ///  <see cref="CaseCompareEnum.IgnoreCase1250"/> (CP1250-aware case-insensitive),
        ///  or <see cref="CaseCompareEnum.IgnoreCaseInvariant"/> (culture-invariant case-insensitive).
        /// </param>
        /// <param name="comma">The delimiter character (defaults to ',' ).</param>
        /// <returns>
        /// <see langword="true"/> if any list item equals the input <paramref name="findStr"/> under the specified comparison;
        /// <see langword="false"/> if no list item matches.
        /// </returns>
        public static bool ContainsInCommaSeparated( this string? commaSeparated, string? findStr, CaseCompareEnum compare = CaseCompareEnum.IgnoreCaseAscii, char comma = ',' ) {
            if( string.IsNullOrEmpty( findStr ) )
                return true;

            if( string.IsNullOrEmpty( commaSeparated ) )
                return false;

            int findStrLen = findStr.Length;
            int findStrBegin = findStr[ 0 ] == comma ? 1 : 0;
            if( findStr[ findStrLen - 1 ] == comma ) findStrLen--;

            int sourceLen = commaSeparated.Length;
            int sourceBegin = commaSeparated[ 0 ] == comma ? 1 : 0;
            if( commaSeparated[ sourceLen - 1 ] == comma ) sourceLen--;

            if( sourceBegin > sourceLen || findStrBegin > findStrLen || findStrLen - findStrBegin > sourceLen - sourceBegin )
                return false;

            bool isSameChar = true;
            for( int i = sourceBegin; ; ) {
                if( isSameChar ) { // Found same
                    int j = findStrBegin;
                    for(; ; ) {
                        char srcChar = commaSeparated[ i ];
                        isSameChar = srcChar == comma && findStr[ j ] != comma;
                        if( isSameChar ) break;

                        char findChar = findStr[ j ];
                        switch( compare ) {
                            case CaseCompareEnum.CaseSensitive:
                                break;
                            case CaseCompareEnum.IgnoreCaseAscii:
                                srcChar = srcChar.ToUpperAscii();
                                findChar = findChar.ToUpperAscii();
                                break;
                            case CaseCompareEnum.IgnoreCase1250:
                                srcChar = srcChar.ToUpperCp1250();
                                findChar = findChar.ToUpperCp1250();
                                break;
                            case CaseCompareEnum.IgnoreCaseInvariant:
                                srcChar = char.ToUpperInvariant( srcChar );
                                findChar = char.ToUpperInvariant( findChar );
                                break;
                            default:
                                throw new ArgumentOutOfRangeException( nameof( compare ) );
                        }

                        if( srcChar != findChar ) break;

                        j++;
                        if( j == findStrLen ) { // Found correct begin, but maybe in subsequenced chars in src is not fit	
                            i++;
                            if( i == sourceLen )
                                return true; // Found at the end

                            if( commaSeparated[ i ] == comma )
                                return true; // Found when next src char is comma

                            i--;
                            break; // Not comma for next src char, lookup for next head char, so restart search from inner loop
                        }

                        i++; // Check next char in src
                        if( i == sourceLen ) return false; // Not found when on end of src
                    }
                } else 
                    isSameChar = commaSeparated[ i ] == comma; // Skip current item in src  

                i++;
                if( i == sourceLen ) return false; // Not Found
            }
        }

        /// <summary>
        /// Returns the first character of the specified string, or the null character ('\0') if the string is null or empty.
        /// </summary>
        /// <param name="str">The string from which to retrieve the first character.</param>
        /// <returns>The first character of <paramref name="str"/>, or '\0' if <paramref name="str"/> is null or empty.</returns>
        [MethodImpl( MethodImplOptions.AggressiveInlining )]
        [TargetedPatchingOptOut( "Performance critical to inline this type of method across NGen image boundaries" )]
        public static char ToOneChar( this string? str ) =>
            string.IsNullOrEmpty( str ) ? '\0' : str![ 0 ];

        /// <summary>
        /// Returns the first character of the specified string, or the null character ('\0') if the string is null or empty.
        /// </summary>
        /// <param name="str">The string from which to retrieve the first character.</param>
        /// <returns>The first character of <paramref name="str"/>, or '\0' if <paramref name="str"/> is null or empty.</returns>
        [MethodImpl( MethodImplOptions.AggressiveInlining )]
        [TargetedPatchingOptOut( "Performance critical to inline this type of method across NGen image boundaries" )]
        public static char FirstChar( this string? str ) =>
            string.IsNullOrEmpty( str ) ? '\0' : str![ 0 ];

        /// <summary>
        /// Returns the last character of the specified string, or the null character ('\0') if the string is null or empty.
        /// </summary>
        /// <param name="str">The string from which to retrieve the last character.</param>
        /// <returns>The last character of <paramref name="str"/>, or '\0' if <paramref name="str"/> is null or empty.</returns>
        [MethodImpl( MethodImplOptions.AggressiveInlining )]
        [TargetedPatchingOptOut( "Performance critical to inline this type of method across NGen image boundaries" )]
        public static char LastChar( this string? str ) =>
            string.IsNullOrEmpty( str ) ? '\0' : str![ str.Length - 1 ];

        /// <summary>
        /// Returns the character at a specified 1-based position in the specified string, or the null character ('\0') if the string is null, empty, or out of bounds.
        /// </summary>
        /// <param name="str">The string from which to retrieve the character.</param>
        /// <param name="from">The 1-based index of the character to retrieve. Valid values are in the range [1, str.Length].</param>
        /// <returns>The character at position <paramref name="from"/> in <paramref name="str"/>, or '\0' if <paramref name="str"/> is null or empty or if <paramref name="from"/> is out of bounds.</returns>
        [MethodImpl( MethodImplOptions.AggressiveInlining )]
        [TargetedPatchingOptOut( "Performance critical to inline this type of method across NGen image boundaries" )]
        public static char MidChar( this string? str, int from ) =>
            !string.IsNullOrEmpty( str ) && from > 0 && from <= str!.Length ? str[ from - 1 ] : '\0';

        /// <summary>Remove given number of character at the end of string and return it.</summary>
        /// <param name="str">Source string</param>
        /// <param name="numberOfCharsToRemove">Number of chars to remove from end of string</param>
        /// <returns>String without last numberOfCharsToRemove chars. Return empty string if number of chars to remove is string length or greater.</returns>
        [MethodImpl( MethodImplOptions.AggressiveInlining )]
        [TargetedPatchingOptOut( "Performance critical to inline this type of method across NGen image boundaries" )]
        public static string RemoveLastChar( this string? str, int numberOfCharsToRemove = 1 ) =>
            !string.IsNullOrEmpty( str ) && numberOfCharsToRemove < str!.Length ? str.Substring( 0, str.Length - numberOfCharsToRemove ) : string.Empty;

        /// <summary>
        /// Finds the first occurrence of a substring in a string using ordinal (binary) comparison.
        /// </summary>
        /// <param name="s">The string to be searched.</param>
        /// <param name="value">The substring to seek.</param>
        /// <returns>The index of the first occurrence of <paramref name="value"/> in <paramref name="s"/> using ordinal comparison, or -1 if <paramref name="s"/> is null or not found.</returns>
        /// <remarks>
        /// Uses <see cref="StringComparison.Ordinal"/> for exact code point comparison without culture-specific rules.  
        /// This method is significantly faster than the culture-sensitive <see cref="System.String.IndexOf(string)"/>.
        /// </remarks>
        [MethodImpl( MethodImplOptions.AggressiveInlining )]
        [TargetedPatchingOptOut( "Performance critical to inline this type of method across NGen image boundaries" )]
        public static int IndexOfOrdinal( this string? s, string value ) =>
            s?.IndexOf( value, StringComparison.Ordinal ) ?? -1;

        /// <summary>
        /// Finds the first occurrence of a substring in a string using ordinal (binary) comparison, starting at a specified index.
        /// </summary>
        /// <param name="s">The string to be searched.</param>
        /// <param name="value">The substring to seek.</param>
        /// <param name="startIndex">The zero-based starting position of the search.</param>
        /// <returns>The index of the first occurrence of <paramref name="value"/> at or after <paramref name="startIndex"/> using ordinal comparison, or -1 if <paramref name="s"/> is null or not found.</returns>
        /// <remarks>
        /// Uses <see cref="StringComparison.Ordinal"/> for exact code point comparison without culture-specific rules.  
        /// This method is significantly faster than the culture-sensitive <see cref="System.String.IndexOf(string, int)"/>.
        /// </remarks>
        [MethodImpl( MethodImplOptions.AggressiveInlining )]
        [TargetedPatchingOptOut( "Performance critical to inline this type of method across NGen image boundaries" )]
        public static int IndexOfOrdinal( this string? s, string value, int startIndex ) =>
            s?.IndexOf( value, startIndex, StringComparison.Ordinal ) ?? -1;

        /// <summary>
        /// Finds the first occurrence of a substring in a string using ordinal (binary) comparison, starting at a specified index and searching for a specified number of characters.
        /// </summary>
        /// <param name="s">The string to be searched.</param>
        /// <param name="value">The substring to seek.</param>
        /// <param name="startIndex">The zero-based starting position of the search.</param>
        /// <param name="count">The number of characters to examine, starting from <paramref name="startIndex"/>.</param>
        /// <returns>The index of the first occurrence of <paramref name="value"/> within the specified range using ordinal comparison, or -1 if <paramref name="s"/> is null or not found.</returns>
        /// <remarks>
        /// Uses <see cref="StringComparison.Ordinal"/> for exact code point comparison without culture-specific rules.  
        /// This method is significantly faster than the culture-sensitive <see cref="System.String.IndexOf(string, int, int)"/>.
        /// </remarks>
        [MethodImpl( MethodImplOptions.AggressiveInlining )]
        [TargetedPatchingOptOut( "Performance critical to inline this type of method across NGen image boundaries" )]
        public static int IndexOfOrdinal( this string? s, string value, int startIndex, int count ) =>
            s?.IndexOf( value, startIndex, count, StringComparison.Ordinal ) ?? -1;

        /// <summary>
        /// Finds the first occurrence of a substring in a string using ordinal, case-insensitive comparison.
        /// </summary>
        /// <param name="s">The string to be searched.</param>
        /// <param name="value">The substring to seek.</param>
        /// <returns>The index of the first occurrence of <paramref name="value"/> in <paramref name="s"/> using ordinal case-insensitive comparison, or -1 if <paramref name="s"/> is null or not found.</returns>
        /// <remarks>
        /// Uses <see cref="StringComparison.OrdinalIgnoreCase"/> for code point comparison with invariant case folding.  
        /// This method is significantly faster than the culture-sensitive <see cref="System.String.IndexOf(string, System.StringComparison)"/>.
        /// </remarks>
        [MethodImpl( MethodImplOptions.AggressiveInlining )]
        [TargetedPatchingOptOut( "Performance critical to inline this type of method across NGen image boundaries" )]
        public static int IndexOfOrdinalIgnoreCase( this string? s, string value ) =>
            s?.IndexOf( value, StringComparison.OrdinalIgnoreCase ) ?? -1;

        /// <summary>
        /// Finds the first occurrence of a substring in a string using ordinal, case-insensitive comparison, starting at a specified index.
        /// </summary>
        /// <param name="s">The string to be searched.</param>
        /// <param name="value">The substring to seek.</param>
        /// <param name="startIndex">The zero-based starting position of the search.</param>
        /// <returns>The index of the first occurrence of <paramref name="value"/> at or after <paramref name="startIndex"/> using ordinal case-insensitive comparison, or -1 if <paramref name="s"/> is null or not found.</returns>
        /// <remarks>
        /// Uses <see cref="StringComparison.OrdinalIgnoreCase"/> for code point comparison with invariant case folding.  
        /// This method is significantly faster than the culture-sensitive <see cref="System.String.IndexOf(string, int, System.StringComparison)"/>.
        /// </remarks>
        [MethodImpl( MethodImplOptions.AggressiveInlining )]
        [TargetedPatchingOptOut( "Performance critical to inline this type of method across NGen image boundaries" )]
        public static int IndexOfOrdinalIgnoreCase( this string? s, string value, int startIndex ) =>
            s?.IndexOf( value, startIndex, StringComparison.OrdinalIgnoreCase ) ?? -1;

        /// <summary>
        /// Finds the first occurrence of a substring in a string using ordinal, case-insensitive comparison, starting at a specified index and searching for a specified number of characters.
        /// </summary>
        /// <param name="s">The string to be searched.</param>
        /// <param name="value">The substring to seek.</param>
        /// <param name="startIndex">The zero-based starting position of the search.</param>
        /// <param name="count">The number of characters to examine, starting from <paramref name="startIndex"/>.</param>
        /// <returns>The index of the first occurrence of <paramref name="value"/> within the specified range using ordinal case-insensitive comparison, or -1 if <paramref name="s"/> is null or not found.</returns>
        /// <remarks>
        /// Uses <see cref="StringComparison.OrdinalIgnoreCase"/> for code point comparison with invariant case folding.  
        /// This method is significantly faster than the culture-sensitive <see cref="System.String.IndexOf(string, int, int, System.StringComparison)"/>.
        /// </remarks>
        [MethodImpl( MethodImplOptions.AggressiveInlining )]
        [TargetedPatchingOptOut( "Performance critical to inline this type of method across NGen image boundaries" )]
        public static int IndexOfOrdinalIgnoreCase( this string? s, string value, int startIndex, int count ) =>
            s?.IndexOf( value, startIndex, count, StringComparison.OrdinalIgnoreCase ) ?? -1;

        /// <summary>
        /// Reports the zero-based index of the last occurrence of a string within this instance using ordinal comparison.
        /// </summary>
        /// <param name="value">The string to seek.</param>
        /// <returns>The index of the last occurrence of <paramref name="value"/>, or -1 if not found.</returns>
        [MethodImpl( MethodImplOptions.AggressiveInlining )] // Large method body, but inline which is small
        [TargetedPatchingOptOut( "Performance critical to inline this type of method across NGen image boundaries" )]
        public static int LastIndexOfOrdinal( this string? s, string value ) =>
            s?.LastIndexOf( value, StringComparison.Ordinal ) ?? -1;

        /// <summary>
        /// Reports the zero-based index of the last occurrence of a string within this instance using ordinal comparison, starting at a specified index.
        /// </summary>
        /// <param name="value">The string to seek.</param>
        /// <param name="startIndex">The index of the starting position of the search.</param>
        /// <returns>The index of the last occurrence of <paramref name="value"/> at or before <paramref name="startIndex"/>, or -1 if not found.</returns>
        [MethodImpl( MethodImplOptions.AggressiveInlining )] // Large method body, but inline which is small
        [TargetedPatchingOptOut( "Performance critical to inline this type of method across NGen image boundaries" )]
        public static int LastIndexOfOrdinal( this string? s, string value, int startIndex ) =>
            s?.LastIndexOf( value, startIndex, StringComparison.Ordinal ) ?? -1;

        /// <summary>
        /// Reports the zero-based index of the last occurrence of a string within this instance using ordinal comparison, starting at a specified index and searching for a specified number of characters.
        /// </summary>
        /// <param name="value">The string to seek.</param>
        /// <param name="startIndex">The index of the starting position of the search.</param>
        /// <param name="count">The number of characters to examine plus one when searching among those characters, starting at startIndex and moving left.</param>
        /// <returns>The index of the last occurrence of <paramref name="value"/> at or before <paramref name="startIndex"/> for the specified number of characters, or -1 if not found.</returns>
        [MethodImpl( MethodImplOptions.AggressiveInlining )] // Large method body, but inline which is small
        [TargetedPatchingOptOut( "Performance critical to inline this type of method across NGen image boundaries" )]
        public static int LastIndexOfOrdinal( this string? s, string value, int startIndex, int count ) =>
            s?.LastIndexOf( value, startIndex, count, StringComparison.Ordinal ) ?? -1;

        /// <summary>
        /// Reports the zero-based index of the last occurrence of a string within this instance using ordinal case-insensitive comparison.
        /// </summary>
        /// <param name="value">The string to seek.</param>
        /// <returns>The index of the last occurrence of <paramref name="value"/>, or -1 if not found.</returns>
        [MethodImpl( MethodImplOptions.AggressiveInlining )] // Large method body, but inline which is small
        [TargetedPatchingOptOut( "Performance critical to inline this type of method across NGen image boundaries" )]
        public static int LastIndexOfOrdinalIgnoreCase( this string? s, string value ) =>
            s?.LastIndexOf( value, StringComparison.OrdinalIgnoreCase ) ?? -1;

        /// <summary>
        /// Reports the zero-based index of the last occurrence of a string within this instance using ordinal case-insensitive comparison, starting at a specified index.
        /// </summary>
        /// <param name="value">The string to seek.</param>
        /// <param name="startIndex">The index of the starting position of the search.</param>
        /// <returns>The index of the last occurrence of <paramref name="value"/> at or before <paramref name="startIndex"/>, or -1 if not found.</returns>
        [MethodImpl( MethodImplOptions.AggressiveInlining )] // Large method body, but inline which is small
        [TargetedPatchingOptOut( "Performance critical to inline this type of method across NGen image boundaries" )]
        public static int LastIndexOfOrdinalIgnoreCase( this string? s, string value, int startIndex ) =>
            s?.LastIndexOf( value, startIndex, StringComparison.OrdinalIgnoreCase ) ?? -1;

        /// <summary>
        /// Reports the zero-based index of the last occurrence of a string within this instance using ordinal case-insensitive comparison, starting at a specified index and searching for a specified number of characters.
        /// </summary>
        /// <param name="value">The string to seek.</param>
        /// <param name="startIndex">The index of the starting position of the search.</param>
        /// <param name="count">The number of characters to examine plus one when searching among those characters, starting at startIndex and moving left.</param>
        /// <returns>The index of the last occurrence of <paramref name="value"/> at or before <paramref name="startIndex"/> for the specified number of characters, or -1 if not found.</returns>
        [MethodImpl( MethodImplOptions.AggressiveInlining )] // Large method body, but inline which is small
        [TargetedPatchingOptOut( "Performance critical to inline this type of method across NGen image boundaries" )]
        public static int LastIndexOfOrdinalIgnoreCase( this string? s, string value, int startIndex, int count ) =>
            s?.LastIndexOf( value, startIndex, count, StringComparison.OrdinalIgnoreCase ) ?? -1;

        /// <summary>
        /// Compares two specified string objects using ordinal (binary) ordering.
        /// </summary>
        /// <param name="s1">The first string to compare.</param>
        /// <param name="s2">The second string to compare.</param>
        /// <returns>
        /// 0 if <paramref name="s1"/> and <paramref name="s2"/> are equal;
        /// negative if <paramref name="s1"/> is less than <paramref name="s2"/>; positive if <paramref name="s1"/> is greater than <paramref name="s2"/>.
        /// </returns>
        /// <remarks>
        /// Uses <see cref="StringComparison.Ordinal"/> for exact code point comparison without culture-specific rules.
        /// This method is significantly faster than the culture-sensitive <see cref="System.String.CompareTo(string)"/>.
        /// </remarks>
        [MethodImpl( MethodImplOptions.AggressiveInlining )] // Large method body, but inline which is small
        [TargetedPatchingOptOut( "Performance critical to inline this type of method across NGen image boundaries" )]
        public static int CompareToOrdinal( this string s1, string? s2 ) =>
            string.Compare( s1, s2, StringComparison.Ordinal );

        /// <summary>
        /// Compares two specified string objects using ordinal (binary) ordering with case-insensitive comparison.
        /// </summary>
        /// <param name="s1">The first string to compare.</param>
        /// <param name="s2">The second string to compare.</param>
        /// <returns>
        /// 0 if <paramref name="s1"/> and <paramref name="s2"/> are equal (regardless of case);
        /// negative if <paramref name="s1"/> is less than <paramref name="s2"/>; positive if <paramref name="s1"/> is greater than <paramref name="s2"/>.
        /// </returns>
        /// <remarks>
        /// Uses <see cref="StringComparison.OrdinalIgnoreCase"/> for code point comparison with invariant case folding.
        /// This method is significantly faster than the culture-sensitive <see cref="System.String.CompareTo(string)"/>.
        /// </remarks>
        [MethodImpl( MethodImplOptions.AggressiveInlining )] // Large method body, but inline which is small
        [TargetedPatchingOptOut( "Performance critical to inline this type of method across NGen image boundaries" )]
        public static int CompareToOrdinalIgnoreCase( this string s1, string? s2 ) =>
            string.Compare( s1, s2, StringComparison.OrdinalIgnoreCase );

        /// <summary>
        /// Compares two specified string objects using invariant culture rules.
        /// </summary>
        /// <param name="s1">The first string to compare.</param>
        /// <param name="s2">The second string to compare.</param>
        /// <returns>
        /// 0 if <paramref name="s1"/> and <paramref name="s2"/> are equal;
        /// negative if <paramref name="s1"/> is less than <paramref name="s2"/>; positive if <paramref name="s1"/> is greater than <paramref name="s2"/>.
        /// </returns>
        /// <remarks>
        /// Uses <see cref="StringComparison.InvariantCulture"/> for culture-independent comparison that preserves
        /// previous <see cref="System.String.CompareTo(string)"/> behavior but avoids current-culture-specific rules.
        /// Provides consistent results across all cultures.
        /// </remarks>
        [MethodImpl( MethodImplOptions.AggressiveInlining )] // Large method body, but inline which is small
        [TargetedPatchingOptOut( "Performance critical to inline this type of method across NGen image boundaries" )]
        public static int CompareToInvariant( this string s1, string? s2 ) =>
            string.Compare( s1, s2, StringComparison.InvariantCulture );

        /// <summary>
        /// Determines whether the beginning of this string instance matches the specified full string using ordinal comparison.
        /// </summary>
        /// <param name="value">The string to compare.</param>
        /// <returns>true if this instance begins with value; otherwise, false.</returns>
        [MethodImpl( MethodImplOptions.AggressiveInlining )] // Large method body, but inline which is small
        [TargetedPatchingOptOut( "Performance critical to inline this type of method across NGen image boundaries" )]
        public static bool StartsWithOrdinal( this string? s, string value ) =>
            s != null && s.StartsWith( value, StringComparison.Ordinal );

        /// <summary>
        /// Determines whether the beginning of this string instance matches the specified char.
        /// </summary>
        /// <param name="ch">The char to compare.</param>
        /// <returns>true if this instance begins with ch; otherwise, false.</returns>
        [MethodImpl( MethodImplOptions.AggressiveInlining )] // Large method body, but inline which is small
        [TargetedPatchingOptOut( "Performance critical to inline this type of method across NGen image boundaries" )]
        public static bool StartsWithOrdinal( this string? s, char ch ) =>
            !string.IsNullOrEmpty( s ) && s![0] == ch;

        /// <summary>
        /// Determines whether the beginning of this string instance matches the specified char, ignoring case.
        /// Performs culture-invariant case-insensitive comparison via Char.ToUpper().
        /// </summary>
        /// <param name="ch">The char to compare.</param>
        /// <returns>true if this instance begins with ch (case-insensitive); otherwise, false.</returns>
        [MethodImpl( MethodImplOptions.AggressiveInlining )] // Large method body, but inline which is small
        [TargetedPatchingOptOut( "Performance critical to inline this type of method across NGen image boundaries" )]
        public static bool StartsWithOrdinalIgnoreCase( this string? s, char ch ) =>
            // Char.ToUpper below is basically specialized version with inlinable implementation
            !string.IsNullOrEmpty( s ) && char.ToUpper( s![ 0 ], CultureInfo.InvariantCulture ) == char.ToUpper( ch, CultureInfo.InvariantCulture );

        /// <summary>
        /// Determines whether the beginning of this string instance matches the specified string using ordinal comparison, ignoring case.
        /// Performs ordinal case-insensitive comparison.
        /// </summary>
        /// <param name="value">The string to compare.</param>
        /// <returns>true if this instance begins with value (case-insensitive); otherwise, false.</returns>
        [MethodImpl( MethodImplOptions.AggressiveInlining )] // Large method body, but inline which is small
        [TargetedPatchingOptOut( "Performance critical to inline this type of method across NGen image boundaries" )]
        public static bool StartsWithOrdinalIgnoreCase( this string? s, string value ) =>
            s != null && s.StartsWith( value, StringComparison.OrdinalIgnoreCase );

        /// <summary>
        /// Determines whether the beginning of this string instance does NOT match the specified string using ordinal comparison.
        /// </summary>
        /// <param name="value">The string to compare.</param>
        /// <returns>true if this instance does NOT begin with value; otherwise, false.</returns>
        [MethodImpl( MethodImplOptions.AggressiveInlining )] // Large method body, but inline which is small
        [TargetedPatchingOptOut( "Performance critical to inline this type of method across NGen image boundaries" )]
        public static bool NotStartsWithOrdinal( this string? s, string value ) =>
            s == null || !s.StartsWith( value, StringComparison.Ordinal );

        /// <summary>
        /// Determines whether the beginning of this string instance does NOT match the specified char.
        /// </summary>
        /// <param name="ch">The char to compare.</param>
        /// <returns>true if this instance does NOT begin with ch; otherwise, false.</returns>
        [MethodImpl( MethodImplOptions.AggressiveInlining )] // Large method body, but inline which is small
        [TargetedPatchingOptOut( "Performance critical to inline this type of method across NGen image boundaries" )]
        public static bool NotStartsWithOrdinal( this string? s, char ch ) =>
            string.IsNullOrEmpty( s ) || s![0] != ch;

        /// <summary>
        /// Determines whether the beginning of this string instance does NOT match the specified string using ordinal comparison, ignoring case.
        /// Performs ordinal case-insensitive comparison.
        /// </summary>
        /// <param name="value">The string to compare.</param>
        /// <returns>true if this instance does NOT begin with value (case-insensitive); otherwise, false.</returns>
        [MethodImpl( MethodImplOptions.AggressiveInlining )] // Large method body, but inline which is small
        [TargetedPatchingOptOut( "Performance critical to inline this type of method across NGen image boundaries" )]
        public static bool NotStartsWithOrdinalIgnoreCase( this string? s, string value ) =>
            s == null || !s.StartsWith( value, StringComparison.OrdinalIgnoreCase );

        /// <summary>
        /// Determines whether the beginning of this string instance does NOT match the specified char, ignoring case.
        /// </summary>
        /// <param name="ch">The char to compare.</param>
        /// <returns>true if this instance does NOT begin with ch (case-insensitive); otherwise, false.</returns>
        [MethodImpl( MethodImplOptions.AggressiveInlining )] // Large method body, but inline which is small
        [TargetedPatchingOptOut( "Performance critical to inline this type of method across NGen image boundaries" )]
        public static bool NotStartsWithOrdinalIgnoreCase( this string? s, char ch ) =>
            string.IsNullOrEmpty( s ) || char.ToUpper( s![ 0 ], CultureInfo.InvariantCulture ) != char.ToUpper( ch, CultureInfo.InvariantCulture );

        /// <summary>
        /// Determines whether the end of this string instance matches the specified string using ordinal comparison.
        /// </summary>
        /// <param name="value">The string to compare.</param>
        /// <returns>true if this instance ends with value; otherwise, false.</returns>
        [MethodImpl( MethodImplOptions.AggressiveInlining )] // Large method body, but inline which is small
        [TargetedPatchingOptOut( "Performance critical to inline this type of method across NGen image boundaries" )]
        public static bool EndsWithOrdinal( this string? s, string value ) =>
            s != null && s.EndsWith( value, StringComparison.Ordinal );

        /// <summary>
        /// Determines whether the end of this string instance matches the specified char.
        /// </summary>
        /// <param name="ch">The char to compare.</param>
        /// <returns>true if this instance ends with ch; otherwise, false.</returns>
        [MethodImpl( MethodImplOptions.AggressiveInlining )] // Large method body, but inline which is small
        [TargetedPatchingOptOut( "Performance critical to inline this type of method across NGen image boundaries" )]
        public static bool EndsWithOrdinal( this string? s, char ch ) =>
            !string.IsNullOrEmpty( s ) && s![s.Length - 1] == ch;

        /// <summary>
        /// Determines whether the end of this string instance matches the specified string using ordinal comparison, ignoring case.
        /// Performs ordinal case-insensitive comparison.
        /// </summary>
        /// <param name="value">The string to compare.</param>
        /// <returns>true if this instance ends with value (case-insensitive); otherwise, false.</returns>
        [MethodImpl( MethodImplOptions.AggressiveInlining )] // Large method body, but inline which is small
        [TargetedPatchingOptOut( "Performance critical to inline this type of method across NGen image boundaries" )]
        public static bool EndsWithOrdinalIgnoreCase( this string? s, string value ) =>
            s != null && s.EndsWith( value, StringComparison.OrdinalIgnoreCase );

        /// <summary>
        /// Determines whether the end of this string instance matches the specified char, ignoring case.
        /// </summary>
        /// <param name="ch">The char to compare.</param>
        /// <returns>true if this instance ends with ch (case-insensitive); otherwise, false.</returns>
        [MethodImpl( MethodImplOptions.AggressiveInlining )] // Large method body, but inline which is small
        [TargetedPatchingOptOut( "Performance critical to inline this type of method across NGen image boundaries" )]
        public static bool EndsWithOrdinalIgnoreCase( this string? s, char ch ) =>
            // Char.ToUpper below is basically specialized version with inlinable implementation
            !string.IsNullOrEmpty( s ) && char.ToUpper( s![ s.Length - 1 ], CultureInfo.InvariantCulture ) == char.ToUpper( ch, CultureInfo.InvariantCulture );

        /// <summary>
        /// Determines whether the end of this string instance does NOT match the specified string using ordinal comparison.
        /// </summary>
        /// <param name="value">The string to compare.</param>
        /// <returns>true if this instance does NOT end with value; otherwise, false.</returns>
        [MethodImpl( MethodImplOptions.AggressiveInlining )] // Large method body, but inline which is small
        [TargetedPatchingOptOut( "Performance critical to inline this type of method across NGen image boundaries" )]
        public static bool NotEndsWithOrdinal( this string? s, string value ) =>
            s == null || !s.EndsWith( value, StringComparison.Ordinal );

        /// <summary>
        /// Determines whether the end of this string instance does NOT match the specified char.
        /// </summary>
        /// <param name="ch">The char to compare.</param>
        /// <returns>true if this instance does NOT end with ch; otherwise, false.</returns>
        [MethodImpl( MethodImplOptions.AggressiveInlining )] // Large method body, but inline which is small
        [TargetedPatchingOptOut( "Performance critical to inline this type of method across NGen image boundaries" )]
        public static bool NotEndsWithOrdinal( this string? s, char ch ) =>
            string.IsNullOrEmpty( s ) || s![ s.Length - 1 ] != ch;

        /// <summary>
        /// Determines whether the end of this string instance does NOT match the specified string using ordinal comparison, ignoring case.
        /// Performs ordinal case-insensitive comparison.
        /// </summary>
        /// <param name="value">The string to compare.</param>
        /// <returns>true if this instance does NOT end with value (case-insensitive); otherwise, false.</returns>
        [MethodImpl( MethodImplOptions.AggressiveInlining )] // Large method body, but inline which is small
        [TargetedPatchingOptOut( "Performance critical to inline this type of method across NGen image boundaries" )]
        public static bool NotEndsWithOrdinalIgnoreCase( this string? s, string value ) =>
            s == null || !s.EndsWith( value, StringComparison.OrdinalIgnoreCase );

        /// <summary>
        /// Determines whether the end of this string instance does NOT match the specified char, ignoring case.
        /// </summary>
        /// <param name="ch">The char to compare.</param>
        /// <returns>true if this instance does NOT end with ch (case-insensitive); otherwise, false.</returns>
        [MethodImpl( MethodImplOptions.AggressiveInlining )] // Large method body, but inline which is small
        [TargetedPatchingOptOut( "Performance critical to inline this type of method across NGen image boundaries" )]
        public static bool NotEndsWithOrdinalIgnoreCase( this string? s, char ch ) =>
            // Char.ToUpper below is basically specialized version with inlinable implementation
            string.IsNullOrEmpty( s ) || char.ToUpper( s![ s.Length - 1 ], CultureInfo.InvariantCulture ) != char.ToUpper( ch, CultureInfo.InvariantCulture );

        /// <summary>
        /// Determines whether the specified string is equal to the string instance using ordinal comparison.
        /// </summary>
        /// <param name="s1">The first string to compare.</param>
        /// <param name="s2">The second string to compare.</param>
        /// <returns>true if the values of the two strings are equal; otherwise, false.</returns>
        [MethodImpl( MethodImplOptions.AggressiveInlining )] // Large method body, but inline which is small
        [TargetedPatchingOptOut( "Performance critical to inline this type of method across NGen image boundaries" )]
        public static bool EqualsOrdinal( this string? s1, string? s2 ) =>
            string.Equals( s1, s2, StringComparison.Ordinal );

        /// <summary>
        /// Determines whether the specified string is equal to the string instance using ordinal comparison, ignoring case.
        /// Performs ordinal case-insensitive comparison.
        /// </summary>
        /// <param name="s1">The first string to compare.</param>
        /// <param name="s2">The second string to compare.</param>
        /// <returns>true if the values of the two strings are equal (case-insensitive); otherwise, false.</returns>
        [MethodImpl( MethodImplOptions.AggressiveInlining )] // Large method body, but inline which is small
        [TargetedPatchingOptOut( "Performance critical to inline this type of method across NGen image boundaries" )]
        public static bool EqualsIgnoreCase( this string? s1, string? s2 ) =>
            string.Equals( s1, s2, StringComparison.OrdinalIgnoreCase );

        /// <summary>
        /// Determines whether the specified string is NOT equal to the string instance using ordinal comparison.
        /// </summary>
        /// <param name="s1">The first string to compare.</param>
        /// <param name="s2">The second string to compare.</param>
        /// <returns>true if the values of the two strings are NOT equal; otherwise, false.</returns>
        [MethodImpl( MethodImplOptions.AggressiveInlining )] // Large method body, but inline which is small
        [TargetedPatchingOptOut( "Performance critical to inline this type of method across NGen image boundaries" )]
        public static bool NotEqualsOrdinal( this string? s1, string? s2 ) =>
            !string.Equals( s1, s2, StringComparison.Ordinal );

        /// <summary>
        /// Determines whether the specified string is NOT equal to the string instance using ordinal comparison, ignoring case.
        /// Performs ordinal case-insensitive comparison.
        /// </summary>
        /// <param name="s1">The first string to compare.</param>
        /// <param name="s2">The second string to compare.</param>
        /// <returns>true if the values of the two strings are NOT equal (case-insensitive); otherwise, false.</returns>
        [MethodImpl( MethodImplOptions.AggressiveInlining )] // Large method body, but inline which is small
        [TargetedPatchingOptOut( "Performance critical to inline this type of method across NGen image boundaries" )]
        public static bool NotEqualsIgnoreCase( this string? s1, string? s2 ) =>
            !string.Equals( s1, s2, StringComparison.OrdinalIgnoreCase );

        /// <summary>
        /// Determines whether the specified string appears within this string instance using ordinal comparison.
        /// </summary>
        /// <param name="s2">The string to seek.</param>
        /// <returns>
        /// true if the value parameter occurs within this string, or if value is the empty string (“”), or if both strings are null; otherwise, false.
        /// </returns>
        [MethodImpl( MethodImplOptions.AggressiveInlining )] // Large method body, but inline which is small
        [TargetedPatchingOptOut( "Performance critical to inline this type of method across NGen image boundaries" )]
        public static bool ContainsOrdinal( this string? s1, string? s2 ) =>
            ( s1 == null && s2 == null ) || ( s1 != null && s2 != null && s1.IndexOf( s2, StringComparison.Ordinal ) >= 0 );

        /// <summary>
        /// Determines whether the specified string appears within this string instance using ordinal comparison, ignoring case.
        /// </summary>
        /// <param name="s2">The string to seek.</param>
        /// <returns>
        /// true if the value parameter occurs within this string (case-insensitive), or if value is the empty string (“”), or if both strings are null; otherwise, false.
        /// </returns>
        [MethodImpl( MethodImplOptions.AggressiveInlining )] // Large method body, but inline which is small
        [TargetedPatchingOptOut( "Performance critical to inline this type of method across NGen image boundaries" )]
        public static bool ContainsIgnoreCase( this string? s1, string? s2 ) =>
            ( s1 == null && s2 == null ) || ( s1 != null && s2 != null && s1.IndexOf( s2, StringComparison.OrdinalIgnoreCase ) >= 0 );
    }
}

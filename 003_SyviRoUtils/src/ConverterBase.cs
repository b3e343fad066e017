/*
 * Exposes one shared converter per notation (Roman, hexadecimal, octal and binary) through static
 * properties, each of which reads the instance from its own nested holder class. The runtime runs
 * each holder's field initializer once, under its type-initialization guarantee, so every caller
 * shares the same object without any locking here. Subclasses supply the two-way conversion
 * between int and string.
 */
namespace SyviRo.Utils
{
    /// <summary>
    /// Klient spravuje instance konvertorů. Na každý jeden typ existuje jedna instance
    /// sdilena celoaplikačně a bezpečná pro vícevláknový přístup.
    /// </summary>
    public abstract class ConverterBase
    {
        /// <summary>
        /// Protected, so only derived converters can be created, and only the holders below create
        /// them.
        /// </summary>
        protected ConverterBase()
        {
        }        
        public abstract string ToString(int value);
        public abstract int ToInt(string number);
        
        /// <summary>
        /// Each getter touches only its own holder, so reading one notation does not by itself
        /// create the converters for the others.
        /// </summary>
        public static ConverterBase Roman { get => romanHolder.Instance; }
        public static ConverterBase Hexadecimal { get => hexadecimalHolder.Instance; }
        public static ConverterBase Octal { get => octalHolder.Instance; }
        public static ConverterBase Binary { get => binaryHolder.Instance; }

        private static class romanHolder
        {
            [TaltatiaStaticConstantOK]
            internal static readonly ConverterBase Instance = new RomanConverter();
        }

        private static class hexadecimalHolder
        {
            [TaltatiaStaticConstantOK]
            internal static readonly ConverterBase Instance = new PositionalNotationConverter(16);
        }

        private static class octalHolder
        {
            [TaltatiaStaticConstantOK]
            internal static readonly ConverterBase Instance = new PositionalNotationConverter(8);
        }

        private static class binaryHolder
        {
            [TaltatiaStaticConstantOK]
            internal static readonly ConverterBase Instance = new PositionalNotationConverter(2);
        }
    }
}

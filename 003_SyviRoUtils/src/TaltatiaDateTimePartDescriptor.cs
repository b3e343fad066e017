/*
 * Describes one date or time field of a masked text: its allowed numeric range, how many
 * characters it may take, and the mask it was built from. The base constructor calls OnMaskSet and
 * then OnSetTextPartType, so both run before this constructor's body. The body then derives the
 * length and the flags from the part type and the mask argument.
 */
using static SyviRo.Utils.TaltatiaTextPartType;

namespace SyviRo.Utils
{
    /// <summary>
    /// The <c>TaltatiaDateTimePartDescriptor</c> defines a part of <c>DateTime</c> type.
    /// </summary>
    public class TaltatiaDateTimePartDescriptor : TaltatiaTextPartDescriptor
    {
        #region Private fields

        private int minValue;

        private int maxValue;

        private readonly bool isSimple = false;

        private int typeCount;

        private readonly bool isOneToN = false;

        private readonly bool isFilledByTypeCount;

        #endregion

        #region Protected overrides methods

        /// <summary>
        /// Sets the numeric bounds for each field kind. Millisecond has no upper limit below
        /// int.MaxValue, while StaticText and any other kind leave both bounds at 0.
        /// </summary>
        protected override void OnSetTextPartType()
        {
            switch (textPartType)
            {
                case Day:
                    minValue = 1;
                    maxValue = 31;
                    break;
                case Month:
                    minValue = 1;
                    maxValue = 12;
                    break;
                case Year:
                    minValue = 1;
                    maxValue = 9999;
                    break;
                case Hour:
                    minValue = 0;
                    maxValue = 23;
                    break;
                case Minute:
                    minValue = 0;
                    maxValue = 59;
                    break;
                case Second:
                    minValue = 0;
                    maxValue = 59;
                    break;
                case Millisecond:
                    minValue = 0;
                    maxValue = int.MaxValue;
                    break;
                case StaticText:
                    break;
            }
        }
         
        protected override void OnMaskSet(string mask)
        {
            //checking for single char mask
            if (!HasMaskStaticDescriptor)
            {
                // A mask that is a single letter gets a leading %, following the .NET rule that a
                // one-letter custom date/time format needs %. For example, "d" becomes "%d" while
                // "dd" stays as it is. Masks with a static descriptor are left unchanged.
                switch (mask)
                {
                    case "d":
                        mask = "%d";
                        break;
                    case "f":
                        mask = "%f";
                        break;
                    case "F":
                        mask = "%F";
                        break;
                    case "h":
                        mask = "%h";
                        break;
                    case "H":
                        mask = "%H";
                        break;
                    case "m":
                        mask = "%m";
                        break;
                    case "M":
                        mask = "%M";
                        break;
                    case "s":
                        mask = "%s";
                        break;
                    case "t":
                        mask = "%t";
                        break;
                    case "y":
                        mask = "%y";
                        break;
                    case "c":
                        mask = "%c";
                        break;
                }
            }

            // The adjusted mask replaces the one the Mask setter stored, and it also becomes the
            // default value.
            this.mask = mask;
            defaultValue = mask;
        }
        
        #endregion

        #region Public properties
        
        public int MinValue
        {
            get => minValue;
            set => minValue = value;
        }

        public int MaxValue
        {
            get => maxValue;
            set => maxValue = value;
        }

        public bool IsOneToN
        {
            get => isOneToN;
        }

        public bool IsFilledByTypeCount
        {
            get => isFilledByTypeCount;
        }

        public int TypeCount
        {
            get => typeCount;
            set => typeCount = value;
        }
        
        public bool IsSimple
        {
            get => isSimple;
        }
        #endregion

        public TaltatiaDateTimePartDescriptor(TaltatiaTextPartType textPartType, string mask, bool hasMaskStaticDescriptor = false)
            : base(textPartType, mask, hasMaskStaticDescriptor)
        {
            // Millisecond and every kind not listed keep the field's initial value of false.
            isOneToN = textPartType switch
            {
                Day => true,
                Month => true,
                Year => true,
                Hour => true,
                Minute => true,
                Second => true,
                _ => isOneToN
            };

            // A year mask longer than two letters, such as yyyy, sets maxLength to its own length
            // and marks the field as filled by type count. A mask of y or yy gives a length of 2.
            if (textPartType == Year)
            {
                maxLength = mask.Length;
                if (maxLength > 2)
                {
                    isFilledByTypeCount = true;
                }
                else
                {
                    maxLength = 2;
                }
            }
            else if (isOneToN)
            {
                // Other one-to-N fields take two characters; Millisecond keeps the base length of
                // 1.
                maxLength = 2;
            }

            // Uses the mask parameter, not the field, so "d" counts as one letter even though the
            // stored mask is now "%d".
            isSimple = isOneToN && mask.Length == 1;
        }
    }
}

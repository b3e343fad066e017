/*
 * Describes one digit or separator slot of a numeric mask and sets its starting text from the part
 * type.
 */
using System.Globalization;
using static SyviRo.Utils.TaltatiaTextPartType;

namespace SyviRo.Utils
{
    /// <summary>
    /// The <c>TaltatiaNumericPartDescriptor</c> defines a section of type <c>decimal</c> or <c>double</c> value.
    /// </summary>
    public class TaltatiaNumericPartDescriptor : TaltatiaTextPartDescriptor
    {
        #region Private fields
        
        private bool isDecimal = false;

        private decimal digitPlace = 1.0M;
        #endregion
        
        public bool IsDecimal
        {
            get => isDecimal;
            set => isDecimal = value;
        }

        public decimal DigitPlace
        {
            get => digitPlace;
            set => digitPlace = value;
        }

        #region Constructors
        
        public TaltatiaNumericPartDescriptor(TaltatiaTextPartType partType, string mask) : 
                base(partType, mask)
        {
        }

        #endregion

        /// <summary>
        /// Runs from the base constructor after the mask is set, and sets the default and current
        /// value together. A required digit starts as 0, an optional digit as empty text, and a
        /// separator as the current culture's symbol at creation time; under en-US these are ','
        /// and '.'.
        /// </summary>
        protected override void OnSetTextPartType()
        {
            base.OnSetTextPartType();
            switch (textPartType)
            {
                case DigitRequired:
                    CurrentValue = defaultValue = "0";
                    break;
                case DigitOptional:
                    CurrentValue = defaultValue = "";
                    break;
                case GroupSeparator:
                    CurrentValue = defaultValue = CultureInfo.CurrentCulture.NumberFormat.NumberGroupSeparator;
                    break;
                case DecimalSeparator:
                    CurrentValue = defaultValue = CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;
                    break;
            }
        }
    }
}

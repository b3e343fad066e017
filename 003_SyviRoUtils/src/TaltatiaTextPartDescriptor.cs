/*
 * Base description of one segment of a masked text: the part's type and mask, its default and
 * current text, and where it sits in the whole text. Subclasses fill in defaults and limits by
 * overriding OnMaskSet and OnSetTextPartType, which the constructor calls in that order. Callers
 * then place the segment with StartIndex and read its span through EndIndex and MaxEndIndex.
 */
using static SyviRo.Utils.TaltatiaTextPartType;

namespace SyviRo.Utils
{
    /// <summary>
    /// The <c>TaltatiaTextPartDescriptor</c> defines a part of masktext like digits, letters, date, ... and its corresponding characteristics.
    /// </summary>
    public class TaltatiaTextPartDescriptor
    {
        #region Private and protected fields

        protected TaltatiaTextPartType textPartType;

        protected string mask = "";

        protected string defaultValue = "";
        private string currentValue = "";
        
        private bool isSet = false;

        private bool isModeToFill = false;

        private readonly bool hasMaskStaticDescriptor;
        protected int maxLength = 1;

        private int startIndex = 0;
        
        #endregion

        #region Protected methods and overridables

        protected TaltatiaTextPartDescriptor(TaltatiaTextPartType textPartType, string mask, bool hasMaskStaticDescriptor = false)
        {
            // Stored first because OnMaskSet overrides read HasMaskStaticDescriptor.
            this.hasMaskStaticDescriptor = hasMaskStaticDescriptor;
            // The mask is set before the type so that the StaticText branch of the type setter can
            // copy it.
            Mask = mask;
            TextPartType = textPartType;
        }
        
        protected bool HasMaskStaticDescriptor
        {
            get => hasMaskStaticDescriptor;
        }

        #endregion

        #region Public properties
        
        /// <returns>
        /// Returns true if the textPartType is type GroupSeparator or DecimalSeparator or StaticText.
        /// </returns>
        public bool IsStatic
        {
            get
            {
                return textPartType is StaticText
                    or GroupSeparator
                    or DecimalSeparator;
            }
        }

        public TaltatiaTextPartType TextPartType
        {
            get => textPartType;
            private set
            {
                textPartType = value;
                if (textPartType == StaticText)
                {
                    currentValue = mask;
                }

                OnSetTextPartType();
            }
        }

        public bool IsSet
        {
            get => isSet;
            set => isSet = value;
        }

        public void Reset()
        {
            // Puts the default text back; for static parts the visible value already comes from
            // defaultValue.
            currentValue = defaultValue;
        }

        public int MaxLength
        {
            get => maxLength;
        }

        public string Mask
        {
            get => mask;
            private set
            {
                mask = value;
                OnMaskSet(mask);
            }
        }

        /// <summary>
        /// Sets additional properties after TextPartType is set.
        /// </summary>
        protected virtual void OnSetTextPartType()
        {
        }

        /// <summary>
        /// Sets additional properties after mask is set.
        /// </summary>
        /// <param name="mask"></param>
        protected virtual void OnMaskSet(string mask)
        {
        }

        public string CurrentValue
        {
            get
            {
                // Static parts always report their default value, whatever currentValue holds.
                if (IsStatic)
                    return defaultValue;
                return currentValue;
            }
            set => currentValue = value;
        }

        public string GetCurrentValue(bool usePasswordChar = false, char passwordChar = '●')
        {
            if (!usePasswordChar)
            {
                return CurrentValue;
            }
            if (IsStatic)
            {
                return defaultValue;
            }
            // Hides the text with one password character for each character of currentValue;
            // static parts stay readable.
            return new string(passwordChar, currentValue.Length);
        }
        
        public string DefaultValue
        {
            get => defaultValue;
        }

        public int StartIndex
        {
            get => startIndex;
            set => startIndex = value;
        }

        public int EndIndex
        {
            // Measured from the stored text, not from CurrentValue. For example, StartIndex 3 with
            // "12" gives 5, while MaxEndIndex uses maxLength, so a length of 2 also gives 5.
            get => startIndex + currentValue.Length;
        }

        public int MaxEndIndex
        {
            get => startIndex + maxLength;
        }

        public int Length
        {
            get => currentValue.Length;
        }
        
        public bool IsModeToFill
        {
            get => isModeToFill;
            set => isModeToFill = value;
        }
        #endregion
        
        public override string ToString()
        {
            return textPartType + "[" + mask + "][" + currentValue + "] " + startIndex + "-" + EndIndex;
        }
    }
}

/*
 * Describes a text slot of a mask whose value starts either blank or as a literal copy of its
 * mask.
 */
using static SyviRo.Utils.TaltatiaTextPartType;

namespace SyviRo.Utils
{
    /// <summary>
    /// The <c>TaltatiaStringPartDescriptor</c> defines a portion of a text area that should be <c>string</c>.
    /// </summary>
    public class TaltatiaStringPartDescriptor : TaltatiaTextPartDescriptor
    {
        #region Private methods

        private string GetDefaultValue()
        {
            return HasMaskStaticDescriptor ? 
                " " :
                string.Empty;
        }
        #endregion

        #region Protected overrided methods

        protected override void OnMaskSet(string mask)
        {
            // A mask that starts with a placeholder character begins blank: a single space when
            // the part has a static descriptor, otherwise empty text. Any other mask is literal
            // text and serves as its own value. This runs from the base constructor, before the
            // part type is set.
            switch (mask[0])
            {
                case '!':
                case '^':
                case '#':
                case 'a':
                case 'A':
                case 'x':
                case 'X':
                case '0':
                    defaultValue = CurrentValue = GetDefaultValue();
                    break;
                default:
                    defaultValue = CurrentValue = mask;
                    break;
            }
        }

        #endregion

        #region Constructors

        public TaltatiaStringPartDescriptor(TaltatiaTextPartType partType, string mask, bool hasMaskStaticDescriptor)
            : base(partType, mask, hasMaskStaticDescriptor)
        {
        }
        #endregion
    }
}

using System;

namespace SyviRo.Utils
{
    /// <summary>
    /// The <c>PBOperator</c> class is a special value holder for comparing string values ignoring trailing spaces.
    /// </summary>
    public class PBOperator
    {
        #region  private variable

        private readonly string value;

        #endregion

        #region private constructor

        private PBOperator(string v)
        {
            value = v;
        }

        #endregion

        #region public static methods

        /// <summary>
        /// Creates a new instance of <c>PBOperator</c> for a given string value.
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static PBOperator GetOperator(string str)
        {
            return new PBOperator(str);
        }

        #endregion

        #region public operators

        /// <summary>
        /// Creates a new instance of <c>PBOperator</c> for a given string value.
        /// </summary>
        /// <param name="v"></param>
        /// <returns></returns>
        public static implicit operator PBOperator(string v)
        {
            return new PBOperator(v);
        }

        /// <summary>
        /// Checks the equality of a string with the <c>PBOperator</c>. 
        /// </summary>
        /// <param name="s1"></param>
        /// <param name="s2"></param>
        /// <returns></returns>
        public static bool operator ==(PBOperator s1, string s2)
        {
            // Any null operand makes every operator, != included, return false, so a == b and a !=
            // b can both be false.
            if (s2 == null || s1 is null || s1.value == null)
                return false;
            // Trailing space chars are trimmed from both sides before an ordinal compare; leading
            // spaces and case still count. Example: "ab  " equals "ab".
            return String.CompareOrdinal(s1.value.TrimEnd(TaltatiaConstants.SpaceChars), s2.TrimEnd(TaltatiaConstants.SpaceChars)) == 0;
        }

        /// <summary>
        /// Checks the inequality of a string with the <c>PBOperator</c>. 
        /// </summary>
        /// <param name="s1"></param>
        /// <param name="s2"></param>
        /// <returns></returns>
        public static bool operator !=(PBOperator s1, string s2)
        {
            if (s2 == null || s1 is null || s1.value == null)
                return false;
            return String.CompareOrdinal(s1.value.TrimEnd(TaltatiaConstants.SpaceChars), s2.TrimEnd(TaltatiaConstants.SpaceChars)) != 0;
        }

        /// <summary>
        /// Checks if a <c>PBOperator</c> is greater than a string. 
        /// </summary>
        /// <param name="s1"></param>
        /// <param name="s2"></param>
        /// <returns></returns>
        public static bool operator >(PBOperator s1, string s2)
        {
            if (s2 == null || s1 is null || s1.value == null)
                return false;
            return String.CompareOrdinal(s1.value.TrimEnd(TaltatiaConstants.SpaceChars), s2.TrimEnd(TaltatiaConstants.SpaceChars)) > 0;
        }

        /// <summary>
        /// Checks if a <c>PBOperator</c> is less than a string. 
        /// </summary>
        /// <param name="s1"></param>
        /// <param name="s2"></param>
        /// <returns></returns>
        public static bool operator <(PBOperator s1, string s2)
        {
            if (s2 == null || s1 is null || s1.value == null)
                return false;
            return String.CompareOrdinal(s1.value.TrimEnd(TaltatiaConstants.SpaceChars), s2.TrimEnd(TaltatiaConstants.SpaceChars)) < 0;
        }

        /// <summary>
        /// Checks if a <c>PBOperator</c> is greater than or equal to a string. 
        /// </summary>
        /// <param name="s1"></param>
        /// <param name="s2"></param>
        /// <returns></returns>
        public static bool operator >=(PBOperator s1, string s2)
        {
            if (s2 == null || s1 is null || s1.value == null)
                return false;
            return String.CompareOrdinal(s1.value.TrimEnd(TaltatiaConstants.SpaceChars), s2.TrimEnd(TaltatiaConstants.SpaceChars)) >= 0;
        }

        /// <summary>
        ///  Checks if a <c>PBOperator</c> is less than or equal to a string.
        /// </summary>
        /// <param name="s1"></param>
        /// <param name="s2"></param>
        /// <returns></returns>
        public static bool operator <=(PBOperator s1, string s2)
        {
            if (s2 == null || s1 is null || s1.value == null)
                return false;
            return String.CompareOrdinal(s1.value.TrimEnd(TaltatiaConstants.SpaceChars), s2.TrimEnd(TaltatiaConstants.SpaceChars)) <= 0;
        }
        #endregion

        #region public override methods

        /// <summary>
        /// Throws when the held value is null.
        /// </summary>
        public override int GetHashCode()
        {
            return value.TrimEnd(TaltatiaConstants.SpaceChars).GetHashCode();
        }

        /// <summary>
        /// Only a string argument can be equal; another PBOperator never compares equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            var str = obj as string;
            if (str == null || value == null)
                return false;
            return String.CompareOrdinal(value.TrimEnd(TaltatiaConstants.SpaceChars), str.TrimEnd(TaltatiaConstants.SpaceChars)) == 0;
        }
        #endregion
    }
}

/*
 * Holds the options of an editor-actions dialog as nullable properties, so null means a value was
 * never set and differs from false, zero or empty.
 */
namespace MELTETIX.SimpleTestGUI.Views
{
    public class EditorActionsDialogItems
    {
        /// <summary>
        /// Prefix, FromNumber, Increment and Postfix are grouped together: a text part, a starting
        /// number, a step and a trailing text part.
        /// </summary>
        public string? Prefix { get; set; }
        public int? FromNumber { get; set; }
        public int? Increment { get; set; }
        public string? Postfix { get; set; }


        public bool? Transponovat { get; set; }

        /// <summary>
        /// ReplaceCo and ReplaceCim are a pair of strings, followed by three flags for the first
        /// three rows.
        /// </summary>
        public string? ReplaceCo { get; set; }
        public string? ReplaceCim { get; set; }
        public bool? IgnoreFirstRow { get; set; }
        public bool? IgnoreSecondRow { get; set; }
        public bool? IgnoreThirdRow { get; set; }


        public bool? AutoFormat { get; set; }
        public bool? TransformToDecimal { get; set; }
        public bool? TransformToDate { get; set; }
        public bool? TransformToDateTime { get; set; }
        public bool? TransformToEnum { get; set; }
        public bool? TransformToString { get; set; }
        public bool? Apostrof { get; set; }
        public bool? Unicode { get; set; }

        /// <summary>
        /// The Columns flag sits with two separator strings and a row count.
        /// </summary>
        public bool? Columns { get; set; }
        public string? ColumnsSeparator { get; set; }
        public string? ColumnsSeparatorRes { get; set; }
        public int? RowCount { get; set; }
    }
}

using System.Collections.Generic;

namespace SyviRo.Utils.Learning
{
    /// <summary>
    /// Pozice řádku tabulky zaznamenaná u kroku nahrávání.
    /// </summary>
    public sealed class TaltatiaLearningPosition
    {
        public string ToolName { get; set; }
        public Dictionary<string, object> ToolArguments { get; set; }

        /// <summary>
        /// Starts as "required" unless the creator sets another value.
        /// </summary>
        public string MatchPolicy { get; set; } = "required";

        /// <summary>
        /// Popis záznamu na řádku.
        /// </summary>
        public string RecordCaption { get; set; }

        public int RowIndex { get; set; }
        public int RowCount { get; set; }
        public bool IsTruncated { get; set; }
    }
}

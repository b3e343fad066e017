namespace SyviRo.Utils.Learning
{
    /// <summary>
    /// Změna jednoho pole na serveru v jednom kroku nahrávání.
    /// </summary>
    public sealed class TaltatiaLearningFieldChange
    {
        public string FieldName { get; set; }
        /// <summary>
        /// Null when the value was empty, and also when IsValueRedacted was passed to
        /// AddServerFieldChange.
        /// </summary>
        public string ValueBefore { get; set; }
        public string ValueAfter { get; set; }
        public bool IsValueRedacted { get; set; }   // hodnoty jsou skryté
    }
}

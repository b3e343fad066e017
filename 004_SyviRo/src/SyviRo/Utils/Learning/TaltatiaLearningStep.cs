using System;
using System.Collections.Generic;

namespace SyviRo.Utils.Learning
{
    /// <summary>
    /// Jeden krok z nahrávání kroků a událostí (learning workflow).
    /// </summary>
    public sealed class TaltatiaLearningStep
    {
        /// <summary>
        /// Pořadí kroku. Přiděluje ho Record a při výdeji se kroky přečíslují podle času.
        /// </summary>
        public int Index { get; set; }

        /// <summary>
        /// Local time. default(DateTime) means unset, and Prepare and Record then fill in
        /// DateTime.Now. Steps are output in order of this value.
        /// </summary>
        public DateTime At { get; set; }

        public string Kind { get; set; }
        public string Source { get; set; }          // "user" (člověk), "ai" (AI nástroj)
        public string ObjectId { get; set; }
        public string Label { get; set; }
        public string Description { get; set; }
        public string DocumentType { get; set; }
        public string DocumentName { get; set; }

        /// <summary>
        /// Record stores an empty string as null in both values.
        /// </summary>
        public string ValueBefore { get; set; }     // hodnota před akcí
        public string ValueAfter { get; set; }      // totéž po akci

        public string ToolName { get; set; }
        public Dictionary<string, object> ToolArguments { get; set; }

        public string UnmappedReason { get; set; }
        public bool IsValueRedacted { get; set; }

        /// <summary>
        /// Pozice řádku před provedením kroku.
        /// </summary>
        public TaltatiaLearningPosition PositionBefore { get; set; }

        /// <summary>
        /// Změny polí na serveru připojené ke kroku.
        /// </summary>
        public List<TaltatiaLearningFieldChange> ChangedFields { get; set; }

        /// <summary>
        /// Zda je krok vyřešen (Resolver).
        /// </summary>
        public bool IsResolved { get; set; }

        public object SourceObject { get; set; }    // živý objekt pro vyřešení kroku; Record ho vynuluje
    }
}

namespace SyviRo.Utils
{
	/// <summary>
	/// Nastavení výstupu JSON při převodu z XML.
	/// </summary>
	public sealed class JsonOutputSettings
	{
		public bool   Pretty                { get; set; } = false;
		public int    IndentSize            { get; set; } = 2;
		/// <summary>
		/// Applies only when Pretty is true, along with IndentSize.
		/// </summary>
		public string NewLine               { get; set; } = "\r\n";
		/// <summary>
		/// Duplicates the NewLine default above; changing one without the other makes them differ.
		/// </summary>
		private const string DefaultNewLine = "\r\n";
		public bool OmitXmlnsAttributes       { get; set; } = false;
		public bool UseLocalNames             { get; set; } = false;
		public bool DetectTypes               { get; set; } = false;
		public bool EmptyElementsAsEmptyString { get; set; } = false;
		public bool WithoutRoot               { get; set; } = false;
		/// <summary>
		/// The only option that is on by default.
		/// </summary>
		public bool CorrectDecimals           { get; set; } = true;

        /// <summary>
        /// Výchozí nastavení výstupu.
        /// </summary>
        [TaltatiaStaticConstantOK]
        public static JsonOutputSettings Default { get; } = new JsonOutputSettings();

        /// <summary>
        /// Odsazený výstup (Pretty = true).
        /// </summary>
        [TaltatiaStaticConstantOK]
        public static JsonOutputSettings Indented { get; } = new JsonOutputSettings { Pretty     = true };

        /// <summary>
        /// Výstup s detekcí typů (DetectTypes = true).
        /// </summary>
        [TaltatiaStaticConstantOK]
        public static JsonOutputSettings WithTypes { get; } = new JsonOutputSettings { DetectTypes = true };
	}
}

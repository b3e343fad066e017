namespace SyviRo.Utils {
	public static class ReportingUtils {
		public static void GetReportId(string definice, out string modul, out string kod, out string klic) {
			int pos = System.StringExtensions.PBPos(definice, ",");
			// Positions are 1-based. With a comma, the last three characters are the key and the
			// character before them is dropped: "AB,XY_123" gives AB, XY, 123.
			if (pos > 0) {
				modul = System.StringExtensions.PBLeft(definice, pos - 1);
				kod = System.StringExtensions.PBMid(definice, pos + 1, System.StringExtensions.PBLen(definice) - pos - 4);
				klic = System.StringExtensions.PBRight(definice, 3);
			} else {
				// Otherwise the earliest of the four markers splits the string: "AB_rp_XY_123"
				// gives AB, XY, 123.
				pos = nenulmin(nenulmin(System.StringExtensions.PBPos(definice, "_rp_"), System.StringExtensions.PBPos(definice, "_ru_")), nenulmin(System.StringExtensions.PBPos(definice, "_np_"), System.StringExtensions.PBPos(definice, "_nu_")));
				modul = System.StringExtensions.PBLeft(definice, pos - 1);
				kod = System.StringExtensions.PBMid(definice, pos + 4, System.StringExtensions.PBLen(definice) - pos - 7);
				klic = System.StringExtensions.PBRight(definice, 3);
			}
		}

		/// <summary>
		/// Returns the smaller of two positions, ignoring 0 (not found): (0,5) gives 5 and (7,3)
		/// gives 3. The result is 0 only when both are 0.
		/// </summary>
		internal static int nenulmin(int p1, int p2) {
			if (p1 < p2 && p1 > 0 || p2 == 0) {
				return p1;
			} else {
				return p2;
			}
		}
	}
}

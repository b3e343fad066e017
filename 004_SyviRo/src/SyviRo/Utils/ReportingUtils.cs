/*
 * Splits a report definition string into module, code and key, using PBPos positions that are
 * 1-based, where 0 means not found.
 */
namespace SyviRo.Utils {
	public static class ReportingUtils {
		/// <summary>
		/// With a comma, "AB,XY_123" gives pos 3, modul "AB", kod PBMid(s, 4, 9-3-4=2) = "XY" and
		/// klic "123". Without a comma, "AB_rp_XY_123" gives pos 3, modul "AB", kod PBMid(s, 7, 2)
		/// = "XY" and klic "123". In both cases one character between the code and the key is
		/// skipped.
		/// </summary>
		public static void GetReportId(string definice, out string modul, out string kod, out string klic) {
			int pos = StringExtensions.PBPos(definice, ",");
			if (pos > 0) {
				modul = StringExtensions.PBLeft(definice, pos - 1);
				kod = StringExtensions.PBMid(definice, pos + 1, StringExtensions.PBLen(definice) - pos - 4);
				klic = StringExtensions.PBRight(definice, 3);
			} else {
				pos = nenulmin(nenulmin(StringExtensions.PBPos(definice, "_rp_"), StringExtensions.PBPos(definice, "_ru_")), nenulmin(StringExtensions.PBPos(definice, "_np_"), StringExtensions.PBPos(definice, "_nu_")));
				modul = StringExtensions.PBLeft(definice, pos - 1);
				kod = StringExtensions.PBMid(definice, pos + 4, StringExtensions.PBLen(definice) - pos - 7);
				klic = StringExtensions.PBRight(definice, 3);
			}
		}

		/// <summary>
		/// Returns the smaller of two positions and treats 0 as absent. For example, (0,5) gives 5,
		/// (4,0) gives 4 and (0,0) gives 0.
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

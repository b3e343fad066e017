/*
 * Maps between the dynamic-type and mask-type enums and recognizes a type suffix (\L, \., \N, \D,
 * \C) at the end of a mask string. GetString combines these: a logical value becomes "1" or "0",
 * String, Number, DateTime and Date values have their suffix stripped and are formatted by
 * TaltatiaMaskProvider, and everything else falls back to ToString.
 */
using System;

namespace SyviRo.Utils {

	public class TaltatiaDynamicTypeProvider {

		/// <summary>
		/// Logical has no mask counterpart and maps to Text, so ToDynamicType(ToMaskType(Logical))
		/// gives Text, not Logical.
		/// </summary>
		public static TaltatiaMaskType ToMaskType(TaltatiaDynamicType dynamicType) {
			switch (dynamicType) {
				case TaltatiaDynamicType.String: return TaltatiaMaskType.String;
				case TaltatiaDynamicType.Number: return TaltatiaMaskType.Number;
				case TaltatiaDynamicType.DateTime: return TaltatiaMaskType.DateTime;
				case TaltatiaDynamicType.Date: return TaltatiaMaskType.Date;
				case TaltatiaDynamicType.Text: return TaltatiaMaskType.Text;
				case TaltatiaDynamicType.Logical: return TaltatiaMaskType.Text;
				default: throw new ApplicationException("Unknown TaltatiaDynamicType");
			}
		}

		public static TaltatiaDynamicType ToDynamicType(TaltatiaMaskType maskType) {
			switch (maskType) {
				case TaltatiaMaskType.String: return TaltatiaDynamicType.String;
				case TaltatiaMaskType.Number: return TaltatiaDynamicType.Number;
				case TaltatiaMaskType.DateTime: return TaltatiaDynamicType.DateTime;
				case TaltatiaMaskType.Date: return TaltatiaDynamicType.Date;
				case TaltatiaMaskType.Text: return TaltatiaDynamicType.Text;
				default: throw new ApplicationException("Unknown TaltatiaMaskType");
			}
		}

		/// <summary>
		/// Checks the suffixes in a fixed order and strips the one that matches; for example,
		/// "###\." becomes "###" with Number. \L clears the whole mask. When nothing matches, both
		/// refs stay unchanged and the method returns false.
		/// </summary>
		public static bool DynamicMask(ref string mask, ref TaltatiaDynamicType maskType) {
			if (mask.EndsWithOrdinal("\\L")) {
				mask = string.Empty;
				maskType = TaltatiaDynamicType.Logical;
				return true;
			} else if (mask.EndsWithOrdinal(@"\.")) {
				mask = mask.RemoveFromEnd(@"\.");
				maskType = TaltatiaDynamicType.Number;
				return true;
			} else if (mask.EndsWithOrdinal(@"\N")) {
				mask = mask.RemoveFromEnd(@"\N");
				maskType = TaltatiaDynamicType.DateTime;
				return true;
			} else if (mask.EndsWithOrdinal(@"\D")) {
				mask = mask.RemoveFromEnd(@"\D");
				maskType = TaltatiaDynamicType.Date;
				return true;
			} else if (mask.EndsWithOrdinal(@"\C")) {
				mask = mask.RemoveFromEnd(@"\C");
				maskType = TaltatiaDynamicType.String;
				return true;
			}
			return false;
		}

		/// <summary>
		/// Runs the same suffix checks as DynamicMask but leaves the mask untouched; when nothing
		/// matches, maskType is set to Text.
		/// </summary>
		public static bool IsMaskDynamic(string mask, out TaltatiaDynamicType maskType) {
			if (mask.EndsWithOrdinal("\\L")) {
				maskType = TaltatiaDynamicType.Logical;
				return true;
			} else if (mask.EndsWithOrdinal(@"\.")) {
				maskType = TaltatiaDynamicType.Number;
				return true;
			} else if (mask.EndsWithOrdinal(@"\N")) {
				maskType = TaltatiaDynamicType.DateTime;
				return true;
			} else if (mask.EndsWithOrdinal(@"\D")) {
				maskType = TaltatiaDynamicType.Date;
				return true;
			} else if (mask.EndsWithOrdinal(@"\C")) {
				maskType = TaltatiaDynamicType.String;
				return true;
			}
			maskType = TaltatiaDynamicType.Text;
			return false;
		}

		public static string GetString(string mask, TaltatiaDynamicType dynamicType, object data) {
#pragma warning disable IDE0049 // Simplify Names
			Boolean b;
#pragma warning restore IDE0049 // Simplify Names
			if (dynamicType == TaltatiaDynamicType.Text) {
				// nothing
			} else if (dynamicType == TaltatiaDynamicType.Logical) {
				// A Logical value that is not a bool skips this return and is rendered by ToString
				// below.
				if (data is bool b1) {
					b = b1;
					return b ? "1" : "0";
				}
			} else {
				// An enum value that ToMaskType does not handle throws an ApplicationException
				// here.
				TaltatiaMaskType maskType = TaltatiaDynamicTypeProvider.ToMaskType(dynamicType);
				if (maskType != TaltatiaMaskType.Text) {
					// Strips any trailing type suffix before formatting. The formatting type comes
					// from maskType computed above, not from the suffix.
					TaltatiaDynamicTypeProvider.DynamicMask(ref mask, ref dynamicType);
					return TaltatiaMaskProvider.GetString(maskType, mask, data);
				}
			}
			// Text values and non-bool logical values are rendered with ToString; null becomes an
			// empty string.
			if (data != null) {
				return data.ToString();
			}
			return string.Empty;
		}
	}
}

using System;
using System.Globalization;

using SyviRo.Loader.CommunicationCore;

namespace SyviRo.Utils {
	/// <summary>
	/// Class to activate en-US culture for current scope
	/// </summary>
	public sealed class ThreadEnUsCulture : IDisposable {
		private readonly CultureInfo oldCultureInfo;
		private readonly CultureInfo oldUiCultureInfo;

		/// <summary>
		/// Create a new instance to activate en-US culture for current scope.
		/// </summary>
		public ThreadEnUsCulture() {
			// The previous culture is captured before the switch so that Dispose can restore it.
			// Nested instances must be disposed in reverse order.
			this.oldCultureInfo = TaltatiaThread.CurrentCulture;
			TaltatiaThread.CurrentCulture = EncodingExtensions.EnUsCulture;
		}

		/// <summary>
		/// Create a new instance to activate en-US culture for current scope.
		/// </summary>
		/// <param name="ui">Activate also <see cref="TaltatiaThread.CurrentUICulture"/></param>
		public ThreadEnUsCulture(bool ui) : this() {
			if (ui) {
				this.oldUiCultureInfo = TaltatiaThread.CurrentUICulture;
				TaltatiaThread.CurrentUICulture = EncodingExtensions.EnUsCulture;
			} else {
				// Null marks that the UI culture was not changed, so Dispose leaves it alone.
				this.oldUiCultureInfo = null;
			}
		}

		public void Dispose() {
			TaltatiaThread.CurrentCulture = this.oldCultureInfo;
			if (oldUiCultureInfo != null) {
				TaltatiaThread.CurrentUICulture = this.oldUiCultureInfo;
			}
		}
	}
}

/*
 * Reads Windows Experience Index scores from the newest WinSAT formal assessment XML and stores
 * each one, multiplied by ten, as an integer field. The shared Instance is built lazily, so the
 * file is read at most once through it. Any score that cannot be found or parsed stays -1.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;

namespace SyviRo.Utils {
	/// <summary>
	/// Class to read windows experience index
	/// </summary>
	public class WindowsExperienceInfo {
		/// <summary>
		/// Each score holds ten times the assessed value; for example, 7.8 is stored as 78. -1
		/// means not available.
		/// </summary>
		public int CpuScore = -1;
		public int MemoryScore = -1;
		public int GraphicsScore = -1;
		public int GamingScore = -1;
		public int DiskScore = -1;
		public int SystemScore = -1;

		[TaltatiaStaticConstantOK]
		private static readonly Lazy<WindowsExperienceInfo> instance = new Lazy<WindowsExperienceInfo>(() => new WindowsExperienceInfo());

		public static WindowsExperienceInfo Instance => instance.Value;

		/// <summary>
		/// Reads the scores from the latest formal assessment of the system.
		/// </summary>
		public WindowsExperienceInfo() {
			// A failure partway through keeps the scores already assigned and leaves the rest at
			// -1. Thread aborts are rethrown rather than swallowed.
			try {
				String dir = Environment.ExpandEnvironmentVariables("%WinDir%\\Performance\\WinSAT\\DataStore\\");
				DirectoryInfo di = new DirectoryInfo(dir);
				FileSystemInfo lastFoundFile = null;
				if (di.Exists) {
					// Takes the most recently written file that matches the pattern.
					lastFoundFile = di.EnumerateFileSystemInfos("*Formal.Assessment*.xml").OrderByDescending(fi => fi.LastWriteTime).FirstOrDefault();
				}
				if (lastFoundFile != null) {
					XmlDocument doc = new XmlDocument();
					doc.Load(lastFoundFile.FullName);
					this.CpuScore = getScoreValue(doc, "CpuScore");
					this.MemoryScore = getScoreValue(doc, "MemoryScore");
					this.GraphicsScore = getScoreValue(doc, "GraphicsScore");
					this.GamingScore = getScoreValue(doc, "GamingScore");
					this.DiskScore = getScoreValue(doc, "DiskScore");
					this.SystemScore = getScoreValue(doc, "SystemScore");
				}
			} catch (System.Threading.ThreadAbortException) {
				throw;
			} catch {
				// just nothing 
			}
		}

		private int getScoreValue(XmlDocument doc, string scoreName) {
			XmlElement memoryElement = doc.SelectSingleNode("/WinSAT/WinSPR/" + scoreName) as System.Xml.XmlElement;
			if (memoryElement == null) return -1;

			string memoryScore = memoryElement.InnerText;

			if (!Decimal.TryParse(memoryScore, NumberStyles.Number, NumberFormatInfo.InvariantInfo, out decimal d)) {
				return -1;
			}

			// The parse uses the invariant culture, so the decimal point is always '.'. The cast
			// truncates, so "7.85" becomes 78.5 and then 78.
			return (int)(d * 10);
		}
	}
	
}

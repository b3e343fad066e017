using System.IO;

namespace SyviRo.Utils;

/// <summary>
/// MIME type of a file from its extension (case-insensitive); unknown extensions give
/// application/octet-stream.
/// </summary>
public static class TaltatiaMimeMapping
{
	private const string DefaultMimeType = "application/octet-stream";

	/// <summary>
	/// The comparer ignores case, so ".PNG" and ".png" find the same entry.
	/// </summary>
	[TaltatiaStaticConstantOK]
	private static readonly Dictionary<string, string> mimeTypes = new(StringComparer.OrdinalIgnoreCase)
	{
		{ ".bmp", "image/bmp" },
		{ ".css", "text/css" },
		{ ".csv", "text/csv" },
		{ ".doc", "application/msword" },
		{ ".docx", "application/vnd.openxmlformats-officedocument.wordprocessingml.document" },
		{ ".eot", "application/vnd.ms-fontobject" },
		{ ".gif", "image/gif" },
		{ ".gz", "application/gzip" },
		{ ".htm", "text/html" },
		{ ".html", "text/html" },
		{ ".ico", "image/x-icon" },
		{ ".jpeg", "image/jpeg" },
		{ ".jpg", "image/jpeg" },
		{ ".js", "text/javascript" },
		{ ".json", "application/json" },
		{ ".mp3", "audio/mpeg" },
		{ ".mp4", "video/mp4" },
		{ ".otf", "font/otf" },
		{ ".pdf", "application/pdf" },
		{ ".png", "image/png" },
		{ ".ppt", "application/vnd.ms-powerpoint" },
		{ ".pptx", "application/vnd.openxmlformats-officedocument.presentationml.presentation" },
		{ ".rtf", "application/rtf" },
		{ ".svg", "image/svg+xml" },
		{ ".tif", "image/tiff" },
		{ ".tiff", "image/tiff" },
		{ ".ttf", "font/ttf" },
		{ ".txt", "text/plain" },
		{ ".wav", "audio/wav" },
		{ ".webp", "image/webp" },
		{ ".woff", "font/woff" },
		{ ".woff2", "font/woff2" },
		{ ".xls", "application/vnd.ms-excel" },
		{ ".xlsx", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet" },
		{ ".xml", "application/xml" },
		{ ".zip", "application/zip" },
	};

	public static string GetMimeTypeByFileName(string fileName)
	{
		// Path.GetExtension keeps the leading dot and takes only the last extension, so "a.tar.gz"
		// gives ".gz". A null name is treated as empty, and a name with no extension finds no key
		// and falls to the default.
		var extension = Path.GetExtension(fileName ?? "");
		return mimeTypes.TryGetValue(extension, out var mimeType) ? mimeType : DefaultMimeType;
	}
}

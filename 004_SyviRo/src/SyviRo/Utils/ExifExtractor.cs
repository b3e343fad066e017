using System.Collections;
using System.Drawing;
using System.Text;

namespace SyviRo.Utils;

/// <summary>
/// Reads the EXIF properties of an image into a table of tag name to text value, enumerated as
/// KeyValuePair&lt;object, object&gt;. Tags without a known name are listed as their hex id. The
/// image is read through GDI+ (System.Drawing), which runs on Windows only.
/// </summary>
public class ExifExtractor : IEnumerable
{
	[TaltatiaStaticConstantOK]
	private static readonly Dictionary<int, string> tagNames = new()
	{
		{ 0x010E, "ImageDescription" },
		{ 0x010F, "Make" },
		{ 0x0110, "Model" },
		{ 0x0112, "Orientation" },
		{ 0x011A, "XResolution" },
		{ 0x011B, "YResolution" },
		{ 0x0128, "ResolutionUnit" },
		{ 0x0131, "Software" },
		{ 0x0132, "DateTime" },
		{ 0x013B, "Artist" },
		{ 0x8298, "Copyright" },
		{ 0x9003, "DateTimeOriginal" },
		{ 0x9004, "DateTimeDigitized" },
		{ 0xA002, "PixelXDimension" },
		{ 0xA003, "PixelYDimension" },
	};

	private readonly Hashtable properties = new();
	private readonly string separator;
	private readonly string valueSeparator;

	/// <param name="fileName">Image file.</param>
	/// <param name="separator">Text put between the items in ToString.</param>
	/// <param name="valueSeparator">Text put between a name and its value in ToString.</param>
	public ExifExtractor(string fileName, string separator, string valueSeparator)
	{
		this.separator = separator;
		this.valueSeparator = valueSeparator;
		using var image = Image.FromFile(fileName);
		foreach (var item in image.PropertyItems)
		{
			var name = tagNames.TryGetValue(item.Id, out var known) ? known : "0x" + item.Id.ToString("X4");
			properties[name] = FormatValue(item.Type, item.Value);
		}
	}

	/// <summary>
	/// EXIF types: 2 ASCII, 3 SHORT, 4 LONG, 5 RATIONAL, 9 SLONG, 10 SRATIONAL (little-endian as GDI+
	/// hands them over); the first value of a list is taken, other types are shown as hex.
	/// </summary>
	private static string FormatValue(short type, byte[] value)
	{
		if (value == null) return "";
		switch (type)
		{
			case 2:
				return Encoding.ASCII.GetString(value).TrimEnd('\0');
			case 3:
				return value.Length >= 2 ? BitConverter.ToUInt16(value, 0).ToString() : "";
			case 4:
				return value.Length >= 4 ? BitConverter.ToUInt32(value, 0).ToString() : "";
			case 9:
				return value.Length >= 4 ? BitConverter.ToInt32(value, 0).ToString() : "";
			case 5:
				return value.Length >= 8 ? BitConverter.ToUInt32(value, 0) + "/" + BitConverter.ToUInt32(value, 4) : "";
			case 10:
				return value.Length >= 8 ? BitConverter.ToInt32(value, 0) + "/" + BitConverter.ToInt32(value, 4) : "";
			default:
				return BitConverter.ToString(value);
		}
	}

	public IEnumerator GetEnumerator()
	{
		return new EXIFextractorEnumerator(properties);
	}

	public override string ToString()
	{
		var sb = new StringBuilder();
		foreach (DictionaryEntry entry in properties)
			sb.Append(entry.Key).Append(valueSeparator).Append(entry.Value).Append(separator);
		return sb.ToString();
	}
}

/*
 * Writes a field's header at an offset within a record, and field values, to a DataFileExport,
 * optionally with a given text encoding.
 */
using SyviRo.Utils.Data;

namespace SyviRo.Utils;

public interface IFieldWriter
{
	void WriteHeader(int offsetInRecord, DataFileExport dataFileExport);
	void WriteValue(object value, DataFileExport dataFileExport);

	void WriteValue(object value, DataFileExport dataFileExport, System.Text.Encoding encoding);
}

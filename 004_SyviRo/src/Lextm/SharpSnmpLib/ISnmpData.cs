using System.IO;

namespace Lextm.SharpSnmpLib;

/// <summary>
/// SNMP data type.
/// </summary>
public interface ISnmpData
{
	/// <summary>
	/// Writes current instance to stream for network transmission.
	/// </summary>
	/// <param name="stream">Stream for network transmission.</param>
	void AppendBytesTo(Stream stream);

	/// <summary>
	/// Gets type code.
	/// </summary>
	SnmpType TypeCode { get; }

	///<summary>
	/// Returns a human-readable presentation of this instance.
	///</summary>
	string ToString();
}

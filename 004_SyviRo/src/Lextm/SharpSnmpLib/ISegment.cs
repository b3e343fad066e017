namespace Lextm.SharpSnmpLib;

/// <summary>
/// Segment interface.
/// </summary>
public interface ISegment
{
	/// <summary>
	/// Converts this object to ASN.1 sequence which is defined in the same segment.
	/// </summary>
	/// <returns>ASN.1 sequence.</returns>
	Sequence ToSequence();

	/// <summary>
	/// Converts this object to data definitions.
	/// </summary>
	/// <param name="version">Version of data, used in SNMP V3 where versions have different data types.</param>
	/// <returns>The data.</returns>
	ISnmpData GetData(VersionCode version);
}

using System;

namespace Lextm.SharpSnmpLib;

/// <summary>
/// SNMP version.
/// </summary>
/// <remarks>A SNMP version includes both SNMP message version and individual SNMP PDU version.</remarks>
[Serializable]
public enum VersionCode
{
	/// <summary>
	/// SNMP v1.
	/// </summary>
	V1 = 0,
	/// <summary>
	/// SNMP v2c.
	/// </summary>
	V2 = 1,
	/// <summary>
	/// SNMP v3.
	/// </summary>
	V3 = 3,
}

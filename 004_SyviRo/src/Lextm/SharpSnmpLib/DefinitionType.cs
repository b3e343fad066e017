using System;

namespace Lextm.SharpSnmpLib;

/// <summary>
/// Definition type
/// </summary>
[Serializable]
public enum DefinitionType
{
	/// <summary>
	/// Unknown
	/// </summary>
	Unknown,

	/// <summary>
	/// OID value
	/// </summary>
	OidValueAssignment,

	/// <summary>
	/// Scalar
	/// </summary>
	Scalar,
	
	/// <summary>
	/// Table
	/// </summary>
	Table,
	
	/// <summary>
	/// Entry
	/// </summary>
	Entry,
	
	/// <summary>
	/// Column
	/// </summary>
	Column,
}

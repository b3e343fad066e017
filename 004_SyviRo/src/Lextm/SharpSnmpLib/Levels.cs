using System;

namespace Lextm.SharpSnmpLib;

/// <summary>
/// Levels of authentication and privacy.
/// </summary>
[Serializable]
[Flags]
public enum Levels
{
	/// <summary>
	/// Authentication, no privacy.
	/// </summary>
	Authentication = 1,
	
	/// <summary>
	/// Privacy.
	/// </summary>
	Privacy = 2,

	/// <summary>
	/// Reportable.
	/// </summary>
	Reportable = 4,
}

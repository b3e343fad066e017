namespace Lextm.SharpSnmpLib;

/// <summary>
/// The common MIB construct.
/// </summary>
public interface IConstruct
{
	/// <summary>
	/// The name of the construct
	/// </summary>
	string Name { get; set; }

	/// <summary>
	/// The line number of the construct in the MIB file body. 1-based.
	/// </summary>
	int Line { get; set; }

	/// <summary>
	/// The position in line number of the construct in the MIB file body. 1-based.
	/// </summary>
	int CharPositionInLine { get; set; }
	
	/// <summary>
	/// The name of the module to which this construct is imported from, if applicable.
	/// </summary>
	string Module { get; set; }
}

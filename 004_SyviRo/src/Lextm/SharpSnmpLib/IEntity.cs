using System.Collections.Generic;

namespace Lextm.SharpSnmpLib;

/// <summary>
/// The entity.
/// </summary>
public interface IEntity : IConstruct
{
	/// <summary>
	/// The parent entity.
	/// </summary>
	string Parent { get; set; }
	
	/// <summary>
	/// The value of the entity.
	/// </summary>
	uint Value { get; set; }

	/// <summary>
	/// The name of the module of parent.
	/// </summary>
	string ParentModule { get; set; }

	/// <summary>
	/// Validates this entity.
	/// </summary>
	/// <param name="knownConstructs">The known constructs.</param>
	/// <param name="fileName">The current file to be validated.</param>
	/// <returns>True if the entity has validated successfully; otherwise false.</returns>
	bool Validate(List<IConstruct> knownConstructs, string fileName);
}

using System.Collections.Generic;

namespace Lextm.SharpSnmpLib;

/// <summary>
/// IMPORT part
/// </summary>
public interface IModule
{
	/// <summary>
	/// Name of the MIB module
	/// </summary>
	string Name { get; }

	/// <summary>
	/// ASSIGNMENT part
	/// </summary>
	IList<IEntity> Objects { get; }

	/// <summary>
	/// DEFINITION part
	/// </summary>
	IList<IEntity> Entities { get; }
	
	/// <summary>
	/// The dependent modules
	/// </summary>
	IList<string> Dependents { get; } 
}

using System.Collections.Generic;

namespace Lextm.SharpSnmpLib;

/// <summary>
/// Tree containing Definitions.
/// </summary>
public interface IObjectTree
{
	/// <summary>
	/// Root node of loaded MIBs
	/// </summary>
	IDefinition Root { get; }

	/// <summary>
	/// Loaded module
	/// </summary>
	ICollection<string> LoadedModules { get; }

	/// <summary>
	/// Pending module
	/// </summary>
	ICollection<string> PendingModules { get; }

	/// <summary>
	/// Find a definition
	/// </summary>
	/// <param name="moduleName"></param>
	/// <param name="name"></param>
	/// <returns></returns>
	IDefinition Find(string moduleName, string name);

	/// <summary>
	/// Removes from tree all objects belonged to specified module
	/// </summary>
	/// <param name="moduleName"></param>
	void Remove(string moduleName);
		
	/// <summary>
	/// Imports entities from one module to the tree.
	/// </summary>
	/// <param name="modules"></param>
	void Import(IEnumerable<IModule> modules);

	/// <summary>
	/// Refreshes the entire tree.
	/// </summary>
	void Refresh();

	/// <summary>
	/// Search a definition by its identifier.
	/// </summary>
	/// <param name="id"></param>
	/// <returns></returns>
	SearchResult Search(uint[] id);
}

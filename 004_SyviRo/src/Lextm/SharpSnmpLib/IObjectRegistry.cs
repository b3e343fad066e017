using System;
using System.Collections.Generic;

namespace Lextm.SharpSnmpLib;

/// <summary>
/// Object registry. Code first.
/// </summary>
public interface IObjectRegistry
{
	/// <summary>
	/// Raised when object tree has changed.
	/// </summary>
	event EventHandler<EventArgs> OnChanged;

	/// <summary>
	/// Object tree
	/// </summary>
	IObjectTree Tree { get; }

	/// <summary>
	/// Create variable from textual view.
	/// </summary>
	/// <exception cref="System.FormatException">If textual is not well-formed.</exception>
	/// <exception cref="KeyNotFoundException">If textual is not found in tree.</exception>
	Variable CreateVariable(string textual);
		
	/// <summary>
	/// Create variable from textual view and data.
	/// </summary>
	/// <exception cref="System.FormatException">If textual is not well-formed.</exception>
	/// <exception cref="KeyNotFoundException">If textual is not found in tree.</exception>
	Variable CreateVariable(string textual, ISnmpData data);
		
	/// <summary>
	/// Converts textual object identifier to numerical object identifier.
	/// </summary>
	uint[] Translate(string textual);
		
	/// <summary>
	/// Converts textual object identifier to numerical object identifier.
	/// </summary>
	uint[] Translate(string moduleName, string name);
		
	/// <summary>
	/// Converts numerical object identifier to textual object identifier.
	/// </summary>
	string Translate(uint[] numerical);

	/// <summary>
	/// Compiles all the MIB documents in the folder recursively.
	/// </summary>
	/// <param name="folder">Folder to be compiled.</param>
	/// <param name="pattern">Pattern used to filter files.</param>
	void CompileFolder(string folder, string pattern);

	/// <summary>
	/// Compiles all the MIB documents in a collection
	/// </summary>	
	/// <param name="fileNames">List of files to be compiled</param>
	void CompileFiles(IEnumerable<string> fileNames);

	/// <summary>
	/// Compile single MIB document
	/// </summary>	
	/// <param name="fileName">File of MIB document</param>
	void Compile(string fileName);

	/// <summary>
	/// Validates the table entries
	/// </summary>
	/// <param name="identifier"></param>
	/// <returns></returns>
	bool ValidateTable(ObjectIdentifier identifier);

	/// <summary>
	/// Refreshes the whole object tree.
	/// </summary>
	void Refresh();

	/// <summary>
	/// Imports entities from one module into the tree
	/// </summary>
	/// <param name="modules">The modules.</param>
    void Import(IEnumerable<IModule> modules);
}

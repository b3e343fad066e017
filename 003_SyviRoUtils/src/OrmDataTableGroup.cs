/*
 * Holds tables in the order they were added and rejects a second table whose name matches an
 * existing one, ignoring case; the dictionary exists only to serve that duplicate check.
 */
using System;
using System.Collections.Generic;

namespace SyviRo.Utils
{
	public sealed class OrmDataTableGroup
	{
		private readonly List<OrmDataTable> tables = new();
		private readonly Dictionary<string, OrmDataTable> tableByName = new(StringComparer.OrdinalIgnoreCase);
		
		public IReadOnlyList<OrmDataTable> Tables => tables;
		
		public void AddTable(OrmDataTable table)
		{
			if (table == null) throw new ArgumentNullException(nameof(table));
			if (tableByName.ContainsKey(table.TableName))
				throw new ArgumentException($"Table with name '{table.TableName}' already exists in the group.", nameof(table));
			
			tables.Add(table);
			tableByName[table.TableName] = table;
		}
	}
}

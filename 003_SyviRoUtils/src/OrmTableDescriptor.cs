/*
 * Describes one table as a lowercased name, a label and its ordered columns, with a
 * case-insensitive column index built once in the constructor. The public constructor requires a
 * non-empty name and unique column names. When the table has columns, at least one of them must be
 * a primary key. Equality compares the name, the label and the columns in order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SyviRo.Utils
{
	[TaltatiaImmutable]
	public sealed class OrmTableDescriptor : IEquatable<OrmTableDescriptor>
	{
		private string tableName;
		private string label;
		private OrmColumnDescriptor[] columns;
		private IReadOnlyDictionary<string, OrmColumnDescriptor> columnByName;
		
		public string TableName => tableName;
		public string Label => label;
		/// <summary>
		/// These fall back to empty results when the private constructor has left the fields null.
		/// In that case ColumnByName hands out a new empty dictionary on every call.
		/// </summary>
		public OrmColumnDescriptor[] Columns => columns ?? Array.Empty<OrmColumnDescriptor>();
		public IReadOnlyDictionary<string, OrmColumnDescriptor> ColumnByName => columnByName ?? new Dictionary<string, OrmColumnDescriptor>(StringComparer.OrdinalIgnoreCase);
		
		/// <summary>
		/// Recomputed on each call and kept in column order.
		/// </summary>
		public OrmColumnDescriptor[] PrimaryKeyColumns => columns?.Where(c => c.IsPrimaryKey).ToArray() ?? Array.Empty<OrmColumnDescriptor>();
		
		private OrmTableDescriptor() { }
		
		public OrmTableDescriptor(string tableName, string label, OrmColumnDescriptor[] columns)
		{
			if (string.IsNullOrEmpty(tableName))
				throw new ArgumentException("Table name cannot be null or empty", nameof(tableName));
			
			// Lowercasing here lets Equals compare names ordinally: "Users" and "users" both
			// become "users".
			this.tableName = tableName.ToLowerInvariant();
			this.label = label ?? string.Empty;
			this.columns = columns ?? Array.Empty<OrmColumnDescriptor>();
			// ToDictionary throws when two column names differ only in case. This runs before the
			// primary-key check, so that error wins.
			columnByName = this.columns.ToDictionary(c => c.ColumnName, StringComparer.OrdinalIgnoreCase);
			
			if (this.columns.Length > 0 && !this.columns.Any(c => c.IsPrimaryKey))
				throw new ArgumentException("Table must have at least one primary key column", nameof(columns));
		}
		
		public bool Equals(OrmTableDescriptor other)
		{
			if (other == null) return false;
			if (ReferenceEquals(this, other)) return true;
			
			if (!string.Equals(tableName, other.tableName, StringComparison.Ordinal)) return false;
			if (!string.Equals(label, other.label, StringComparison.Ordinal)) return false;
			
			if (columns == null && other.columns == null) return true;
			if (columns == null || other.columns == null) return false;
			if (columns.Length != other.columns.Length) return false;
			
			for (var i = 0; i < columns.Length; i++)
			{
				if (!columns[i].Equals(other.columns[i])) return false;
			}
			
			return true;
		}
		
		public override bool Equals(object obj) => Equals(obj as OrmTableDescriptor);
		
		/// <summary>
		/// Hashing on the column count alone stays consistent with Equals, because equal
		/// descriptors always have equal counts.
		/// </summary>
		public override int GetHashCode() => HashCode.Combine(tableName, label, columns?.Length ?? 0);
		
		public override string ToString() => $"OrmTableDescriptor({tableName}, Columns={columns?.Length ?? 0})";
	}
}

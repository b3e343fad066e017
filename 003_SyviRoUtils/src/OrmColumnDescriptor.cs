/*
 * Describes one table column by its name and primary-key flag. Equality ignores the letter case of
 * the name, so descriptors that differ only in case compare equal and hash alike.
 */
using System;

namespace SyviRo.Utils
{
	/// <summary>
	/// Descriptor for one column of an OrmTableDescriptor, compared by value.
	/// </summary>
	[TaltatiaImmutable]
	public sealed class OrmColumnDescriptor : IEquatable<OrmColumnDescriptor>
	{
		public string ColumnName { get; }
		public bool IsPrimaryKey { get; }

		public OrmColumnDescriptor(string columnName, bool isPrimaryKey = false)
		{
			// The name can never be null or empty, so the comparisons below always have a name to
			// work with.
			if (string.IsNullOrEmpty(columnName))
				throw new ArgumentException("Column name cannot be null or empty", nameof(columnName));
			ColumnName = columnName;
			IsPrimaryKey = isPrimaryKey;
		}

		public bool Equals(OrmColumnDescriptor other) =>
			other != null && string.Equals(ColumnName, other.ColumnName, StringComparison.OrdinalIgnoreCase) && IsPrimaryKey == other.IsPrimaryKey;

		public override bool Equals(object obj) => Equals(obj as OrmColumnDescriptor);

		/// <summary>
		/// Lower-casing matches the case-insensitive Equals: "Id" and "ID" both hash from "id".
		/// </summary>
		public override int GetHashCode() => HashCode.Combine(ColumnName?.ToLowerInvariant(), IsPrimaryKey);

		public override string ToString() => $"OrmColumnDescriptor({ColumnName}{(IsPrimaryKey ? ", PK" : "")})";
	}
}

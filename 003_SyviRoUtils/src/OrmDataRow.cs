using System;

namespace SyviRo.Utils
{
	/// <summary>
	/// Base of the typed rows (orm_*): a row is bound to its table descriptor and gives by-name,
	/// typed access to its columns. Each generated row overrides every accessor.
	/// </summary>
	public abstract class OrmDataRow
	{
		private readonly OrmTableDescriptor table;

		public OrmTableDescriptor Table => table;

		protected OrmDataRow(OrmTableDescriptor table)
		{
			this.table = table;
		}

		public abstract bool GetIsNull(string fieldName);
		public abstract bool GetBool(string fieldName);
		public abstract int GetInt(string fieldName);
		public abstract long GetLong(string fieldName);
		public abstract decimal GetDecimal(string fieldName);
		public abstract DateTime GetDateTime(string fieldName);
		public abstract string GetString(string fieldName);
		public abstract void SetNull(string fieldName);
		public abstract void SetBool(string fieldName, bool val);
		public abstract void SetInt(string fieldName, int val);
		public abstract void SetLong(string fieldName, long val);
		public abstract void SetDecimal(string fieldName, decimal val);
		public abstract void SetDateTime(string fieldName, DateTime val);
		public abstract void SetString(string fieldName, string val);
		public abstract string GetKey();
	}
}

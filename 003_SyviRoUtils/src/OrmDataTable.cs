using System;

namespace SyviRo.Utils
{
	/// <summary>
	/// A table of the ORM model, named after its descriptor.
	/// </summary>
	public sealed class OrmDataTable
	{
		private readonly OrmTableDescriptor descriptor;

		public string TableName => descriptor.TableName;

		public OrmDataTable(OrmTableDescriptor descriptor)
		{
			this.descriptor = descriptor ?? throw new ArgumentNullException(nameof(descriptor));
		}
	}
}

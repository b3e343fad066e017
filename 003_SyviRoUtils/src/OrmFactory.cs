/*
 * Merges the config and agent-module row factories into one case-insensitive map from table name
 * to row constructor; a name present in both makes ToDictionary throw during type initialization.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SyviRo.Utils
{
	public static class OrmFactory
	{
		[TaltatiaStaticConstantOK]
		public static readonly IReadOnlyDictionary<string, Func<OrmTableDescriptor, OrmDataRow>> Factory =
			new Dictionary<string, Func<OrmTableDescriptor, OrmDataRow>>(StringComparer.OrdinalIgnoreCase)
				.Concat(OrmFactoryConfig.Factory)
				.Concat(OrmFactoryAgentModules.Factory)
				.ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.OrdinalIgnoreCase);
	}
}

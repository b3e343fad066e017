/*
 * Maps each agent-module table name to a function that builds the matching typed row from a table
 * descriptor. Lookups ignore case, so a descriptor name in any casing finds its entry. The map
 * cannot be changed once built. OrmFactory merges it with the config registry into a single
 * lookup.
 */
using System;
using System.Collections.Generic;

namespace SyviRo.Utils
{
	public static class OrmFactoryAgentModules
	{
		/// <summary>
		/// The collection initializer calls Add for each entry, so a repeated key, including one
		/// that differs only in case, throws while the type is initialized. Each lambda only
		/// forwards the descriptor to the row constructor, and nothing checks that the descriptor's
		/// name matches the key.
		/// </summary>
		[TaltatiaStaticConstantOK]
		public static readonly IReadOnlyDictionary<string, Func<OrmTableDescriptor, OrmDataRow>> Factory =
			new Dictionary<string, Func<OrmTableDescriptor, OrmDataRow>>(StringComparer.OrdinalIgnoreCase)
			{
				{ "ag_module_a_prs", table => new orm_ag_module_a_prs(table) },
				{ "ag_module_agent_meltetix", table => new orm_ag_module_agent_meltetix(table) },
				{ "ag_module_aliteo", table => new orm_ag_module_aliteo(table) },
				{ "ag_module_apep", table => new orm_ag_module_apep(table) },
				{ "ag_module_av_meter", table => new orm_ag_module_av_meter(table) },
				{ "ag_module_eetcz", table => new orm_ag_module_eetcz(table) },
				{ "ag_module_eventmngr", table => new orm_ag_module_eventmngr(table) },
				{ "ag_module_ext_ds", table => new orm_ag_module_ext_ds(table) },
				{ "ag_module_ext_ds_ot", table => new orm_ag_module_ext_ds_ot(table) },
				{ "ag_module_ht_parser", table => new orm_ag_module_ht_parser(table) },
				{ "ag_module_intag", table => new orm_ag_module_intag(table) },
				{ "ag_module_mail", table => new orm_ag_module_mail(table) },
				{ "ag_module_mcl_sync", table => new orm_ag_module_mcl_sync(table) },
				{ "ag_module_pbxserver", table => new orm_ag_module_pbxserver(table) },
				{ "ag_module_sch_tasks", table => new orm_ag_module_sch_tasks(table) },
				{ "ag_module_simple", table => new orm_ag_module_simple(table) },
				{ "ag_module_sms", table => new orm_ag_module_sms(table) },
				{ "ag_module_v_ter", table => new orm_ag_module_v_ter(table) },
				{ "ag_module_meltetix_mntrng", table => new orm_ag_module_meltetix_mntrng(table) },
				{ "ag_module_meltetix_t_bs", table => new orm_ag_module_meltetix_t_bs(table) },
				{ "ag_module_meltetix_t_gt2", table => new orm_ag_module_meltetix_t_gt2(table) },
				{ "ag_module_meltetix_t_http", table => new orm_ag_module_meltetix_t_http(table) },
				{ "ag_module_meltetix_wpatch", table => new orm_ag_module_meltetix_wpatch(table) }
			};
	}
}

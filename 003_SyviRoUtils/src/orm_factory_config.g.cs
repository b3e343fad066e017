#nullable enable

using System;
using System.Collections.Generic;

namespace SyviRo.Utils;

public static class OrmFactoryConfig
{
    [TaltatiaStaticConstantOK]
    public static readonly IReadOnlyDictionary<string, Func<OrmTableDescriptor, OrmDataRow>> Factory =
        new Dictionary<string, Func<OrmTableDescriptor, OrmDataRow>>(StringComparer.OrdinalIgnoreCase)
        {
            { "cfg_base", t => new orm_cfg_base(t) },
            { "cfg_pwd", t => new orm_cfg_pwd(t) },
            { "cfg_agent_modules", t => new orm_cfg_agent_modules(t) },
            { "cfg_app_server", t => new orm_cfg_app_server(t) },
            { "cfg_availability_mon", t => new orm_cfg_availability_mon(t) },
            { "cfg_firm", t => new orm_cfg_firm(t) },
            { "cfg_log", t => new orm_cfg_log(t) },
            { "cfg_oauth", t => new orm_cfg_oauth(t) },
            { "cfg_tcp_port", t => new orm_cfg_tcp_port(t) },
            { "cfg_data_sources", t => new orm_cfg_data_sources(t) },
            { "cfg_firm_rep_style", t => new orm_cfg_firm_rep_style(t) },
            { "cfg_log_item", t => new orm_cfg_log_item(t) },
            { "cfg_web", t => new orm_cfg_web(t) },
            { "cfg_web_enab", t => new orm_cfg_web_enab(t) },
            { "cfg_web_uri", t => new orm_cfg_web_uri(t) },
        };
}

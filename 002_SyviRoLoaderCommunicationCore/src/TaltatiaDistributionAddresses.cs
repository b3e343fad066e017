/*
 * Holds a fixed, shared list of ten distribution server addresses. The first five entries use port
 * 8185 and the next five use port 8181. The first three hosts appear in both groups, and the last
 * two hosts differ between the groups. The list is typed as IReadOnlyList, so callers see no Add
 * or Remove through this field.
 */
using System.Collections.Generic;
using SyviRo.Loader.CommunicationCore.LoaderCore;
using SyviRo.Loader.CommunicationCore.Utils;

namespace SyviRo.Loader.CommunicationCore;

public class TaltatiaDistributionAddresses
{
    [TaltatiaStaticConstantOK]
    public static readonly IReadOnlyList<ServerAddress> DistributionServers = new List<ServerAddress>
    {
        new ServerAddress { Host = "203.0.113.34",                     Port = 8185 },
        new ServerAddress { Host = "supervision.distribution.example", Port = 8185 },
        new ServerAddress { Host = "fw.distribution.example",          Port = 8185 },
        new ServerAddress { Host = "192.168.36.23",                    Port = 8185 },
        new ServerAddress { Host = "dist-23.example",                  Port = 8185 },
        //other ports
        new ServerAddress { Host = "203.0.113.34",                     Port = 8181 },
        new ServerAddress { Host = "supervision.distribution.example", Port = 8181 },
        new ServerAddress { Host = "fw.distribution.example",          Port = 8181 },
        new ServerAddress { Host = "192.168.36.22",                    Port = 8181 },
        new ServerAddress { Host = "dist-22.example",                  Port = 8181 }
    };
}

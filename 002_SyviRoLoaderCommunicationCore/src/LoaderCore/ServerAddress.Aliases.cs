/*
 * Turns address strings into ServerAddress entries and appends them to a list the caller passes
 * in. GetServers takes the raw string and may narrow it to a #SA=...; or #SA_BEGIN;...#SA_END;
 * section, which is passed through ClientHelper.TryKrcDecript. It then splits the string on '@'
 * and hands each piece to GetServer. GetServer reads each piece as an http/https URI, a dotted
 * host name, an alias looked up in a TaltatiaClientConnectionsConfiguration, or a host:port pair.
 * GetDefaultServers takes the default-flagged entries from the same configuration, and ToString
 * masks entries marked Hidden.
 */
namespace SyviRo.Loader.CommunicationCore.LoaderCore
{
    /// <summary>
    /// Defines server address by host name and port.
    /// </summary>
    public class ServerAddress
    {
        public const Uri DefaultUri = null;
        /// <summary>
        /// Fallback host and port: GetServer uses DefaultPort for a dotted name given without a
        /// port, and the configuration loader fills in both when an AppServer element leaves them
        /// empty or not positive.
        /// </summary>
        public const string DefaultHost = "localhost";
        public const int DefaultPort = 4466;
        /// <summary>
        /// GetServer matches this ignoring case, but
        /// TaltatiaClientConnectionsConfiguration.GetServerAddresses needs exact, case-sensitive
        /// equality; several entries may share one alias.
        /// </summary>
        public string Alias = string.Empty;

        /// <summary>
        /// Flag set if this is default server
        /// </summary>
        public bool IsDefault = false;
        public string Host = string.Empty;
        public int Port = 0;

        /// <summary>
        /// When set, the entry is URI-based, Host stays empty and Port is 0; ToString appends this
        /// URI after host and port.
        /// </summary>
        public System.Uri Uri = null;

        /// <summary>
        /// Set when the address string came back changed from ClientHelper.TryKrcDecript; ToString
        /// then prints a mask.
        /// </summary>
        public bool Hidden = false;

        /// <summary>
        /// Appends zero or more entries for one address piece. The URI form is tried first, then
        /// the colon split. Entries found by alias are the configuration's own instances, not
        /// copies, and they do not get the hidden flag.
        /// </summary>
        public static void GetServer(string srv, TaltatiaClientConnectionsConfiguration kcc, List<ServerAddress> servers, bool hidden)
        {
            if (!string.IsNullOrEmpty(srv))
            {
                if (srv.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || srv.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                {
                    if (Uri.TryCreate(srv, UriKind.Absolute, out var uri))
                    {
                        ServerAddress sa1 = new ServerAddress() { Host = string.Empty, Port = 0, Uri = uri, Hidden = hidden };
                        servers.Add(sa1);
                        return;
                    }
                }
            }

            string[] parts = srv.Split(':'); // just a quick and dirty parse

            switch (parts.Length)
            {
                case 0:
                    ServerAddress sa0 = new ServerAddress() { Host = DefaultHost, Port = DefaultPort, Hidden = hidden };
                    servers.Add(sa0);
                    break;
                case 1:
                    //single alias or a host name
                    if (srv.Contains('.'))
                    {
                        ServerAddress sa2 = new ServerAddress() { Host = parts[0], Port = DefaultPort, Hidden = hidden };
                        servers.Add(sa2);
                        break;
                    }
                    else
                    {
                        // Every configured server whose alias matches is added, so one alias can
                        // expand to several addresses or to none.
                        foreach (ServerAddress a in kcc.AppServers)
                        {
                            if (a.Alias.Equals(parts[0], StringComparison.OrdinalIgnoreCase))
                            {
                                servers.Add(a);
                            }
                        }
                        break; //could be multiple addresses
                    }
                // Only the first two parts count: "db1:5000" gives db1:5000, "db1:x" gives port 0,
                // and anything after a second colon is ignored.
                default: //host:port
                    if (!int.TryParse(parts[1], out int porti))
                    {
                        porti = 0;
                    }
                    ServerAddress sa3 = new ServerAddress() { Host = parts[0], Port = porti, Hidden = hidden };
                    servers.Add(sa3);
                    break;
            }
        }

        public static void GetServers(string addresses, TaltatiaClientConnectionsConfiguration kcc, List<ServerAddress> servers)
        {
            if (servers == null)
            {
                servers = new List<ServerAddress>();
            }

            if (!string.IsNullOrEmpty(addresses))
            {
                // A single leading slash is dropped, so "/host1:5000" and "host1:5000" give the
                // same result.
                if (addresses.StartsWith("/", StringComparison.Ordinal))
                {
                    addresses = addresses.Substring(1);
                }

                bool hidden = false;

                // When the marker is missing, IndexOf returns -1, the semicolon search starts at 0
                // and the start check below fails.
                int start = addresses.IndexOf("#SA=", StringComparison.Ordinal);
                int end = addresses.IndexOf(";", start + 1, StringComparison.Ordinal);
                if (start >= 0 && end >= 0)
                {
                    // 4 is the length of "#SA="; the text between the marker and the semicolon
                    // replaces the whole string.
                    addresses = addresses.Substring(start + 4, end - start - 4);
                    var srcaddresses = addresses;
                    addresses = ClientHelper.TryKrcDecript(addresses);
                    // Any change made by TryKrcDecript marks every address parsed from this string
                    // as hidden.
                    if (!StringComparer.Ordinal.Equals(srcaddresses, addresses))
                    {
                        hidden = true;
                    }
                }

                // Same narrowing for the #SA_BEGIN;...#SA_END; form, applied to whatever the #SA=
                // step left; 10 is the length of "#SA_BEGIN;".
                start = addresses.IndexOf("#SA_BEGIN;", StringComparison.Ordinal);
                end = addresses.IndexOf("#SA_END;", start + 1, StringComparison.Ordinal);
                if (start >= 0 && end >= 0)
                {
                    addresses = addresses.Substring(start + 10, end - start - 10);
                    var srcaddresses = addresses;
                    addresses = ClientHelper.TryKrcDecript(addresses);
                    if (!StringComparer.Ordinal.Equals(srcaddresses, addresses))
                    {
                        hidden = true;
                    }
                }

                // A '#' left after both steps, such as from an unmatched marker, means nothing is
                // added.
                if (addresses.Contains('#'))
                {
                    return;
                }

                // Empty pieces are dropped, so "host1:5000@@prod" yields one host:port entry plus
                // all servers aliased prod.
                string[] addrs = addresses.Split(new char[] { '@' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string h in addrs)
                {
                    GetServer(h, kcc, servers, hidden);
                }
            }
        }

        /// <summary>
        /// Return a server[s] marked as default; so "@" will
        /// will connect to all defaults
        /// </summary>
        /// <param name="servers"></param>
        public static void GetDefaultServers(TaltatiaClientConnectionsConfiguration kcc, List<ServerAddress> servers)
        {
            // Appends without clearing servers; the added entries are the configuration's own
            // instances.
            foreach (ServerAddress s in kcc.AppServers)
            {
                if (s.IsDefault)
                {
                    servers.Add(s);
                }
            }
        }

        /// <summary>
        /// Returns string representation of the address.
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            if (Hidden) // for security
            {
                return "***";
            }
            // For example, Host localhost, Port 4466 and no Uri give "[localhost]:4466 " with a
            // trailing space.
            return "[" + Host + "]:" + Port.ToString() + " " + (Uri?.ToString() ?? String.Empty);
        }
    }
}

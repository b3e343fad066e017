/*
 * Reads one value from an SNMP v1 agent on port 161 and adds small query forms on top of plain
 * OIDs. An OID ending in /sum, /avg or /cnt walks the subtree with repeated GET-NEXT calls as long
 * as the returned OID still contains the prefix. A slash followed by = or ? first walks one column
 * to find a matching row, then reads another column at that row index. Plain reads return quoted
 * strings, longs or TimeSpans. The retrying overload turns the last failure into a
 * TimeoutException or ApplicationException.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using System.Net;

using SyviRo.Loader.CommunicationCore;

using SyviRo.Utils.Logging;
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;

// ReSharper disable once CheckNamespace
namespace SyviRo.Utils
{
    public class PerfCheckSnmp
    {
        /// <summary>
        /// Calls the single-shot overload up to repeatCnt times back to back and returns the first
        /// result. After the last failure, a library timeout becomes System.TimeoutException and
        /// any other error becomes ApplicationException, both keeping the original as the inner
        /// exception.
        /// </summary>
        public static object GetValue(string comp, string user, string oid, int timeout, int repeatCnt, bool nextOid)
        {
            int curCnt = repeatCnt;
            Exception getValueException = null;
            while (curCnt > 0)
            {
                try
                {
                    object v = PerfCheckSnmp.GetValue(comp, user, oid, timeout, nextOid);
                    return v;
                }
                catch (ThreadAbortException)
                {
                    throw;
                }
                catch (Exception e)
                {
                    getValueException = e;
                    curCnt--;
                }
            }

            if (getValueException is Lextm.SharpSnmpLib.Messaging.TimeoutException)
                throw new System.TimeoutException($"Timeout: SNMP {comp}/{oid} Timeout {timeout}x{repeatCnt}", getValueException);
            
            throw new ApplicationException($"SNMP {comp}/{oid} Timeout {timeout}x{repeatCnt} {getValueException.Message}", getValueException);
        }

        /// <summary>
        /// Supplies the request id for plain GET requests; GET-NEXT requests are sent with the
        /// fixed id 1.
        /// </summary>
        [TaltatiaStaticConstantOK]
        private static readonly IdGenerator RequestCounter = new IdGenerator();

        public static object GetValue(string comp, string user, string oid, int timeout, bool nextOid)
        {
            LogManager.Log("PerfCheckSnmp", LogMessageLevel.Message, LogMessageType.Diagnostic | LogMessageType.Debug, "snmpOid={0}", oid);

            if (oid.EndsWithOrdinal("/sum"))
            {
                oid = oid.Substring(0, oid.Length - "/sum".Length);
                string startOid = oid;
                decimal v = 0;
                while (true)
                {
                    // An empty string means the agent returned an error status, which ends the
                    // walk.
                    startOid = (string) PerfCheckSnmp.GetValue(comp, user, startOid, timeout, true);
                    if (string.IsNullOrEmpty(startOid))
                    {
                        break;
                    }
                    // The check is Contains, not StartsWith, so the walk runs while the prefix
                    // text appears anywhere in the next OID.
                    if (!startOid.Contains(oid))
                        break;

                    object o = PerfCheckSnmp.GetValue(comp, user, startOid, timeout, false);
                    LogManager.Log("PerfCheckSnmp", LogMessageLevel.Message, LogMessageType.Diagnostic | LogMessageType.Debug, "sum val={0}", o);
                    v += ((IConvertible) o).ToLongInvariant();
                }
                return v;
            }

            // Same walk as /sum, but the decimal total is divided by the row count. No rows
            // returns int 0; otherwise a decimal comes back, so 100 and 50 give 75.
            if (oid.EndsWithOrdinal("/avg"))
            {
                oid = oid.Substring(0, oid.Length - "/avg".Length);
                string startOid = oid;
                decimal v = 0;
                int cnt = 0;
                while (true)
                {
                    startOid = (string) PerfCheckSnmp.GetValue(comp, user, startOid, timeout, true);
                    if (string.IsNullOrEmpty(startOid))
                    {
                        break;
                    }
                    if (!startOid.Contains(oid))
                        break;
                    object o = PerfCheckSnmp.GetValue(comp, user, startOid, timeout, false);
                    LogManager.Log("PerfCheckSnmp", LogMessageLevel.Message, LogMessageType.Diagnostic | LogMessageType.Debug, "avg val={0}", o);
                    v += ((IConvertible) o).ToLongInvariant();
                    cnt++;
                }
// ReSharper disable once L2_Decimal_Compared_To_Zero
                if (cnt == 0)
                    return 0;
                return v / cnt;
            }

            // Only GET-NEXT steps are issued and no values are read; the result is the number of
            // OIDs visited under the prefix.
            if (oid.EndsWithOrdinal("/cnt"))
            {
                oid = oid.Substring(0, oid.Length - "/cnt".Length);
                string startOid = oid;
                int cnt = 0;
                while (true)
                {
                    startOid = (string) PerfCheckSnmp.GetValue(comp, user, startOid, timeout, true);
                    if (string.IsNullOrEmpty(startOid))
                    {
                        break;
                    }
                    if (!startOid.Contains(oid))
                        break;
                    cnt++;
                }
                return cnt;
            }

            if (oid.Contains('/') && (oid.Contains('=') || oid.Contains('?')))
            {
                // "1.3.6.1.2.1.2.2.1.[1/ifDescr=Net/]"   wird zu "1.3.6.1.2.1.2.2.1.1."
                // "1.3.6.1.2.1.2.2.1.[1/ifDescr=Net]"    sucht Numerischen Wert bei angegebenen Text = zulässig
                // "1.3.6.1.2.1.2.2.1.[1/ifDescr?Net]"    sucht Numerischen Wert bei angegebenen Text in den Werten enthalten = zulässig

                int pos0 = oid.IndexOf('/');
                int pos1 = pos0 + 1;
                int pos2 = oid.IndexOf('=', pos1);
                int posX = pos0 + 1;
                int posL = oid.IndexOf('?', posX);
                // ? is used when there is no =, or when ? comes before =; pos2 then marks the
                // separator actually used.
                bool text_in_result = pos2 == -1 || (posL != -1 && posL < pos2);
                if (text_in_result)
                    pos2 = posL;

                string newOid = oid.Substring(0, pos0);
                int idx = newOid.LastIndexOf('.');
                string tempOid = newOid.Substring(0, idx);

                string whrOid = oid.Substring(pos0 + 1, pos2 - pos0 - 1);
                whrOid = tempOid + "." + whrOid;

                string whrData = oid.Substring(pos2 + 1);

                LogManager.Log("PerfCheckSnmp", LogMessageLevel.Message, LogMessageType.Diagnostic | LogMessageType.Debug, "newOid={0} whrOid={1} whrData={2}", newOid, whrOid, whrData);

                // ermitteln der Instanz
                string aktOid = whrOid;
                int cnt = 0;
                while (true)
                {
                    aktOid = (string) PerfCheckSnmp.GetValue(comp, user, aktOid, timeout, true);
                    if (string.IsNullOrEmpty(aktOid))
                    {
                        break;
                    }
                    if (!aktOid.Contains(whrOid))
                        break;

                    // The row index is the last dot-separated part of the visited OID, for example
                    // 7 in 1.2.3.2.7. A non-numeric part parses as 0, and if no row matches, cnt
                    // keeps the index of the last row visited.
                    int pos = aktOid.LastIndexOf('.');
                    int.TryParse(aktOid.Substring(pos + 1), out cnt);

                    // Text values from the plain GET come back wrapped in double quotes, and the
                    // comparison with whrData is made against that quoted form.
                    string aktData = PerfCheckSnmp.GetValue(comp, user, aktOid, timeout, false).ToString();
                    if (text_in_result)
                    {
                        LogManager.Log("PerfCheckSnmp", LogMessageLevel.Message, LogMessageType.Diagnostic | LogMessageType.Debug, "aktData={0} ok={1} (StartsWith)", aktData, aktData.StartsWithOrdinal(whrData));
                        if (aktData.StartsWithOrdinal(whrData))
                        {
                            break;
                        }
                    }
                    else
                    {
                        LogManager.Log("PerfCheckSnmp", LogMessageLevel.Message, LogMessageType.Diagnostic | LogMessageType.Debug, "aktData={0} ok={1} (Equals)", aktData, aktData == whrData);
                        if (aktData == whrData)
                        {
                            break;
                        }
                    }
                }

                LogManager.Log("PerfCheckSnmp", LogMessageLevel.Message, LogMessageType.Diagnostic | LogMessageType.Debug, "oidIndex={0}", cnt);

                // Reads the target column at the found row; in the example above with row 7, that
                // is 1.2.3.5.7.
                return PerfCheckSnmp.GetValue(comp, user, newOid + "." + cnt, timeout, false);
            }

            // An empty host means the local machine. Names that are not IP literals are resolved
            // through DNS and the first IPv4 address is used; without one, an ApplicationException
            // is thrown.
            if (string.IsNullOrEmpty(comp))
                comp = "127.0.0.1";

            bool ok = IPAddress.TryParse(comp, out IPAddress ip);
            if (!ok)
            {
// ReSharper disable once CoVariantArrayConversion
                foreach (IPAddress a in Dns.GetHostAddresses(comp))
                {
                    if (a.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
                    {
                        continue;
                    }

                    ip = a;
                    break;
                }
                if (ip == null)
                    throw new ApplicationException($"Wrong Address {comp}");
            }

            IPEndPoint endPoint = new IPEndPoint(ip, 161);

            ISnmpMessage msg;
            // GET-NEXT returns the next OID in the agent's order and drives every walk above; a
            // plain GET reads the value at the OID itself.
            if (nextOid)
            {
                GetNextRequestMessage request = new GetNextRequestMessage(1, VersionCode.V1,
                                                                          new OctetString(user),
                                                                          new List<Variable>
                                                                          {
                                                                              new Variable(new ObjectIdentifier(oid))
                                                                          });
                msg = request.GetResponse(timeout, endPoint);
            }
            else
            {
                GetRequestMessage request = new GetRequestMessage(RequestCounter.NextId, VersionCode.V1,
                                                                  new OctetString(user),
                                                                  new List<Variable>
                                                                  {
                                                                      new Variable(new ObjectIdentifier(
                                                                          oid))
                                                                  });
                msg = request.GetResponse(timeout, endPoint);
            }

            int errorStatus = msg.Pdu().ErrorStatus.ToInt32();
            // A non-zero error status quietly ends a walk for GET-NEXT by returning an empty
            // string, but throws for a plain GET.
            if (errorStatus != 0)
            {
                if (nextOid)
                    return "";
                throw new ApplicationException(string.Format("Snmp Error {0} {1}", errorStatus, msg));
            }
            // Only the first variable binding is used; for GET-NEXT, its OID is returned as a
            // string.
            Variable result = msg.Pdu().Variables[0];
            if (nextOid)
                return result.Id.ToString();

            // Octet strings are wrapped in double quotes with inner quotes backslash-escaped, so
            // ab"c becomes "ab\"c".
            if (result.Data.TypeCode == SnmpType.OctetString)
                return $"\"{result.Data.ToString().Replace("\"", "\\\"")}\"";
            // The four integer types are parsed into long, and time ticks become a TimeSpan; any
            // other type falls through to a quoted string without escaping.
            switch (result.Data.TypeCode)
            {
                case SnmpType.Integer32:
                case SnmpType.Counter32:
                case SnmpType.Gauge32:
                case SnmpType.Counter64:
                    return long.Parse(result.Data.ToString());
                case SnmpType.TimeTicks:
                    return ((TimeTicks) result.Data).ToTimeSpan();
            }

            return $"\"{result.Data.ToString()}\"";
        }
    }
}

/*
 * Hooks the query pipeline's start and completion events. For UDP, it replaces any answer larger
 * than the configured size with the result of a re-run query made with the truncation and
 * authority flags set.
 */
using Alnedex.DNS.Server.Core;
using static Alnedex.DNS.Server.Data.ZoneData;

namespace Alnedex.DNS.Server.DNSQuerys
{
    public class DataQueryLogic
    {
        private Common.GBC g;

        public DataQueryLogic(Common.GBC g)
        {
            this.g = g;
            g.query.QueryStartEvent += new QueryStartEventHandler(query_QueryStartEvent);
            g.query.QueryCompletedEvent += new QueryCompletedEventHandler(query_QueryCompletedEvent);
        }

        private void query_QueryStartEvent(ref byte[] rawData, ref DNSPacket questionPacket, ref RawDataUnit[] answer, bool truncation, bool queryAuthority, bool isUDP, System.Net.IPAddress clientIP, ref string topDomain)
        {
        }

        private void query_QueryCompletedEvent(ref byte[] rawData, ref byte[] answerData, ref RawDataUnit[] answer, bool truncation, bool queryAuthority, bool isUDP, System.Net.IPAddress clientIP, ref string topDomain)
        {
            // Example: with server_setting_max_udp_packet=512, a 700-byte UDP answer is rebuilt.
            // Because answerData is passed by ref, the caller sends the new bytes. If the re-query
            // throws, the original oversized answer is kept.
            if (isUDP)
                if (answerData.Length > int.Parse(g.configure.server_setting_max_udp_packet))
                {
                    if (g.configure.server_setting_debug) g.onOutputText("udp packet too large, (" + answerData.Length + ")bit.", -1);
                    try { answerData = g.query.DoQuery(rawData, true, true, isUDP, clientIP); }
                    catch { return; }
                }
        }
    }
}

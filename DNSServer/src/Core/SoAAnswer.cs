/*
 * Holds an SOA record's data length, its primary and authority names, and its five 32-bit serial
 * and timing fields.
 */
namespace Alnedex.DNS.Server.Core
{
    public class SoAAnswer:Answer
    {
        public int DataLength;
        public string Primary;
        public string Authority;
        public uint SN;
        public uint Refresh;
        public uint Retry;
        public uint Expire;
        public uint DefaultTtl;
    }
}

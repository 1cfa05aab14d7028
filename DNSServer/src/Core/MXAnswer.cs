/*
 * Extends Answer with an MX reply's data length, level and target name.
 */
using Alnedex.DNS.Server.Common;

namespace Alnedex.DNS.Server.Core
{
    public class MXAnswer : Answer
    {
        public uint DataLength;
        public int MXLevel;
        public string FQDN;
    }
}

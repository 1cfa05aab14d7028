/*
 * Holds DNS answer record data as public fields: a base with name, type, class and TTL, plus
 * subclasses carrying text, raw bytes or a numeric address.
 */
using System;

namespace Alnedex.DNS.Server.Core
{
    #region Answers

    public class Answer
    {
        public string DomainName;
        public DNS_TYPE Type;
        public DNS_CLASS Class;
        public uint TTL;
    }
    public class TXTAnswer : Answer
    {
        public int DataLength;
        public string Text;
    }
    public class GeneralAnswer : Answer
    {
        public byte[] Data;
    }
    public class AAnswer : Answer
    {
        public uint DataLength;
        public uint Address;
    }
    #endregion
}

/*
 * Holds one question entry (domain name, DNS class and type) as plain data with no behavior.
 */
using System;

namespace Alnedex.DNS.Server.Core
{
    public class Question
    {
        public string DomainName;
        public DNS_CLASS Class;
        public global::DNS_TYPE Type;
    }
}

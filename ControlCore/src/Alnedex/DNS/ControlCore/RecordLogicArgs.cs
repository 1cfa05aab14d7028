/*
 * Carries one DNS record change as event data: the action, the record's BsonObjectId and
 * optionally its host, domain, type, netmark and value, each a plain get/set property over a
 * private field.
 */
using MongoDB.Bson;
using System;


namespace Alnedex.DNS.ControlCore
{
    public class RecordLogicArgs : EventArgs
    {
        private RECORD_ACTION actionv;
        public RECORD_ACTION RecordAction { get => actionv; set => actionv = value; }

        private BsonObjectId oidv;
        public BsonObjectId ObjectId { get => oidv; set => oidv = value; }

        /// <summary>
        /// No constructor takes an FQDN, so it stays null unless a caller sets this property.
        /// </summary>
        private string fqdnv;
        public string FQDN { get => fqdnv; set => fqdnv = value; }

        private DNS_TYPE typev;
        public DNS_TYPE DnsType { get => typev; set => typev = value; }

        private string hostv;
        public string Host { get => hostv; set => hostv = value; }

        private string domainv;
        public string Domain { get => domainv; set => domainv = value; }

        private string mark;
        public string Netmark { get => mark; set => mark = value; }

        private string val;
        public string Value { get => val; set => val = value; }

        /// <summary>
        /// Leaves every string and the ObjectId null, and both enums at their default values.
        /// </summary>
        public RecordLogicArgs()
        {
        }

        /// <summary>
        /// Sets only the action and the id; host, domain, netmark, value and FQDN stay null.
        /// </summary>
        public RecordLogicArgs(RECORD_ACTION action, BsonObjectId oid)
        {
            RecordAction = action;
            ObjectId = oid;
        }

        /// <summary>
        /// Positional arguments run host, domain, value, type, netmark, with value before type, so
        /// callers must keep that order.
        /// </summary>
        public RecordLogicArgs(RECORD_ACTION action, BsonObjectId oid, string host, string domain, string value, DNS_TYPE type, string netmark)
        {
            RecordAction = action;
            ObjectId = oid;
            Host = host;
            Domain = domain;
            DnsType = type;
            this.Netmark = netmark;
            Value = value;
        }
    }
}

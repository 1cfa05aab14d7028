/*
 * Reads DNS data out of MongoDB through the shared GBC instance's g.mongo, which must be set
 * before any query runs. QueryRawData finds the records for a name in a network group, falling
 * back to the default group. It turns each BSON document into a RawDataUnit, with SOA and MX
 * extras stored in its parameters. QueryAXFRRawData collects a whole domain's default-group
 * records with the SOA at both ends. The domain-collection helpers check whether a domain exists
 * and list the addresses allowed to transfer it. The two record queries log errors and return
 * null, while the domain helpers let exceptions reach the caller.
 */
using System;
using MongoDB.Driver.Builders;
using Alnedex.DNS.Server.Common;
using MongoDB.Driver;
using MongoDB.Bson;
using System.Collections.Specialized;
using System.Collections;
namespace Alnedex.DNS.Server.Data
{
    /// <summary>
    /// Reads resource records and domain settings from MongoDB.
    /// </summary>
    public class ZoneData
    {
        /// <summary>
        /// One record flattened into strings and numbers; parameters holds extra fields by name as
        /// strings, so callers must parse values such as sn or mxlevel themselves.
        /// </summary>
        public class RawDataUnit
        {
            public string fqdn;
            public string value;
            public int ttl;
            public DNS_TYPE type;
            public NameValueCollection parameters = new NameValueCollection();
        }

        /// <summary>
        /// Shared server instance; this class uses only its mongo component and its onOutputText
        /// logging.
        /// </summary>
        private Alnedex.DNS.Server.Common.GBC g;
        public ZoneData(Alnedex.DNS.Server.Common.GBC _g)
        {
            g = _g;
        }

        /// <summary>
        /// Returns the matching records; returns an empty array when the name exists under another
        /// type, or null when no record exists or on a database error. Names are lowercased because
        /// lookups are case-insensitive and stored fqdns are compared exactly.
        /// </summary>
        public RawDataUnit[] QueryRawData(string fqdn, string netmark, DNS_TYPE type)
        {
            // Null or empty netmark becomes "default", and the fallback below then simply repeats
            // the same query.
            if (string.IsNullOrEmpty(netmark)) netmark = "default";
            fqdn = fqdn.ToLower();
            try
            {
                // Fetched inside the try, so a null mongo component or collection ends up as an
                // exception caught below and a null result.
                MongoCollection collection = g.mongo.GetRecordsCollection();

                QueryDocument document = new QueryDocument();
                document.Add("fqdn", fqdn);
                document.Add("netmark", netmark);
                // Documents whose state is not "ok" are invisible to every query here, including
                // the existence check further down.
                document.Add("state", "ok");
                if (type != DNS_TYPE.TYPE_ANY)
                {
                    // Leaving type out for TYPE_ANY returns every type stored for the name.
                    document.Add("type", type);
                }
                // Count() runs as its own server round trip; the cursor is only enumerated later
                // in the foreach.
                MongoCursor<BsonDocument> result = collection.FindAs<BsonDocument>(document);
                // When this network group has no match, the default group's records are used
                // instead.
                if (result.Count() == 0)
                {
                    document.Set("netmark", "default");
                    result = collection.FindAs<BsonDocument>(document);
                }
                ArrayList RawDataArray = new ArrayList();
                foreach (BsonDocument element in result)
                {
                    // The stored type is parsed from its text form, so a non-numeric value throws
                    // and the whole call returns null.
                    switch ((DNS_TYPE)int.Parse(element["type"].ToString()))
                    {
                        case DNS_TYPE.TYPE_SOA:
                            RawDataUnit elementSOA = new RawDataUnit();
                            elementSOA.fqdn = element["fqdn"].ToString();
                            elementSOA.value = element["value"].ToString();
                            elementSOA.ttl = int.Parse(element["ttl"].ToString());
                            elementSOA.type = (DNS_TYPE)int.Parse(element["type"].ToString());
                            // A missing SOA field throws, which drops the entire result rather
                            // than just this record.
                            elementSOA.parameters["primary"] = element["primary"].ToString();
                            elementSOA.parameters["authority"] = element["authority"].ToString();
                            elementSOA.parameters["sn"] = element["sn"].ToString();
                            elementSOA.parameters["refresh"] = element["refresh"].ToString();
                            elementSOA.parameters["retry"] = element["retry"].ToString();
                            elementSOA.parameters["expire"] = element["expire"].ToString();
                            elementSOA.parameters["minttl"] = element["minttl"].ToString();
                            RawDataArray.Add(elementSOA);
                            break;
                        case DNS_TYPE.TYPE_MX:
                            RawDataUnit elementMX = new RawDataUnit();
                            elementMX.fqdn = element["fqdn"].ToString();
                            elementMX.value = element["value"].ToString();
                            elementMX.ttl = int.Parse(element["ttl"].ToString());
                            elementMX.type = (DNS_TYPE)int.Parse(element["type"].ToString());
                            elementMX.parameters["mxlevel"] = element["mxlevel"].ToString();
                            RawDataArray.Add(elementMX);
                            break;
                        default:
                            RawDataUnit elementm = new RawDataUnit();
                            elementm.fqdn = element["fqdn"].ToString();
                            elementm.value = element["value"].ToString();
                            elementm.ttl = int.Parse(element["ttl"].ToString());
                            elementm.type = (DNS_TYPE)int.Parse(element["type"].ToString());
                            // Other types carry no parameters, so callers must not read parameters
                            // here.
                            elementm.parameters = null;
                            RawDataArray.Add(elementm);
                            break;
                    }
                }
                // Records keep the order in which the cursor returned them.
                RawDataUnit[] records = (RawDataUnit[])RawDataArray.ToArray(typeof(RawDataUnit));
                // A type-less re-query tells "name exists, no data of this type" (empty array)
                // apart from "no such name" (null).
                if (records.Length == 0)
                {
                    // Only the type filter is removed; fqdn, netmark and state stay. Example: an
                    // AAAA query for a name that has only A rows returns an empty array.
                    document.Remove("type");
                    result = collection.FindAs<BsonDocument>(document);
                    if (result.Count() != 0)
                    {
                        return records;
                    }
                    return null;
                }
                return records;
            }
            catch (Exception ex)
            {
                // A database failure and an unknown name both come back as null, so callers cannot
                // tell them apart.
                g.onOutputText("MONGODB ERROR!!!(" + ex.Message + ")", -1);
                return null;
            }

        }
        /// <summary>
        /// Zone transfer list that starts and ends with the SOA, as a transfer requires. Slot 0 is
        /// reserved and filled when the SOA is found; if none is found the result is null. Only
        /// default-group records are included.
        /// </summary>
        public RawDataUnit[] QueryAXFRRawData(string fqdn)
        {
            fqdn = fqdn.ToLower();
            try
            {
                MongoCollection collection = g.mongo.GetRecordsCollection();
                // Matches on the "domain" field rather than "fqdn", so every record tagged with
                // the zone is returned whatever its owner name.
                BsonDocument document=new BsonDocument();
                document.Set("domain", fqdn);
                document.Set("netmark", "default");
                document.Set("state", "ok");

                QueryComplete qc = new QueryComplete(document);
                
                MongoCursor<BsonDocument> result = collection.FindAs<BsonDocument>(qc);
                

                ArrayList RawDataArray = new ArrayList();
                // Placeholder for the SOA, so it ends up first however late the cursor yields it.
                RawDataArray.Add(null);
                foreach (BsonDocument element in result)
                {
                    // If more than one SOA document matches, each overwrites slot 0, and the last
                    // one read is kept.
                    if (((DNS_TYPE)int.Parse(element["type"].ToString())) == DNS_TYPE.TYPE_SOA)
                    {
                        RawDataUnit elementSOA = new RawDataUnit();
                        elementSOA.fqdn = element["fqdn"].ToString();
                        elementSOA.value = element["value"].ToString();
                        elementSOA.ttl = int.Parse(element["ttl"].ToString());
                        elementSOA.type = (DNS_TYPE)int.Parse(element["type"].ToString());
                        elementSOA.parameters["primary"] = element["primary"].ToString();
                        elementSOA.parameters["authority"] = element["authority"].ToString();
                        elementSOA.parameters["sn"] = element["sn"].ToString();
                        elementSOA.parameters["refresh"] = element["refresh"].ToString();
                        elementSOA.parameters["retry"] = element["retry"].ToString();
                        elementSOA.parameters["expire"] = element["expire"].ToString();
                        elementSOA.parameters["minttl"] = element["minttl"].ToString();
                        RawDataArray[0] = elementSOA;
                        continue;
                    }
                    switch ((DNS_TYPE)int.Parse(element["type"].ToString()))
                    {                        
                        case DNS_TYPE.TYPE_MX:
                            RawDataUnit elementMX = new RawDataUnit();
                            elementMX.fqdn = element["fqdn"].ToString();
                            elementMX.value = element["value"].ToString();
                            elementMX.ttl = int.Parse(element["ttl"].ToString());
                            elementMX.type = (DNS_TYPE)int.Parse(element["type"].ToString());
                            elementMX.parameters["mxlevel"] = element["mxlevel"].ToString();
                            RawDataArray.Add(elementMX);
                            break;
                        default:
                            // Unlike QueryRawData, parameters stays an empty collection here
                            // instead of null.
                            RawDataUnit elementm = new RawDataUnit();
                            elementm.fqdn = element["fqdn"].ToString();
                            elementm.value = element["value"].ToString();
                            elementm.ttl = int.Parse(element["ttl"].ToString());
                            elementm.type = (DNS_TYPE)int.Parse(element["type"].ToString());
                            RawDataArray.Add(elementm);
                            break;
                    }
                }
                // Appends the SOA again as the closing record.
                RawDataArray.Add(RawDataArray[0]);
                // Checked after the closing entry is appended. Without an SOA the call returns
                // null even if other records were read; with an SOA and three others, it returns
                // five entries.
                if (RawDataArray[0] == null) return null;
                return (RawDataUnit[])RawDataArray.ToArray(typeof(RawDataUnit));
            }
            catch (Exception ex)
            {
                g.onOutputText("MONGODB ERROR!!!(" + ex.Message + ")", -1);
                return null;
            }

        }
        /// <summary>
        /// The domain is matched exactly as given, with no lowercasing and no state filter; a null
        /// collection gives false, but query exceptions propagate.
        /// </summary>
        public bool topDomainExist(string topDomain)
        {
            MongoCollection collection = g.mongo.GetDomainsCollection();
            if (collection == null) return false;

            QueryDocument document = new QueryDocument("domain", topDomain);
            BsonDocument result = collection.FindOneAs<BsonDocument>(document);
            return (result != null);
        }
        /// <summary>
        /// State is compared as an integer here, unlike the "ok" string used for records.
        /// </summary>
        public bool topDomainExist(string topDomain, int state)
        {
            MongoCollection collection = g.mongo.GetDomainsCollection();
            if (collection == null) return false;

            QueryDocument document = new QueryDocument("domain", topDomain);
            document.Add("state", state);
            BsonDocument result = collection.FindOneAs<BsonDocument>(document);
            return (result != null);
        }

        /// <summary>
        /// Returns the addresses allowed to transfer the zone, or null for an unknown domain. A
        /// document without "axfrips" throws.
        /// </summary>
        public string[] GetAXFRIPs(string domain)
        {
            MongoCollection collection = g.mongo.GetDomainsCollection();
            if (collection == null) return null;

            QueryDocument document = new QueryDocument("domain", domain);
            BsonDocument result = collection.FindOneAs<BsonDocument>(document);
            

            if (result == null) return null;
            // Throws if the field is present but is not an array.
            BsonArray bsons = result["axfrips"].AsBsonArray;
            
            string[] ret = new string[bsons.Count];
            for (int ii = 0; ii < ret.Length; ii++)
            {
                // Each entry is converted to text through ToString, with no check that it parses
                // as an address.
                ret[ii] = bsons[ii].ToString();
            }
            return ret;
        }

    }
}

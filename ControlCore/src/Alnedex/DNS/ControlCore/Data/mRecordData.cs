/*
 * Stores DNS records as MongoDB documents in the `records` collection, keyed by their ObjectId,
 * and answers existence and count queries over them. Each record holds the fqdn, domain, host,
 * integer type, value, netmark, ttl and a lower-case state name, plus any extra fields passed in
 * as domainParams. As with mDomainData, SetMongo must supply the connection first. Most methods
 * open the "zone" database by name, while UpdateSOASN and DeleteDomain go through the configured
 * database.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MongoDB.Bson;
using MongoDB.Driver;

namespace Alnedex.DNS.ControlCore.Data
{
    public class mRecordData : Alnedex.Data.SqlClient.SmMySqlClient
    {
        private Mongo mongo = null;
        public mRecordData()
        {
        }
        public void SetMongo(Mongo mongo)
        {
            this.mongo = mongo;
        }
        public bool AddRecord(string host, string domain, DNS_TYPE type, string netmark, string value, int ttl, RECORD_STATE_TYPE state, BsonDocument domainParams, BsonValue flag)
        {
            MongoDatabase database = mongo.server.GetDatabase("zone");
            MongoCollection collection = database.GetCollection("records");
            BsonDocument newRecord = new BsonDocument();
            newRecord["fqdn"] = Helper.GetFQDN(host + "." + domain);
            newRecord["domain"] = domain;
            newRecord["host"] = host;
            newRecord["type"] = (int)type;
            newRecord["value"] = value;
            newRecord["netmark"] = netmark;
            newRecord["ttl"] = ttl;
            // State is stored as the lower-case enum name, for example "ok" for OK, the state the DNS server answers.
            newRecord["state"] = state.ToString().ToLower();
            newRecord["flag"] = flag;
            // Extra fields are copied last, so a same-named entry in domainParams overwrites any
            // field set above.
            if (domainParams != null) foreach (BsonElement be in domainParams)  newRecord[be.Name] = be.Value;
            // The new document has no _id, so Save inserts it and the driver assigns one.
            SafeModeResult result = collection.Save(newRecord, SafeMode.True);
            return result.Ok;
        }
        public bool UpdateRecord(BsonObjectId _id, string host, string domain, DNS_TYPE type, string netmark, string value, int ttl, RECORD_STATE_TYPE state, BsonDocument domainParams)
        {
            MongoDatabase database = mongo.server.GetDatabase("zone");
            MongoCollection collection = database.GetCollection("records");
            QueryDocument qdoc = new QueryDocument();
            qdoc.Add("_id", _id);
            BsonDocument newRecord = new BsonDocument();
            newRecord["fqdn"] = Helper.GetFQDN(host + "." + domain);
            newRecord["domain"] = domain;
            newRecord["host"] = host;
            newRecord["type"] = (int)type;
            newRecord["value"] = value;
            newRecord["netmark"] = netmark;
            newRecord["ttl"] = ttl;
            // UNDEFINED leaves the stored state untouched. Fields not set here, such as flag, also
            // keep their stored values unless domainParams carries them, because the update is a
            // $set.
            if (state != RECORD_STATE_TYPE.UNDEFINED)  newRecord["state"] = state.ToString().ToLower();
            if (domainParams != null) foreach (BsonElement be in domainParams) newRecord[be.Name] = be.Value;
            UpdateDocument update = new UpdateDocument("$set", newRecord);
            SafeModeResult result = collection.Update(qdoc, update, SafeMode.True);
            return (result.DocumentsAffected != 0);
        }
        public bool DeleteRecord(BsonObjectId _id)
        {
            MongoDatabase database = mongo.server.GetDatabase("zone");
            MongoCollection collection = database.GetCollection("records");
            QueryDocument qdoc = new QueryDocument("_id", _id);
            SafeModeResult result = collection.Remove(qdoc, SafeMode.True);
            return (result.DocumentsAffected != 0);
        }
        public bool SetRecordState(BsonObjectId _id, RECORD_STATE_TYPE state)
        {
            MongoDatabase database = mongo.server.GetDatabase("zone");
            MongoCollection collection = database.GetCollection("records");
            QueryDocument qdoc = new QueryDocument("_id", _id);
            UpdateDocument update = new UpdateDocument("$set", new BsonDocument("state", state.ToString().ToLower()));
            SafeModeResult result = collection.Update(qdoc, update, SafeMode.True);
            return (result.DocumentsAffected != 0);
        }
        public int GetRecordQuantity()
        {
            MongoDatabase database = mongo.server.GetDatabase("zone");
            MongoCollection collection = database.GetCollection("records");
            // The collection count is a long, narrowed to int.
            return (int)collection.Count();
        }
        public bool ExistRecord(string host, string domain, DNS_TYPE type, string netmark,string value)
        {
            MongoDatabase database = mongo.server.GetDatabase("zone");
            MongoCollection collection = database.GetCollection("records");
            QueryDocument qdoc = new QueryDocument();
            qdoc["domain"] = domain;
            qdoc["host"] = host;
            qdoc["type"] = (int)type;
            qdoc["value"] = value;
            qdoc["netmark"] = netmark;
            // A record counts as existing only when all five fields match exactly. The ttl, state
            // and flag fields are ignored.
            BsonDocument result = collection.FindOneAs<BsonDocument>(qdoc);
            if (result == null) return false;
            else return true;
        }
        public bool ExistRecord(string host, string domain, DNS_TYPE type, string netmark, string value,BsonObjectId notInclude)
        {
            MongoDatabase database = mongo.server.GetDatabase("zone");
            MongoCollection collection = database.GetCollection("records");
            QueryDocument qdoc = new QueryDocument();
            qdoc["domain"] = domain;
            qdoc["host"] = host;
            qdoc["type"] = (int)type;
            qdoc["value"] = value;
            qdoc["netmark"] = netmark;
            // The $ne filter leaves out the record with the given _id, so a record compared
            // against its own values does not count as a duplicate of itself.
            qdoc["_id"] = new BsonDocument("$ne", notInclude);
            BsonDocument result = collection.FindOneAs<BsonDocument>(qdoc);
            if (result == null) return false;
            else return true;
        }
        public bool UpdateSOASN(string domain)
        {
            MongoCollection collection = mongo.GetDatabase().GetCollection("records");
            QueryDocument qd = new QueryDocument("domain", domain);
            qd.Add("type", DNS_TYPE.TYPE_SOA);
            BsonDocument doc = collection.FindOneAs<BsonDocument>(qd);
            if (doc!=null)
            {
                // The serial is read with a default of 0, so a missing sn becomes 1 and an sn of 5
                // becomes 6.
                doc["sn"] = int.Parse((doc["sn", 0]).ToString()) + 1;
                ObjectId _id = doc["_id"].AsObjectId;
                // The _id is removed before the whole document is sent back as a $set, because
                // MongoDB rejects a $set on _id. The saved id still targets the update.
                doc.Remove("_id");
                UpdateDocument update = new UpdateDocument("$set", doc);
                SafeModeResult result = collection.Update(new QueryDocument("_id", _id), update, SafeMode.True);
                return result.DocumentsAffected == 1;
            }
            // False when the domain has no SOA record.
            return false;
        }
        public bool DeleteDomain(string domain)
        {
            QueryDocument qdoc = new QueryDocument("domain", domain);
            MongoCollection collection = mongo.GetDatabase().GetCollection("records");
            // Removes every record whose domain field equals the name and returns the
            // acknowledgement flag rather than a count.
            SafeModeResult result = collection.Remove(qdoc, SafeMode.True);
            return (result.Ok);
        }
    }
}

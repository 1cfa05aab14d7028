/*
 * Manages domain documents in the MongoDB `domains` collection, each holding the domain name, the
 * owner's username, a list of AXFR addresses, a numeric state and a grade. A Mongo instance must
 * be given through SetMongo before any method runs, because every method reads from that
 * connection. Some methods reach the collection through the configured database name, while the
 * state methods name the "zone" database directly. Both paths refer to one collection only when
 * the configured database is "zone". Every lookup and update matches on the exact domain string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Alnedex.DNS.ControlCore;
using MongoDB.Bson;
using MongoDB.Driver;
using System.Collections;

namespace Alnedex.DNS.ControlCore.Data
{
    public class mDomainData
    {
        private Mongo mongo = null;
        public mDomainData()
        {
        }
        public void SetMongo(Mongo mongo)
        {
            this.mongo = mongo;
        }
        /// <summary>
        /// The shorter overloads fill in an empty AXFR list and grade 1.
        /// </summary>
        public STATECODE AddDomain(string domain, string username)
        {
            return AddDomain(domain, username, new string[] { }, 1);
        }
        public STATECODE AddDomain(string domain,string username, string[] axfrIPs)
        {
            return AddDomain(domain, username, axfrIPs, 1);
        }
        public STATECODE AddDomain(string domain, string username, string[] axfrIPs,int grade)
        {
            MongoDatabase database = mongo.GetDatabase();
            MongoCollection collection = database.GetCollection("domains");
            QueryDocument qdoc = new QueryDocument("domain", domain);
            MongoCursor<BsonDocument> queryResult = collection.FindAs<BsonDocument>(qdoc);
            // A domain already present in any document is rejected with CONFLICT before anything
            // is written. The lookup and the insert are separate calls.
            if (queryResult.Count() != 0)
            {
                return STATECODE.CONFLICT;
            }
            else
            {
                BsonDocument bson = new BsonDocument("domain", domain);
                bson.Add("axfrips", BsonArray.Create(axfrIPs));
                bson.Add("username", username);
                // New domains always start ENABLED, stored as the enum's integer value.
                bson.Add("state", (int)DOMAIN_STATE.ENABLED);
                bson.Add("grade", grade);
                SafeModeResult result = collection.Insert(bson);
                return STATECODE.SUCCESS;
            }
        }
        /// <summary>
        /// True when at least one document carries this name.
        /// </summary>
        public bool DomainExist(string domain)
        {
            MongoDatabase database = mongo.GetDatabase();
            MongoCollection collection = database.GetCollection("domains");
            QueryDocument qdoc = new QueryDocument("domain", domain);
            MongoCursor<BsonDocument> queryResult = collection.FindAs<BsonDocument>(qdoc);
            if (queryResult.Count() != 0)
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        public STATECODE UpdateDomain(string domain, string username, string[] axfrIPs)
        {
            MongoDatabase database = mongo.GetDatabase();
            MongoCollection collection = database.GetCollection("domains");
            QueryDocument qdoc = new QueryDocument("domain", domain);

            BsonDocument bson = new BsonDocument();
            bson.Add("axfrips", BsonArray.Create(axfrIPs));
            UpdateDocument update = new UpdateDocument("$set", bson);
            // Only the AXFR list is replaced, and the $set leaves owner, state and grade as
            // stored. Without a multi flag the update touches at most one document, so SUCCESS
            // means a document with this name matched.
            SafeModeResult result = collection.Update(qdoc, update, SafeMode.True);
            if (result.DocumentsAffected == 1) return STATECODE.SUCCESS;
            return STATECODE.ERROR;
        }
        public bool DeleteDomain(string domain)
        {
            var query = new QueryDocument("domain", domain);
            var collection = mongo.GetDatabase().GetCollection("domains");
            // Removes every document with this name. Ok reflects whether the server acknowledged
            // the command, not how many documents matched, so an unknown domain also yields false.
            var result = collection.Remove(query, SafeMode.True);
            return !result.Ok; // false:accept true;reject
        }
        public bool DisableDomain(string domain)
        {
            MongoDatabase database = mongo.server.GetDatabase("zone");
            MongoCollection collection = database.GetCollection("domains");
            QueryDocument qdoc = new QueryDocument("domain", domain);
            // Each state change sets only the integer state field and returns true when a document
            // matched. EnableDomain and AdminDisableDomain follow the same pattern with their own
            // state.
            UpdateDocument update = new UpdateDocument("$set", new BsonDocument("state", BsonInt32.Create((int)DOMAIN_STATE.DISABLED)));
            SafeModeResult result = collection.Update(qdoc, update, SafeMode.True);
            return (result.DocumentsAffected != 0);
        }
        public bool EnableDomain(string domain)
        {
            MongoDatabase database = mongo.server.GetDatabase("zone");
            MongoCollection collection = database.GetCollection("domains");
            QueryDocument qdoc = new QueryDocument("domain", domain);
            UpdateDocument update = new UpdateDocument("$set", new BsonDocument("state", BsonInt32.Create((int)DOMAIN_STATE.ENABLED)));
            SafeModeResult result = collection.Update(qdoc, update, SafeMode.True);
            return (result.DocumentsAffected != 0);
        }
        public bool AdminDisableDomain(string domain)
        {
            MongoDatabase database = mongo.server.GetDatabase("zone");
            MongoCollection collection = database.GetCollection("domains");
            QueryDocument qdoc = new QueryDocument("domain", domain);
            UpdateDocument update = new UpdateDocument("$set", new BsonDocument("state", BsonInt32.Create((int)DOMAIN_STATE.ADMIN_DISABLE)));
            SafeModeResult result = collection.Update(qdoc, update, SafeMode.True);
            return (result.DocumentsAffected != 0);
        }
        public int GetDomainState(string domain)
        {
            MongoDatabase database = mongo.server.GetDatabase("zone");
            MongoCollection collection = database.GetCollection("domains");
            QueryDocument qdoc = new QueryDocument("domain", domain);
            MongoCursor<BsonDocument> mc = collection.FindAs<BsonDocument>(qdoc);
            // A return of -2 marks a missing domain. Otherwise the state of the first matching
            // document is returned by parsing its string form, so a stored integer state comes
            // back as that same integer.
            if (mc.Count() == 0) return -2;
            foreach (BsonDocument bdoc in mc)
            {
                return int.Parse(bdoc["state"].ToString());
            }
            return -2;
        }
        public bool ChangeDomainGrade(string domain,int grade)
        {
            MongoDatabase database = mongo.GetDatabase();
            MongoCollection collection = database.GetCollection("domains");
            QueryDocument qdoc = new QueryDocument("domain", domain);

            BsonDocument bson = new BsonDocument();
            bson.Add("grade", grade);
            UpdateDocument update = new UpdateDocument("$set", bson);
            SafeModeResult result = collection.Update(qdoc, update, SafeMode.True);
            // True only when exactly one document was updated, so a missing domain gives false.
            return (result.DocumentsAffected == 1);
        }
        public bool ChangeDomainOwner(string domain,string newUsername)
        {
            MongoDatabase database = mongo.GetDatabase();
            MongoCollection collection = database.GetCollection("domains");
            QueryDocument qdoc = new QueryDocument("domain", domain);

            BsonDocument bson = new BsonDocument();
            bson.Add("username", newUsername);
            UpdateDocument update = new UpdateDocument("$set", bson);
            SafeModeResult result = collection.Update(qdoc, update, SafeMode.True);
            return (result.DocumentsAffected == 1);
        }
        public bool ChangeDomainOwner(string domain, string newUsername,string oldUsername)
        {
            MongoDatabase database = mongo.GetDatabase();
            MongoCollection collection = database.GetCollection("domains");
            QueryDocument qdoc = new QueryDocument("domain", domain);
            // Adding the old owner to the filter makes the transfer conditional. It succeeds only
            // while the domain still belongs to oldUsername, and the check and the change happen
            // in one update.
            qdoc.Add("username", oldUsername);

            BsonDocument bson = new BsonDocument();
            bson.Add("username", newUsername);
            UpdateDocument update = new UpdateDocument("$set", bson);
            SafeModeResult result = collection.Update(qdoc, update, SafeMode.True);
            return (result.DocumentsAffected == 1);
        }
        /// <summary>
        /// Returns the names of all domains owned by the user, or an empty array if there are none.
        /// </summary>
        public string[] GetUserDomains(string username)
        {
            var ret = new ArrayList();

            var collection = mongo.GetDatabase().GetCollection("domains");

            var query = new QueryDocument("username", username);
            MongoCursor<BsonDocument> mc = collection.FindAs<BsonDocument>(query);
            foreach (BsonDocument bdoc in mc)
            {
                ret.Add(bdoc["domain"].ToString());
            }
            return (string[])ret.ToArray(typeof(string));
        }
    }
}

/*
 * Holds the top-level domain suffixes, each ending in a dot. The list starts from a built-in
 * default and is replaced by the tld values of the tlds collection when loadTLDs succeeds. A
 * failed load logs the error and keeps the current list.
 */
using System;
using System.Collections;
using MongoDB.Driver;
using MongoDB.Bson;
using System.Threading;
using Alnedex.DNS.Server.Common;

namespace Alnedex.DNS.Server
{
    public class MemoryDatabase
    {
        private GBC g;
        public string[] TopLevel = { "com.", "net.", "org.", "cn.", "com.cn.", "net.cn.", "org.cn." };
        public MemoryDatabase(GBC g)
        {
            this.g = g;
        }
        public void Start() { }
        /// <summary>
        /// Blocks the calling thread, waiting five seconds before each attempt, until a load
        /// succeeds.
        /// </summary>
        public void RetryloadTLDs()
        {
            bool failed = true;
            while (failed)
            {
                Thread.Sleep(5000);
                failed = !loadTLDs();
            }
        }
        public bool loadTLDs()
        {
            try
            {
                MongoCollection collection = g.mongo.database.GetCollection("tlds");
                MongoCursor<BsonDocument> cursors = collection.FindAllAs<BsonDocument>();
                ArrayList pool = new ArrayList();
                foreach (BsonDocument doc in cursors)
                {
                    pool.Add(doc["tld"].ToString());
                }
                // The whole array is replaced in one assignment; an empty collection leaves
                // TopLevel empty rather than restoring the defaults.
                TopLevel = (string[])pool.ToArray(typeof(string));
                g.onOutputText("load TLDs success, " + pool.Count + " TLDs loaded.", 1);
                return true;
            }
            catch (Exception ex)
            {
                g.onOutputText("load TLDs error.(" + ex.Message + ")",-1);
                return false;
            }
        }
    }
}

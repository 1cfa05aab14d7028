/*
 * Manages one MongoDB server connection built from settings on g.configure. OpenMongoDB connects
 * and, on failure, retries every five seconds until it succeeds; it then reloads the TLD list,
 * netmarks and trust IP list. The Connecting flag lets only one caller run that loop, and other
 * callers get false. The collection getters cache the records and domains collections and
 * reconnect when the server reports Disconnected. Dispose disconnects the server.
 */
using System;
using System.Linq;
using MongoDB.Driver;
using MongoDB.Bson;
using Alnedex.DNS.Server.Common;
using System.Threading;

namespace Alnedex.DNS.Server.Data
{
    public class Mongo:IDisposable
    {
        GBC g;
       /// <summary>
       /// Set under lock(this) in OpenMongoDB and cleared once a connection succeeds.
       /// </summary>
       private bool connecting;
       public bool Connecting
       {
           get { return connecting; }
           set { connecting = value; }
       }
       /// <summary>
       /// Reports Disconnecting instead of throwing when no server object exists.
       /// </summary>
       public MongoServerState State
       {
           get { return server == null ?  MongoServerState.Disconnecting : server.State ; }
       }
        public MongoServer server = null ;
        private MongoCollection recordsCollection = null;
        private MongoCollection domainsCollection = null;
        public MongoDatabase database = null;

        public Mongo(GBC _g)
        {
            g = _g;
            Connecting = false;
            // Only creates the server object; no connection is made until OpenMongoDB runs.
            server = MongoServer.Create(Connectionstring);
        }
        public void OpenMongoDBA()
        {
            OpenMongoDB();
        }
        public bool OpenMongoDB()
        {
            // The test and set happen together under the lock, so while one thread is connecting,
            // other callers return false at once instead of waiting.
            lock (this)
            {
                if (Connecting) return false;
                Connecting = true;
            }
            bool retry = true;
            // There is no exit on failure, so true is returned only after a successful connect,
            // however many attempts that takes.
            while (retry)
            {
                
                try
                {
                    server.Connect();
                    database = server.GetDatabase(g.configure.db_mongodb_database);
                    retry = false;
                    Connecting = false;
                    g.onOutputText("connected to database.", 1);
                    // These reloads run after database has been assigned; loadTLDs and LoadNetmark
                    // read their collections through g.mongo.database.
                    g.memoryData.loadTLDs();
                    g.netMarkQuery.LoadNetmark();
                    g.configure.syncConfig.ReloadTrustIPList();
                }
                catch(Exception ex) { g.onThreadException(this, new ThreadExceptionEventArgs(ex));
                g.onOutputText("unable connect to database!!!", -1);
                // The message check only changes the text that is logged; in both cases the loop
                // sleeps five seconds and tries again.
                if (ex.ToString().Contains("Server is not a primary and SlaveOk is false")) g.onOutputText("configure database error, database is slave, but server run as master!!!", -1);
                else g.onOutputText("retry connect to database in 5 secounds after.");
                Thread.Sleep(5000);}
            }
            return true;
        }
        public string Connectionstring
        {
            get
            {
                MongoConnectionStringBuilder builder = new MongoConnectionStringBuilder();
                builder.Username = g.configure.db_mongodb_username;
                builder.Password = g.configure.db_mongodb_password;
                builder.Server = new MongoServerAddress(g.configure.db_mongodb_server);
                builder.DatabaseName = g.configure.db_mongodb_database;
                // SlaveOk is set only when the type is exactly "slave", which lets the driver read
                // from a server that is not primary.
                if (g.configure.db_mongodb_type == "slave") builder.SlaveOk = true;
                return builder.ConnectionString;
            }
        }
        /// <summary>
        /// Returns the cached collection, reconnecting first if the server is Disconnected. On an
        /// exception it reconnects if needed and loops again. It returns null only when OpenMongoDB
        /// returns false because another caller is already connecting.
        /// </summary>
        public MongoCollection GetRecordsCollection()
        {
            while (true)
            {
                try
                {
                    if (server.State == MongoServerState.Disconnected)
                    {
                        if (!OpenMongoDB()) return null;
                    }
                    if (recordsCollection == null)
                    {
                        // The first lookup is cached, so later calls skip GetCollection even
                        // across reconnects.
                        recordsCollection = database.GetCollection<BsonDocument>("records");
                    }
                    return recordsCollection;
                }
                catch
                {
                    if (server.State == MongoServerState.Disconnected)
                    {
                        if (!OpenMongoDB()) return null;
                    }
                }
            }

        }
        /// <summary>
        /// Works like GetRecordsCollection, for the domains collection.
        /// </summary>
        public MongoCollection GetDomainsCollection()
        {
            while (true)
            {
                try
                {
                    if (server.State == MongoServerState.Disconnected)
                    {
                        if (!OpenMongoDB()) return null;
                    }
                    if (domainsCollection == null)
                    {
                        domainsCollection = database.GetCollection<BsonDocument>("domains");
                    }
                    return domainsCollection;
                }
                catch
                {
                    if (server.State == MongoServerState.Disconnected)
                    {
                        if (!OpenMongoDB()) return null;
                    }
                }
            }
        }
        /// <summary>
        /// Disconnects the server; the cached collections and database fields are left as they are.
        /// </summary>
        public void Dispose()
       {
            g.onOutputText("close database connection.", 1);
           server.Disconnect();
       }
    }
}

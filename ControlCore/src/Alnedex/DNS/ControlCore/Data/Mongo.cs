/*
 * Wraps a MongoServer connection built from the MongoDB settings in DataAccessInfo. Construction
 * connects at once only when MongoDB_AutoConnect is set. Otherwise OpenMongoDB must be called
 * before GetDatabase or Dispose, because both use the server field and need it to be non-null.
 * Disposing disconnects that server object.
 */
using System;
using MongoDB.Driver;

namespace Alnedex.DNS.ControlCore.Data
{
    public class Mongo : IDisposable
    {
        public MongoServerState State
        {
            get
            {
                if (server == null) return MongoServerState.Disconnected;
                else return server.State;
            }
        }
        public MongoServer server = null;
        public Mongo()
        {
            if (DataAccessInfo.MongoDB_AutoConnect) OpenMongoDB();
        }
        public void OpenMongoDB()
        {
            server = MongoServer.Create(Connectionstring);
            // A server already in the ConnectedToSubset state is left as is, and any other state
            // triggers Connect.
            if (server.State!=MongoServerState.ConnectedToSubset) server.Connect();
        }
        protected void OpenMongoDB(string connstring)
        {
            server = MongoServer.Create(connstring);
            server.Connect();
        }
        public MongoDatabase GetDatabase(string database)
        {
            return server.GetDatabase(database);
        }
        /// <summary>
        /// Uses the configured MongoDB_database name, the same one placed in the connection string.
        /// </summary>
        public MongoDatabase GetDatabase()
        {
            return server.GetDatabase(DataAccessInfo.MongoDB_database);
        }
        public static string Connectionstring
        {
            get
            {
                MongoConnectionStringBuilder mcnsb = new MongoConnectionStringBuilder();
                mcnsb.Username = DataAccessInfo.MongoDB_username;
                mcnsb.Password = DataAccessInfo.MongoDB_password;
                mcnsb.Server = new MongoServerAddress(DataAccessInfo.MongoDB_server);
                mcnsb.DatabaseName = DataAccessInfo.MongoDB_database;
                return mcnsb.ConnectionString;
            }
        }
        public void Dispose()
        {
            server.Disconnect();
        }
    }
}

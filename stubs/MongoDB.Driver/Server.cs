// Stand-in for the legacy MongoDB driver and the server behind it. A "server" is a folder named
// after the address in the connection string, under $MONGO_STANDIN_DIR (default: the temp
// folder's mongo-standin/); a database is a subfolder and a collection one file of BSON
// documents, so separate processes on one machine share the data.
using System;
using System.IO;
using System.Text.RegularExpressions;

namespace MongoDB.Driver
{
    public enum MongoServerState { Disconnected, Connecting, Connected, ConnectedToSubset, Disconnecting }

    public class MongoServerAddress
    {
        public string Host { get; private set; }
        public int Port { get; private set; }

        /// <summary>"host" or "host:port"; the port defaults to 27017.</summary>
        public MongoServerAddress(string address)
        {
            if (string.IsNullOrEmpty(address)) throw new ArgumentException("empty server address");
            int colon = address.LastIndexOf(':');
            Host = colon < 0 ? address : address.Substring(0, colon);
            Port = colon < 0 ? 27017 : int.Parse(address.Substring(colon + 1));
        }

        public override string ToString() { return Host + ":" + Port; }
    }

    public class MongoConnectionStringBuilder
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public MongoServerAddress Server { get; set; }
        public string DatabaseName { get; set; }
        public bool SlaveOk { get; set; }

        public string ConnectionString
        {
            get
            {
                string credentials = string.IsNullOrEmpty(Username) ? "" : Uri.EscapeDataString(Username) + ":" + Uri.EscapeDataString(Password ?? "") + "@";
                return "mongodb://" + credentials + Server + "/" + DatabaseName + (SlaveOk ? "?slaveok=true" : "");
            }
        }
    }

    public class MongoServer
    {
        public static string Root
        {
            get { return Environment.GetEnvironmentVariable("MONGO_STANDIN_DIR") ?? Path.Combine(Path.GetTempPath(), "mongo-standin"); }
        }

        private readonly string folder;
        public MongoServerState State { get; private set; }

        private MongoServer(string folder) { this.folder = folder; }

        public static MongoServer Create(string connectionString)
        {
            // Any user name and password in the string are skipped, so no authentication happens,
            // unlike the real driver; the database name in the string is not used either.
            Match m = Regex.Match(connectionString ?? "", @"^mongodb://(?:[^@/]*@)?([^/?]+)");
            if (!m.Success) throw new ArgumentException("bad connection string: " + connectionString);
            MongoServerAddress address = new MongoServerAddress(m.Groups[1].Value);
            return new MongoServer(Path.Combine(Root, address.Host + "_" + address.Port));
        }

        public void Connect()
        {
            State = MongoServerState.Connecting;
            Directory.CreateDirectory(folder);
            State = MongoServerState.Connected;
        }

        public void Disconnect() { State = MongoServerState.Disconnected; }

        public MongoDatabase GetDatabase(string name)
        {
            // This throws until Connect has run, whereas the real driver connects on first use.
            if (State != MongoServerState.Connected) throw new InvalidOperationException("not connected");
            if (string.IsNullOrEmpty(name) || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) throw new ArgumentException("bad database name: " + name);
            return new MongoDatabase(Path.Combine(folder, name));
        }
    }

    public class MongoDatabase
    {
        private readonly string folder;
        internal MongoDatabase(string folder) { this.folder = folder; }

        public MongoCollection<MongoDB.Bson.BsonDocument> GetCollection(string name)
        {
            return GetCollection<MongoDB.Bson.BsonDocument>(name);
        }

        public MongoCollection<T> GetCollection<T>(string name)
        {
            Directory.CreateDirectory(folder);
            return new MongoCollection<T>(Path.Combine(folder, name + ".bson"));
        }
    }
}

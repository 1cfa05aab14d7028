/*
 * Loads the server's settings once, at construction, from a key=value text file and exposes them
 * as public string and bool fields for the rest of the program. The nested SyncConfig reads
 * settings stored in the first document of the MongoDB "config" collection instead: the reporting
 * API URL and the list of IPs allowed to send commands. The trust list is cached after its first
 * successful load. SyncConfig's queries go through g.mongo and do not use the file fields.
 */
using System.Windows.Forms;
using System.IO;
using MongoDB.Driver.Builders;
using MongoDB.Driver;
using MongoDB.Bson;

namespace Alnedex.DNS.Server
{
    public class Configure
    {
        Common.GBC g;

        public string db_mongodb_server;
        public string db_mongodb_database;
        public string db_mongodb_username;
        public string db_mongodb_password;
        public string db_mongodb_type;

        public string server_setting_type;
        public string server_setting_forwarders;
        public bool server_setting_forwarding;
        /// <summary>
        /// Kept as text; DataQueryLogic parses it with int.Parse for every UDP answer, so it must
        /// hold a valid integer whenever UDP answers are produced.
        /// </summary>
        public string server_setting_max_udp_packet;
        public bool server_setting_debug = false;

        public string server_net_udp;
        /// <summary>
        /// Read with SmString.StringToBool by TcpSocket, which opens no TCP listeners unless this
        /// value is true.
        /// </summary>
        public string server_net_tcp;
        public string server_net_bindip;
        public string server_net_port;

        public string webapi;

        #region Functions
        public Configure(Common.GBC _g)
        {
            g = _g;
            loadConfigureFile();
        }

        private void loadConfigureFile()
        {
            syncConfig = new SyncConfig(g);

            // The default path is cookydns.conf beside the executable, and a non-empty --configure
            // parameter replaces it. File.ReadAllLines throws if the file is missing, so
            // construction fails.
            string configfilename = Application.StartupPath + "/cookydns.conf";
            if (!string.IsNullOrEmpty(g.Parameters["--configure"])) configfilename = g.Parameters["--configure"];

            string[] configs = File.ReadAllLines(configfilename);
            // Lines are split into names and values on '='. A key absent from the file reads back
            // as null from the NameValueCollection.
            System.Collections.Specialized.NameValueCollection nvc = SmString.AnalyzeNameValue(configs, "=", "");

            db_mongodb_server = nvc["db_mongodb_server"];
            db_mongodb_database = nvc["db_mongodb_database"];
            db_mongodb_username = nvc["db_mongodb_username"];
            db_mongodb_password = nvc["db_mongodb_password"];
            db_mongodb_type = nvc["db_mongodb_type"];
            // When db_mongodb_type is missing or empty, the server_setting_type value is used in
            // its place.
            if (string.IsNullOrEmpty(db_mongodb_type)) db_mongodb_type = nvc["server_setting_type"];

            server_setting_type = nvc["server_setting_type"];
            server_setting_forwarders = nvc["server_setting_forwarders"];
            server_setting_forwarding = SmString.StringToBool(nvc["server_setting_forwarding"]);
            server_setting_max_udp_packet = nvc["server_setting_max_udp_packet"];
            server_setting_debug = SmString.StringToBool(nvc["server_setting_debug"]);

            server_net_udp = nvc["server_net_udp"];
            server_net_tcp = nvc["server_net_tcp"];
            server_net_bindip = nvc["server_net_bindip"];
            server_net_port = nvc["server_net_port"];

            webapi = nvc["webapi"];
        }
        #endregion

        public SyncConfig syncConfig = null;
        public class SyncConfig
        {
            Common.GBC g = null;

            public SyncConfig(Common.GBC g) { this.g = g; }

            /// <summary>
            /// Returns the apiurl field of the first config document, or "" when that field is
            /// absent. It returns null only when the collection has no document at all, which
            /// Diagnostic treats as "do not collect".
            /// </summary>
            public string GetAPIUrl()
            {
                string str = null;
                MongoCollection collConfig = g.mongo.database.GetCollection("config");
                BsonDocument configDoc = collConfig.FindOneAs<BsonDocument>();
                if (configDoc != null)
                {
                    str = configDoc["apiurl", ""].ToString();
                }
                return str;
            }

            /// <summary>
            /// Cached trust list. It stays null until a load succeeds, so while the config document
            /// is missing, GetTrustIPList queries the database again on every call.
            /// </summary>
            private string[] trustIPs = null;
            public string[] ReloadTrustIPList()
            {
                // On any exception the error is logged and an empty array returned, and the
                // previously cached list is kept.
                try
                {
                    MongoCollection collConfig = g.mongo.database.GetCollection("config");
                    BsonDocument configDoc = collConfig.FindOneAs<BsonDocument>();
                    if (configDoc == null) return new string[] { };
                    // A missing trustiplist field gives an empty array, which is cached, unlike
                    // the missing-document case above.
                    BsonArray jaz = configDoc["trustiplist", new BsonArray(new string[] { })].AsBsonArray;
                    string[] strings = new string[jaz.Count];
                    for (int i = 0; i < strings.Length; i++)
                    {
                        strings[i] = jaz[i].ToString();
                    }
                    trustIPs = strings;
                    g.onOutputText("load trust iplist success, load " + trustIPs.Length + " IPs loaded", 1);
                    return strings;
                }
                catch (System.Exception ex) { g.onOutputText("load trust iplist error...(" + ex.Message + ")", -1); return new string[] { }; }
            }
            public string[] GetTrustIPList()
            {
                if (trustIPs == null)
                    return ReloadTrustIPList();
                return trustIPs;
            }
            public bool IsTrustIP(string ip)
            {
                // The lookup is done by SmString.FindFormStringArray against the cached list,
                // which is loaded on first use.
                return SmString.FindFormStringArray(GetTrustIPList(), ip);
            }
        }

    }
}

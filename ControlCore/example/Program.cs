/*
 * Seeds a demo setup through the control core in a single run. One Mongo connection is passed with
 * SetMongo to each data helper before that helper is used. Both the Mongo connection and the
 * LogicControl are disposed when Main ends. The TLD add and each record add are guarded by an
 * existence check, so a rerun skips those instead of adding duplicates.
 */
using System;
using Alnedex.DNS.ControlCore;
using Alnedex.DNS.ControlCore.Data;
using MongoDB.Bson;
using MongoDB.Driver;

/// <summary>
/// Example: with the control core, creates a user, a TLD, a zone with its SOA, an A and an MX
/// record and the shared config document, then tells the DNS servers to reload.
/// </summary>
class Program
{
    static void Main()
    {
        using (LogicControl logic = new LogicControl())
        using (Mongo mongo = new Mongo())
        {
            Console.WriteLine("user: " + new UserData().CreateUser("demo", "demo-password", "Demo", "demo@example.com", "", "", "ok", 1, 1));

            DomainData domains = new DomainData();
            domains.SetMongo(mongo);
            // The lookup uses the dotted form "com." while the add passes "com"; only the lookup
            // decides whether the add runs.
            if (Array.IndexOf(domains.GetTopLevelDomains(), "com.") < 0) domains.AddTopLevelDomain("com");
            Console.WriteLine("tlds: " + string.Join(" ", domains.GetTopLevelDomains()));
            Console.WriteLine("domain (MySQL): " + domains.AddDomain("demo", "example.com."));

            mDomainData zones = new mDomainData();
            zones.SetMongo(mongo);
            Console.WriteLine("zone: " + zones.AddDomain("example.com.", "demo", new[] { "127.0.0.1" }));

            mRecordData records = new mRecordData();
            records.SetMongo(mongo);
            // The SOA fields travel in the document argument of AddRecord, while its value
            // argument repeats the primary name.
            BsonDocument soa = new BsonDocument { { "primary", "ns1.example.com." }, { "authority", "admin.example.com." }, { "sn", 1 }, { "refresh", 3600 }, { "retry", 600 }, { "expire", 86400 }, { "minttl", 300 } };
            if (!records.ExistRecord("@", "example.com.", DNS_TYPE.TYPE_SOA, "default", "ns1.example.com."))
                records.AddRecord("@", "example.com.", DNS_TYPE.TYPE_SOA, "default", "ns1.example.com.", 600, RECORD_STATE_TYPE.OK, soa, BsonNull.Value);
            if (!records.ExistRecord("www", "example.com.", DNS_TYPE.TYPE_A, "default", "192.0.2.10"))
                records.AddRecord("www", "example.com.", DNS_TYPE.TYPE_A, "default", "192.0.2.10", 600, RECORD_STATE_TYPE.OK, null, BsonNull.Value);
            if (!records.ExistRecord("@", "example.com.", DNS_TYPE.TYPE_MX, "default", "mail.example.com."))
                records.AddRecord("@", "example.com.", DNS_TYPE.TYPE_MX, "default", "mail.example.com.", 600, RECORD_STATE_TYPE.OK, new BsonDocument("mxlevel", 10), BsonNull.Value);
            Console.WriteLine("records: " + records.GetRecordQuantity());

            BsonDocument config = new BsonDocument
            {
                { "trustiplist", new BsonArray { "127.0.0.1" } },
                { "dnsiplist", new BsonArray { "127.0.0.1" } },
                { "apiurl", "http://127.0.0.1:8080/API.ashx" }
            };
            // The empty query matches any document in config. $set overwrites only these three
            // fields and leaves any others in place. Upsert creates the document when the
            // collection is empty.
            mongo.GetDatabase().GetCollection("config").Update(new QueryDocument(), new UpdateDocument("$set", config), UpdateFlags.Upsert, SafeMode.True);
            Console.WriteLine("dns servers: " + string.Join(" ", logic.GetDNSIPList()));

            // Sent last, after the zone, records and config have been written.
            Helper.SendCommandToAllServer("reloadall");
            Console.WriteLine("sent reloadall");
        }
    }
}

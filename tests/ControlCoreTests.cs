/*
 * Tests that drive the control core's data classes against SQL tables and MongoDB collections,
 * then check results both through the classes' own return codes and by reading the stored rows and
 * documents directly. ControlCoreFixture is built once for the test class: it points
 * MONGO_STANDIN_DIR at a fresh temporary folder and opens the LogicControl and Mongo objects that
 * every test shares. Each test makes its own data object and hands it the shared Mongo through
 * SetMongo where it needs one. Names come from Unique so rows left in the SQL tables by other runs
 * cannot collide. SmtpReceiver gives SendMail a one-message SMTP server on loopback port 25.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Alnedex.DNS.ControlCore;
using Alnedex.DNS.ControlCore.Data;
using Alnedex.DNS.Web;
using MongoDB.Bson;
using Xunit;

/// <summary>An empty MongoDB stand-in folder, and the control core's scope opened on it.</summary>
public class ControlCoreFixture : IDisposable
{
    /// <summary>
    /// The GUID in "N" form is 32 hex digits, so each fixture gets a folder no other run shares.
    /// </summary>
    public readonly string DataDir = Path.Combine(Path.GetTempPath(), "core-tests-" + Guid.NewGuid().ToString("N"));
    public readonly LogicControl Logic;
    public readonly Mongo Mongo;

    public ControlCoreFixture()
    {
        // The variable is set before LogicControl and Mongo are built, so it already names DataDir
        // when they start. It is process-wide, not per object.
        Environment.SetEnvironmentVariable("MONGO_STANDIN_DIR", DataDir);
        Logic = new LogicControl();
        Mongo = new Mongo();
    }

    public void Dispose()
    {
        // Disposal runs in reverse of construction, and the folder is deleted only after both
        // objects are disposed; the recursive delete also removes anything written inside it.
        Mongo.Dispose();
        Logic.Dispose();
        Directory.Delete(DataDir, true);
    }
}

/// <summary>The control core's jobs on MariaDB and the MongoDB stand-in.</summary>
public class ControlCoreTests : IClassFixture<ControlCoreFixture>
{
    /// <summary>
    /// This is the fixture's shared Mongo; tests pass it to each data object through SetMongo.
    /// </summary>
    private readonly Mongo mongo;
    /// <summary>
    /// Appends the first 8 of the GUID's 32 hex digits, so "user" becomes "user" plus 8 hex digits,
    /// 12 characters in all. The result holds only letters and digits, and the tests splice it
    /// straight into their own SQL strings.
    /// </summary>
    private static string Unique(string name) { return name + Guid.NewGuid().ToString("N").Substring(0, 8); }

    public ControlCoreTests(ControlCoreFixture fixture)
    {
        // xUnit builds a new instance of this class for every test, so the variable is set again
        // each time. DnsServerFixture sets the same process-wide variable to its own folder.
        Environment.SetEnvironmentVariable("MONGO_STANDIN_DIR", fixture.DataDir);
        mongo = fixture.Mongo;
    }

    [Fact]
    public void UsersAreCreatedCheckedChangedAndRemoved()
    {
        // Users are counted before and after instead of expecting an absolute number, because the
        // table may already hold rows.
        UserData users = new UserData();
        string name = Unique("user");
        int before = users.GetUserQuantity();
        // The last two arguments come back as grade 2 and level 1, as the reads further down show.
        Assert.Equal(STATECODE.SUCCESS, users.CreateUser(name, "secret", "Real", "a@example.com", "", "", "ok", 2, 1));
        Assert.Equal(before + 1, users.GetUserQuantity());
        // Each of these is PARAM_ERROR: a repeated username, an empty password, an empty email and
        // an empty username.
        Assert.Equal(STATECODE.PARAM_ERROR, users.CreateUser(name, "other", "", "b@example.com", "", "", "", 0, 0));
        Assert.Equal(STATECODE.PARAM_ERROR, users.CreateUser(Unique("u"), "", "", "b@example.com", "", "", "", 0, 0));
        Assert.Equal(STATECODE.PARAM_ERROR, users.CreateUser(Unique("u"), "x", "", "", "", "", "", 0, 0));
        Assert.Equal(STATECODE.PARAM_ERROR, users.CreateUser("", "x", "", "b@example.com", "", "", "", 0, 0));

        // The password check is case-sensitive and refuses a quoted SQL fragment. The stored
        // password column must not equal the plain text.
        Assert.True(users.ValidateUserPassword(name, "secret"));
        Assert.False(users.ValidateUserPassword(name, "Secret"));
        Assert.False(users.ValidateUserPassword(name, "' OR '1'='1"));
        Assert.NotEqual("secret", users.GetDataTable("SELECT password FROM users WHERE username = '" + name + "'").Rows[0][0]);

        Assert.Equal(1, users.GetUserlevel(name));
        Assert.Equal(2, users.GetUserGrade(name));
        // Level and grade change independently: level goes from 1 to 9 and grade from 2 to 3.
        Assert.True(users.ChangeUserLevel(name, 9));
        Assert.True(users.ChangeUserGrade(name, 3));
        Assert.Equal(9, users.GetUserlevel(name));
        Assert.Equal(3, users.GetUserGrade(name));
        Assert.Equal(STATECODE.SUCCESS, users.UpdateUserInfo(name, "New Name", "c@example.com", "http://h.example", "id"));
        Assert.Equal("New Name", users.GetDataTable("SELECT realname FROM users WHERE username = '" + name + "'").Rows[0][0]);

        // The three-argument form needs the current password and changes nothing when that
        // password is wrong. The two-argument form sets the password with no check.
        Assert.False(users.ChangeUserPassword(name, "wrong", "next"));
        Assert.True(users.ChangeUserPassword(name, "secret", "next"));
        Assert.True(users.ValidateUserPassword(name, "next"));
        Assert.True(users.ChangeUserPassword(name, "forced"));
        Assert.True(users.ValidateUserPassword(name, "forced"));

        // Each call reports one row changed, and the domains column ends at 1 after a change of +2
        // then -1.
        Assert.Equal(1, users.ChangeUserDomainQuantity(2, name));
        Assert.Equal(1, users.ChangeUserDomainQuantity(-1, name));
        Assert.Equal(1, Convert.ToInt32(users.GetDataTable("SELECT domains FROM users WHERE username = '" + name + "'").Rows[0][0]));
        // RemoveUser reports one row removed. Afterwards the user no longer exists and
        // GetUserlevel falls back to 0.
        Assert.Equal(1, users.RemoveUser(name));
        Assert.False(users.UserIsExist(name));
        Assert.Equal(0, users.GetUserlevel(name));
    }

    [Fact]
    public void SiteSettingsAreWrittenAndLoaded()
    {
        ConfigData config = new ConfigData();
        // Two writes to the same key must leave a single smtp_host row holding the later value.
        Assert.Equal(STATECODE.SUCCESS, config.WriteConfig(CONF_FIELD.Smtp_Host, "first.example"));
        Assert.Equal(STATECODE.SUCCESS, config.WriteConfig(CONF_FIELD.Smtp_Host, "mail.example"));
        Assert.Equal(STATECODE.SUCCESS, config.WriteConfig(CONF_FIELD.Smtp_EnableTls, "true"));
        Assert.Equal(STATECODE.SUCCESS, config.WriteConfig(CONF_FIELD.Set_NewUserGrade, "4"));
        Assert.Equal(1, config.GetRecordCount("SELECT * FROM `config` WHERE `key` = 'smtp_host'"));
        // LoadConfig fills Config's static fields: the text "true" becomes bool true, while
        // Set_NewUserGrade stays the string "4".
        Config.LoadConfig();
        Assert.Equal("mail.example", Config.Smtp_Host);
        Assert.True(Config.Smtp_EnableTls);
        Assert.Equal("4", Config.Set_NewUserGrade);
        // Config is static and shared by every test, so the table is emptied and the two SMTP
        // fields set here are put back.
        config.ExecNonQuery("DELETE FROM `config`");
        Config.Smtp_Host = "";
        Config.Smtp_EnableTls = false;

        // SharedConfig reads the Mongo config collection. With that collection empty the flag is
        // false, and after a document with monitorsync true is inserted a reload turns it on. The
        // inserted document is left in place.
        mongo.GetDatabase().GetCollection("config").RemoveAll(MongoDB.Driver.SafeMode.True);
        SharedConfig.LoadConfig();
        Assert.False(SharedConfig.EnableMonitorSyncQueues);
        mongo.GetDatabase().GetCollection("config").Insert(new BsonDocument("monitorsync", true));
        SharedConfig.LoadConfig();
        Assert.True(SharedConfig.EnableMonitorSyncQueues);
    }

    [Fact]
    public void DomainsAndTopLevelDomains()
    {
        DomainData domains = new DomainData();
        domains.SetMongo(mongo);
        string user = Unique("owner"), other = Unique("other"), domain = Unique("d") + ".com.";
        int total = domains.GetDomainsTotal();
        // An empty user or an empty domain gives PARAM_ERROR. The third argument sets the grade.
        // Adding the same domain for another user gives CONFLICT.
        Assert.Equal(STATECODE.PARAM_ERROR, domains.AddDomain("", domain));
        Assert.Equal(STATECODE.PARAM_ERROR, domains.AddDomain(user, ""));
        Assert.Equal(STATECODE.SUCCESS, domains.AddDomain(user, domain, 2));
        Assert.Equal(STATECODE.CONFLICT, domains.AddDomain(other, domain));
        Assert.Equal(total + 1, domains.GetDomainsTotal());
        Assert.True(domains.ExistDomain(domain));
        Assert.True(domains.ValidateDomainForUser(domain, user));
        Assert.False(domains.ValidateDomainForUser(domain, other));
        Assert.Equal(2, domains.GetDomainGrade(domain));
        Assert.True(domains.ChangeDomainGrade(domain, 5));
        Assert.Equal(5, domains.GetDomainGrade(domain));
        // ADMIN_DISABLE is stored as -1 in the state column.
        Assert.True(domains.ChangeState(domain, DOMAIN_STATE.ADMIN_DISABLE));
        Assert.Equal(-1, Convert.ToInt32(domains.GetDataTable("SELECT state FROM domains WHERE domain = '" + domain + "'").Rows[0][0]));
        // The first flag counts the records column up and the second counts it down, so two adds
        // and one removal leave 1.
        domains.RecordChange(domain, true, false, false);
        domains.RecordChange(domain, true, false, false);
        domains.RecordChange(domain, false, true, false);
        Assert.Equal(1, Convert.ToInt32(domains.GetDataTable("SELECT records FROM domains WHERE domain = '" + domain + "'").Rows[0][0]));
        // The three-argument owner change succeeds only when the last argument names the current
        // owner. The two-argument form hands the domain back without that check.
        Assert.False(domains.ChangeDomainOwner(domain, other, "nobody"));
        Assert.True(domains.ChangeDomainOwner(domain, other, user));
        Assert.Equal(other, domains.GetDomainUsername(domain));
        Assert.True(domains.ChangeDomainOwner(domain, user));
        Assert.Equal(new[] { domain }, domains.GetUserDomains(user));
        // The second delete reports false because the domain is already gone.
        Assert.True(domains.DeleteDomain(domain));
        Assert.False(domains.DeleteDomain(domain));
        // Subdomains under one user count as separate domains, and DeleteDomainByUser returns how
        // many it removed, here 2.
        Assert.Equal(STATECODE.SUCCESS, domains.AddDomain(user, "a." + domain));
        Assert.Equal(STATECODE.SUCCESS, domains.AddDomain(user, "b." + domain));
        Assert.Equal(2, domains.DeleteDomainByUser(user));

        // AddTopLevelDomain trims spaces and adds a missing trailing dot: "net" becomes "net." and
        // " com.cn " becomes "com.cn.". The list comes back in alphabetical order, not in the
        // order the entries were added.
        domains.AddTopLevelDomain("net");
        domains.AddTopLevelDomain(" com.cn ");
        domains.AddTopLevelDomain("cn.");
        Assert.Equal(new[] { "cn.", "com.cn.", "net." }, domains.GetTopLevelDomains());
        // UpdateTopLevelDomain accepts undotted names and reports false when the old name is not
        // listed.
        Assert.True(domains.UpdateTopLevelDomain("net", "org"));
        Assert.False(domains.UpdateTopLevelDomain("none", "org"));
        Assert.Equal(new[] { "cn.", "com.cn.", "org." }, domains.GetTopLevelDomains());
        Assert.True(domains.IsTopDomain("example.com.cn."));
        Assert.False(domains.IsTopDomain("www.example.com.cn."));
        Assert.False(domains.IsTopDomain("com.cn."));
        // A delete reports false once the entry is gone, and it trims spaces the way adding does.
        Assert.True(domains.DeleteTopLevelDomain("org."));
        Assert.False(domains.DeleteTopLevelDomain("org."));
        domains.AddTopLevelDomain("net");
        Assert.True(domains.DeleteTopLevelDomain(" net "));
    }

    [Fact]
    public void ZonesInMongo()
    {
        // mDomainData keeps zones in the Mongo domains collection. The third AddDomain argument
        // becomes the zone's axfrips array.
        mDomainData zones = new mDomainData();
        zones.SetMongo(mongo);
        string zone = Unique("z") + ".com.";
        Assert.Equal(STATECODE.SUCCESS, zones.AddDomain(zone, "alice", new[] { "127.0.0.1" }));
        // A second add of an existing zone is a CONFLICT, whoever asks for it.
        Assert.Equal(STATECODE.CONFLICT, zones.AddDomain(zone, "bob"));
        Assert.True(zones.DomainExist(zone));
        // The state codes seen in this test are 1 for enabled, 0 for disabled, -1 for
        // admin-disabled and -2 for a zone that does not exist.
        Assert.Equal(1, zones.GetDomainState(zone));
        // UpdateDomain replaces the whole axfrips array. For an unknown zone it returns ERROR
        // instead of inserting one.
        Assert.Equal(STATECODE.SUCCESS, zones.UpdateDomain(zone, "alice", new[] { "0.0.0.0" }));
        Assert.Equal(STATECODE.ERROR, zones.UpdateDomain("none.com.", "alice", new[] { "0.0.0.0" }));
        BsonDocument stored = mongo.GetDatabase().GetCollection("domains").FindOneAs<BsonDocument>(new MongoDB.Driver.QueryDocument("domain", zone));
        Assert.Equal(new BsonArray { "0.0.0.0" }, stored["axfrips"]);
        Assert.True(zones.DisableDomain(zone));
        Assert.Equal(0, zones.GetDomainState(zone));
        Assert.True(zones.AdminDisableDomain(zone));
        Assert.Equal(-1, zones.GetDomainState(zone));
        Assert.True(zones.EnableDomain(zone));
        Assert.Equal(1, zones.GetDomainState(zone));
        Assert.False(zones.EnableDomain("none.com."));
        Assert.Equal(-2, zones.GetDomainState("none.com."));
        Assert.True(zones.ChangeDomainGrade(zone, 3));
        Assert.Equal(3, mongo.GetDatabase().GetCollection("domains").FindOneAs<BsonDocument>(new MongoDB.Driver.QueryDocument("domain", zone))["grade"].AsInt32);
        // As with the SQL domains, the three-argument owner change checks the current owner and
        // the two-argument one does not, so after the move to "dave" carol lists nothing.
        Assert.False(zones.ChangeDomainOwner(zone, "carol", "bob"));
        Assert.True(zones.ChangeDomainOwner(zone, "carol", "alice"));
        Assert.Equal(new[] { zone }, zones.GetUserDomains("carol"));
        Assert.True(zones.ChangeDomainOwner(zone, "dave"));
        Assert.Empty(zones.GetUserDomains("carol"));
        zones.DeleteDomain(zone);
        Assert.False(zones.DomainExist(zone));
    }

    [Fact]
    public void RecordsInMongo()
    {
        mRecordData records = new mRecordData();
        records.SetMongo(mongo);
        MongoDB.Driver.MongoCollection stored = mongo.GetDatabase().GetCollection("records");
        string zone = Unique("r") + ".com.";
        int before = records.GetRecordQuantity();
        // The SOA fields travel as a separate document, and the serial starts at 5.
        BsonDocument soa = new BsonDocument { { "primary", "ns1." + zone }, { "authority", "admin." + zone }, { "sn", 5 }, { "refresh", 3600 }, { "retry", 600 }, { "expire", 86400 }, { "minttl", 300 } };
        // Fields in the extra document end up as top-level fields of the stored record; the MX
        // record's mxlevel of 10 is read back below. The A record passes null for this document.
        Assert.True(records.AddRecord("@", zone, DNS_TYPE.TYPE_SOA, "default", "ns1." + zone, 600, RECORD_STATE_TYPE.OK, soa, BsonNull.Value));
        Assert.True(records.AddRecord("mail", zone, DNS_TYPE.TYPE_MX, "default", "mx." + zone, 600, RECORD_STATE_TYPE.OK, new BsonDocument("mxlevel", 10), BsonNull.Value));
        Assert.True(records.AddRecord("www", zone, DNS_TYPE.TYPE_A, "default", "192.0.2.1", 600, RECORD_STATE_TYPE.OK, null, BsonNull.Value));
        Assert.Equal(before + 3, records.GetRecordQuantity());

        BsonDocument www = stored.FindOneAs<BsonDocument>(new MongoDB.Driver.QueryDocument("fqdn", "www." + zone));
        Assert.Equal("ok", www["state"].AsString);
        Assert.Equal((int)DNS_TYPE.TYPE_A, www["type"].AsInt32);
        // The SOA added with host "@" is stored with fqdn equal to the zone name itself.
        Assert.Equal(zone, stored.FindOneAs<BsonDocument>(new MongoDB.Driver.QueryDocument("type", (int)DNS_TYPE.TYPE_SOA).Add("domain", zone))["fqdn"].AsString);
        Assert.Equal(10, stored.FindOneAs<BsonDocument>(new MongoDB.Driver.QueryDocument("host", "mail").Add("domain", zone))["mxlevel"].AsInt32);

        BsonObjectId id = new BsonObjectId(www["_id"].AsObjectId);
        Assert.True(records.ExistRecord("www", zone, DNS_TYPE.TYPE_A, "default", "192.0.2.1"));
        // Passing the record's own id leaves it out of the match, so with no other copy the answer
        // is false. A different netmark also counts as a different record.
        Assert.False(records.ExistRecord("www", zone, DNS_TYPE.TYPE_A, "default", "192.0.2.1", id));
        Assert.False(records.ExistRecord("www", zone, DNS_TYPE.TYPE_A, "lan", "192.0.2.1"));

        // Passing UNDEFINED changes the value but leaves the stored state "ok".
        Assert.True(records.UpdateRecord(id, "www", zone, DNS_TYPE.TYPE_A, "default", "192.0.2.2", 300, RECORD_STATE_TYPE.UNDEFINED, null));
        www = stored.FindOneAs<BsonDocument>(new MongoDB.Driver.QueryDocument("_id", id));
        Assert.Equal("192.0.2.2", www["value"].AsString);
        Assert.Equal("ok", www["state"].AsString);
        Assert.True(records.SetRecordState(id, RECORD_STATE_TYPE.DISABLED));
        Assert.Equal("disabled", stored.FindOneAs<BsonDocument>(new MongoDB.Driver.QueryDocument("_id", id))["state"].AsString);

        // Each call adds 1 to the serial, so 5 becomes 6 and then 7. The serial is read through
        // ToString and int.Parse, so the check does not depend on which BSON number type holds it.
        Assert.True(records.UpdateSOASN(zone));
        Assert.True(records.UpdateSOASN(zone));
        Assert.Equal(7, int.Parse(stored.FindOneAs<BsonDocument>(new MongoDB.Driver.QueryDocument("type", (int)DNS_TYPE.TYPE_SOA).Add("domain", zone))["sn"].ToString()));
        // A zone with no SOA record gives false.
        Assert.False(records.UpdateSOASN("none.com."));

        Assert.True(records.DeleteRecord(id));
        Assert.False(records.DeleteRecord(id));
        // DeleteDomain removes the zone's remaining SOA and MX records. With 3 added, 1 deleted by
        // id and 2 by zone, the count returns to its starting value.
        Assert.True(records.DeleteDomain(zone));
        Assert.Equal(before, records.GetRecordQuantity());
    }

    [Fact]
    public void NetmarksInMongoAndNotesInMySql()
    {
        NetData net = new NetData();
        net.SetMongo(mongo);
        Netmark range = new Netmark { Mark = "north", IP = IPAddress.Parse("198.51.100.0"), Mask = 24, Address = 0xC6336400, Offset = 255 };
        // SetNetmarks replaces every entry of the named mark: north is set to two ranges and then
        // to one, while south stays as it was.
        net.SetNetmarks(new[] { range, new Netmark { Mark = "north", IP = IPAddress.Parse("203.0.113.0"), Mask = 25, Address = 0xCB007100, Offset = 127 } }, "north");
        net.SetNetmarks(new[] { new Netmark { Mark = "south", IP = IPAddress.Parse("192.0.2.0"), Mask = 24, Address = 0xC0000200, Offset = 255 } }, "south");
        net.SetNetmarks(new[] { range }, "north");
        Netmark[] north = net.GetNetmarks("north");
        Assert.Single(north);
        Assert.Equal(0xC6336400u, north[0].Address);
        Assert.Equal(255u, north[0].Offset);
        Assert.Equal(IPAddress.Parse("198.51.100.0"), north[0].IP);
        // Called with no argument, GetNetmarks returns every mark's ranges, 1 north plus 1 south.
        // The names come back in no fixed order, so they are sorted before the comparison.
        Assert.Equal(2, net.GetNetmarks().Length);
        Assert.Equal(new[] { "north", "south" }, net.GetNetmarkNames().OrderBy(n => n));

        string mark = Unique("m");
        // Here the note names live in the SQL netmarks table. A second CreateNetmark with the same
        // name fails even when the other values differ.
        Assert.True(net.CreateNetmark(mark, "北区", 0, 0));
        Assert.False(net.CreateNetmark(mark, "北区", 1, 1));
        Assert.Equal("北区", net.GetNetmarkNoteName(mark));
        Assert.Equal("北区", net.GetNetmarkNoteNames()[mark]);
        // Update and remove go by the SQL row id and each report one row. After removal, the
        // note-name lookup returns the fixed text "*不存在".
        int id = Convert.ToInt32(net.GetDataTable("SELECT id FROM netmarks WHERE netmark = '" + mark + "'").Rows[0][0]);
        Assert.Equal(1, net.UpdateNetmark(id, mark, "南区", 2, 1));
        Assert.Equal("南区", net.GetNetmarkNoteName(mark));
        Assert.Equal(1, net.RemoveNetmark(id));
        Assert.Equal("*不存在", net.GetNetmarkNoteName(mark));
    }

    [Fact]
    public void MonitorsWriteTheirStateOntoTheRecord()
    {
        MonitorData monitors = new MonitorData();
        monitors.SetMongo(mongo);
        MongoDB.Driver.MongoCollection records = mongo.GetDatabase().GetCollection("records");
        // A bare record is inserted so the monitor calls have a document to write their state
        // onto. The monitor list lives in its own database.
        BsonDocument record = new BsonDocument { { "fqdn", "www.m.com." }, { "domain", "m.com." } };
        records.Insert(record);
        BsonObjectId id = new BsonObjectId(record["_id"].AsObjectId);
        MongoDB.Driver.MongoCollection list = mongo.GetDatabase(DataAccessInfo.MongoDB_monitor_database).GetCollection("monitorlist");

        // A second monitor for the same record id is refused. Creating a monitor writes
        // monitorstatecode -999 onto the record.
        Assert.True(monitors.CreateMonitor("m.com.", "www", "www.m.com.", IPAddress.Parse("192.0.2.1"), 80, id, "/", MONITOR_TYPE.UNDEFINE, "", new[] { "200" }, "", 1));
        Assert.False(monitors.CreateMonitor("m.com.", "www", "www.m.com.", IPAddress.Parse("192.0.2.1"), 80, id, "/", MONITOR_TYPE.UNDEFINE, "", new[] { "200" }, "", 1));
        Assert.True(monitors.ExistMonitor(id));
        Assert.Equal(-999, records.FindOneAs<BsonDocument>(new MongoDB.Driver.QueryDocument("_id", id))["monitorstatecode"].AsInt32);
        Assert.Equal(1, monitors.UpdateMonitor(id, 8080, "/health", MONITOR_TYPE.UNDEFINE, new[] { "204" }, "ping"));
        Assert.Equal(8080, list.FindOneAs<BsonDocument>(new MongoDB.Driver.QueryDocument("recordoid", id))["port"].AsInt32);
        // Disabling stores state 0, and enabling reports one changed entry.
        Assert.Equal(1, monitors.DisableMonitor(id));
        Assert.Equal(0, list.FindOneAs<BsonDocument>(new MongoDB.Driver.QueryDocument("recordoid", id))["state"].AsInt32);
        Assert.Equal(1, monitors.EnableMonitor(id));
        // UpdateMonitorState writes the text and code onto the record. With MONITOR_TYPE.UNDEFINE
        // no monitortype field is written.
        Assert.True(monitors.UpdateMonitorState(id, "正常", 200, MONITOR_TYPE.UNDEFINE));
        BsonDocument watched = records.FindOneAs<BsonDocument>(new MongoDB.Driver.QueryDocument("_id", id));
        Assert.Equal("正常", watched["monitorstate"].AsString);
        Assert.Equal(200, watched["monitorstatecode"].AsInt32);
        Assert.False(watched.Contains("monitortype"));

        // MonitorInfoChange must raise the serial of the single monitorinfo document, not add a
        // second document.
        long serial = mongo.GetDatabase(DataAccessInfo.MongoDB_monitor_database).GetCollection("monitorinfo").FindOneAs<BsonDocument>()["sn"].AsInt64;
        Thread.Sleep(5);
        Assert.True(monitors.MonitorInfoChange());
        Assert.True(mongo.GetDatabase(DataAccessInfo.MongoDB_monitor_database).GetCollection("monitorinfo").FindOneAs<BsonDocument>()["sn"].AsInt64 > serial);
        Assert.Equal(1, mongo.GetDatabase(DataAccessInfo.MongoDB_monitor_database).GetCollection("monitorinfo").Count());

        // Removing the monitor clears monitorstate from the record, and a later UpdateMonitorState
        // for it returns false.
        Assert.Equal(1, monitors.RemoveMonitor(id));
        Assert.False(monitors.ExistMonitor(id));
        Assert.False(records.FindOneAs<BsonDocument>(new MongoDB.Driver.QueryDocument("_id", id)).Contains("monitorstate"));
        Assert.False(monitors.UpdateMonitorState(id, "x", 1, MONITOR_TYPE.UNDEFINE));

        // The last CreateMonitor argument is the initial state, so passing 0 stores state 0.
        // RemoveDomainMonitor removes by zone and returns 2, because the www monitor was already
        // removed.
        monitors.CreateMonitor("m.com.", "a", "a.m.com.", IPAddress.Parse("192.0.2.2"), 80, new BsonObjectId(ObjectId.GenerateNewId()), "", MONITOR_TYPE.UNDEFINE, "", new string[0], "", 0);
        Assert.Equal(0, list.FindOneAs<BsonDocument>(new MongoDB.Driver.QueryDocument("host", "a"))["state"].AsInt32);
        monitors.CreateMonitor("m.com.", "b", "b.m.com.", IPAddress.Parse("192.0.2.3"), 80, new BsonObjectId(ObjectId.GenerateNewId()), "", MONITOR_TYPE.UNDEFINE, "", new string[0], "", 1);
        Assert.Equal(2, monitors.RemoveDomainMonitor("m.com."));

        // One sync-queue entry is written and clearing leaves none. The count of 1 assumes the
        // queue started empty.
        Assert.True(monitors.WriteSyncQueues("add", id, "www.m.com.", "m.com."));
        Assert.Equal(1, mongo.GetDatabase(DataAccessInfo.MongoDB_monitor_database).GetCollection("syncqueue").Count());
        Assert.True(monitors.ClearSyncQueues());
        Assert.Equal(0, mongo.GetDatabase(DataAccessInfo.MongoDB_monitor_database).GetCollection("syncqueue").Count());
    }

    [Fact]
    public void DnsServerMessagesAreWrittenAndCleared()
    {
        MessageData messages = new MessageData();
        // The content, with its apostrophe and parentheses, must be stored verbatim, along with
        // the sender address and level columns.
        messages.WriteDNSServerMessage("127.0.0.1", "收集到的IP(1个)", "收集IP", "it's (udp)", 5);
        System.Data.DataTable written = messages.GetDataTable("SELECT * FROM `messages` WHERE title = '收集到的IP(1个)'");
        Assert.Equal("it's (udp)", written.Rows[0]["content"]);
        Assert.Equal("127.0.0.1", written.Rows[0]["from"]);
        Assert.Equal(5, Convert.ToInt32(written.Rows[0]["level"]));
        // ClearMessages returns the number of rows removed, at least this one, and the table is
        // empty afterwards.
        Assert.True(messages.ClearMessages() >= 1);
        Assert.Equal(0, messages.GetRecordCount("SELECT * FROM `messages`"));
    }

    [Fact]
    public void LicenceStaysUnlicensedWithoutAValidLicence()
    {
        MongoDB.Driver.MongoCollection stored = mongo.GetDatabase().GetCollection("license");
        stored.RemoveAll(MongoDB.Driver.SafeMode.True);
        // With no licence stored, ReadLicense fails, the level is -1, validation is off, the
        // version name is fixed text, and SoftName is still set.
        Assert.False(License.ReadLicense());
        Assert.Equal(-1, License.LimitLevel);
        Assert.False(License.LicenseValidation);
        Assert.Equal("未授权注册", License.VersionName);
        Assert.False(string.IsNullOrEmpty(License.SoftName));

        // A document whose key cannot be verified is refused, and ReadLicense removes it from the
        // collection, leaving a count of 0.
        stored.Insert(new BsonDocument { { "Guid", "g" }, { "ProductName", "p" }, { "VersionName", "v" }, { "LimitLevel", "4" }, { "PublicKey", "<RSAKeyValue/>" }, { "Key", "not-a-key" } });
        Assert.False(License.ReadLicense());
        Assert.Equal(-1, License.LimitLevel);
        Assert.Equal(0, stored.Count());

        // inputLicense refuses text that is not a licence and stores nothing.
        Assert.False(License.inputLicense("not a licence"));
        Assert.Equal(0, stored.Count());

        // SoftLimit maps a level to a quantity: -1 gives 1 user, 1 gives 50 domains, 2 gives
        // 1000000 records, and an unlisted 99 gives 1 record.
        Assert.Equal(1, Alnedex.DNS.Web.PermissionList.SoftLimit.GetLimitUserQuantity(-1));
        Assert.Equal(50, Alnedex.DNS.Web.PermissionList.SoftLimit.GetLimitDomainQuantity(1));
        Assert.Equal(1000000, Alnedex.DNS.Web.PermissionList.SoftLimit.GetLimitRecordQuantity(2));
        Assert.Equal(1, Alnedex.DNS.Web.PermissionList.SoftLimit.GetLimitRecordQuantity(99));
    }

    [Fact]
    public void HelperFormatsNamesAndConverts()
    {
        // A leading "@" label is dropped and a trailing dot is added. A name that already ends in
        // a dot is left unchanged.
        Assert.Equal("example.com.", Helper.GetFQDN("@.example.com"));
        Assert.Equal("www.example.com.", Helper.GetFQDN("www.example.com."));
        Assert.Equal("a.", Helper.FQDNFormat("a"));
        Assert.Equal("a.", Helper.FQDNFormat("a."));
        string[] tlds = { "com.", "cn.", "com.cn." };
        Assert.Equal("com.cn.", Helper.getTopLevel(tlds, "www.example.com.cn."));
        Assert.Equal("example.com.cn.", Helper.getTopLevelDomain(tlds, "www.example.com.cn."));
        Assert.Equal("", Helper.getTopLevelDomain(tlds, "com.cn."));
        Assert.Equal("", Helper.getTopLevel(tlds, "example.org."));
        // A listed entry longer than the name, "a.b.c.d.", is passed over without error.
        Assert.Equal("com.", Helper.getTopLevel(new[] { "com.", "a.b.c.d." }, "www.example.com."));
        Assert.Equal("2026-01-02 03:04:05", Helper.GetMySqlDateTime(new DateTime(2026, 1, 2, 3, 4, 5)));
        Assert.True(Helper.IsIDN("例子.com"));
        Assert.False(Helper.IsIDN("example.com"));
        // MX maps to "MX", but PTR comes back as "TYPE_PTR" and the text "ptr" gives TYPE_NULL.
        Assert.Equal("MX", Helper.TextAndField.DOMAIN_TYPE_TO_STRING(DNS_TYPE.TYPE_MX));
        Assert.Equal("TYPE_PTR", Helper.TextAndField.DOMAIN_TYPE_TO_STRING(DNS_TYPE.TYPE_PTR));
        Assert.Equal(DNS_TYPE.TYPE_AAAA, Helper.TextAndField.STRING_TO_DOMAIN_TYPE("AAAA"));
        Assert.Equal(DNS_TYPE.TYPE_NULL, Helper.TextAndField.STRING_TO_DOMAIN_TYPE("ptr"));
        Assert.Equal("*禁用*", Helper.TextAndField.DOMAIN_STATE_TO_TEXT(DOMAIN_STATE.ADMIN_DISABLE));
        Assert.Equal("未启用", Helper.TextAndField.DOMAIN_MONITORSTATE_TO_TEXT(null));
        Assert.Equal("冲突或者已经存在", Helper.TextAndField.STATECODE_TO_STRING(STATECODE.CONFLICT));
        // Encrypt is deterministic, giving the same output for the same input, handles non-ASCII
        // text, and Decrypt reverses it.
        string secret = Helper.Encrypt("密码 text");
        Assert.NotEqual("密码 text", secret);
        Assert.Equal(secret, Helper.Encrypt("密码 text"));
        Assert.Equal("密码 text", Helper.Decrypt(secret));
    }

    [Fact]
    public void SendMailReachesAnSmtpReceiver()
    {
        // These Config fields are static, so they are set before SendMail reads them.
        Config.Smtp_Host = "127.0.0.1";
        Config.Smtp_From = "dns@example.com";
        Config.Smtp_Name = "DNS";
        using (SmtpReceiver receiver = new SmtpReceiver())
        {
            // Reading Received waits up to 5 s for the receiver thread, so the transcript holds
            // the envelope commands and the DATA lines, including the Subject header.
            Assert.Equal("success.", Helper.SendMail("user@example.com", "Subject line", "Body text"));
            Assert.Contains("RCPT TO:<user@example.com>", receiver.Received);
            Assert.Contains("Subject: Subject line", receiver.Received);
        }
        // Once Dispose has stopped the listener nothing answers on port 25, so SendMail returns
        // text that starts with "error, ".
        Assert.StartsWith("error, ", Helper.SendMail("user@example.com", "s", "b"));
    }
}

/// <summary>An SMTP receiver on 127.0.0.1:25 that accepts one message.</summary>
public class SmtpReceiver : IDisposable
{
    /// <summary>
    /// The port is fixed, so only one receiver can listen at a time; the tests run one after
    /// another.
    /// </summary>
    private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 25);
    private readonly Thread thread;
    private readonly System.Text.StringBuilder received = new System.Text.StringBuilder();
    /// <summary>
    /// The join lets the session finish before the text is copied under the same lock the writer
    /// thread uses.
    /// </summary>
    public string Received { get { thread.Join(5000); lock (received) return received.ToString(); } }

    public SmtpReceiver()
    {
        // The listener starts before the thread, so a client that connects right after
        // construction is queued, not refused.
        listener.Start();
        // The thread serves exactly one connection and then ends.
        thread = new Thread(() =>
        {
            using (TcpClient client = listener.AcceptTcpClient())
            using (StreamReader reader = new StreamReader(client.GetStream()))
            using (StreamWriter writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\r\n" })
            {
                writer.WriteLine("220 localhost");
                bool data = false;
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    lock (received) received.AppendLine(line);
                    // Inside DATA every line is kept without a reply until the lone "." that ends
                    // the message, which gets 250.
                    if (data) { if (line == ".") { data = false; writer.WriteLine("250 OK"); } continue; }
                    // The verb is the first word upper-cased: "RCPT TO:<...>" gives "RCPT" and
                    // "quit" gives "QUIT".
                    string verb = line.Split(' ')[0].ToUpperInvariant();
                    // DATA gets 354 and switches to message mode, QUIT gets 221 and ends the loop,
                    // and anything else gets 250.
                    if (verb == "DATA") { data = true; writer.WriteLine("354 go on"); }
                    else if (verb == "QUIT") { writer.WriteLine("221 bye"); break; }
                    else writer.WriteLine("250 OK");
                }
            }
        }) { IsBackground = true };
        // As a background thread it does not keep the process alive if no client ever connects.
        thread.Start();
    }

    /// <summary>
    /// This only stops listening; a session already accepted carries on in its thread.
    /// </summary>
    public void Dispose() { listener.Stop(); }
}

/*
 * Exercises the built DNS server from outside, as a client would. It queries with dig over UDP and
 * TCP, sends raw TCP and UDP packets, types console commands through the fixture and waits for
 * lines in its output. The first two classes each share one running DnsServerFixture across their
 * tests, so records or TLDs that one test inserts stay in the zone database for the tests that run
 * after it. DnsServerStopTests builds its own fixture inside each test, because one test ends the
 * server and the other must hold port 53 on IPv6 before the server starts.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using MongoDB.Bson;
using Xunit;

/// <summary>The DNS server's jobs, against the built server run as its users run it.</summary>
public class DnsServerTests : IClassFixture<DnsServerFixture>
{
    private readonly DnsServerFixture server;

    public DnsServerTests(DnsServerFixture server)
    {
        this.server = server;
        // Each class that shares a DnsServerFixture sets MONGO_STANDIN_DIR to the fixture's
        // DataDir in its constructor.
        Environment.SetEnvironmentVariable("MONGO_STANDIN_DIR", server.DataDir);
    }

    /// <summary>
    /// With +short, dig prints only the record data, one answer per line. Trim drops the trailing
    /// newline, so a single answer can be compared as a plain string.
    /// </summary>
    private static string Short(string args) { return DnsServerFixture.Dig("+short " + args).Trim(); }

    [Fact]
    public void StartLoadsReferenceDataAndBindsPort53()
    {
        string output = server.Output;
        Assert.Contains("[SYSTEM] STARTED DNS SERVER", output);
        Assert.Contains("connected to database.", output);
        Assert.Contains("load TLDs success, 1 TLDs loaded.", output);
        Assert.Contains("load Netmarks success, 1 Netmarks loaded.", output);
        Assert.Contains("load trust iplist success, load 1 IPs loaded", output);
        Assert.Contains("[udp] udp socket bind endpoint...127.0.0.1:53", output);
    }

    [Fact]
    public void UdpAnswersFromStoredRecords()
    {
        Assert.Equal("192.0.2.1", Short("www.example.com A"));
        Assert.Equal("192.0.2.22", Short("-b 127.0.0.2 www.example.com A"));
        Assert.Equal("2001:db8::1", Short("www.example.com AAAA"));
        Assert.Equal("10 mx1.example.com.", Short("example.com MX"));
        Assert.Equal("ns1.example.com.", Short("example.com NS"));
        Assert.Equal("\"hello world\"", Short("txt.example.com TXT"));
        // The SOA fields follow dig's order: primary, responsible mailbox, serial 7, refresh 3600,
        // retry 600, expire 86400 and minimum 300.
        Assert.Equal("ns1.example.com. admin.example.com. 7 3600 600 86400 300", Short("example.com SOA"));
        Assert.Equal("www.example.com.", Short("alias.example.com A"));
        Assert.Equal("192.0.2.9", Short("host.wild.example.com A"));
        Assert.Equal("192.0.2.99", Short("anything.hijack.com A"));

        // The name exists but has no A record, so the reply has no answer and carries the zone's
        // SOA in the authority section.
        string noData = DnsServerFixture.Dig("txt.example.com A");
        Assert.Contains("ANSWER: 0, AUTHORITY: 1", noData);
        Assert.Matches(@"example\.com\.\s+600\s+IN\s+SOA\s+ns1\.example\.com\.", noData);
        Assert.Contains("status: NXDOMAIN", DnsServerFixture.Dig("www.nozone.com A"));
        Assert.Contains("status: NXDOMAIN", DnsServerFixture.Dig("www.off.com A"));
    }

    [Fact]
    public void TcpAnswersWithLengthPrefix()
    {
        Assert.Equal("192.0.2.1", Short("+tcp www.example.com A"));
        Assert.Equal("10 mx1.example.com.", Short("+tcp example.com MX"));
        // Single() expects exactly one reply message. With the answer as the last record, the
        // final four bytes are the A record's address.
        byte[] reply = DnsServerFixture.TcpQuery("www.example.com", DNS_TYPE.TYPE_A).Single();
        Assert.Equal(new byte[] { 192, 0, 2, 1 }, reply.Skip(reply.Length - 4).ToArray());
    }

    [Fact]
    public void ZoneTransferOverTcp()
    {
        string axfr = DnsServerFixture.Dig("example.com AXFR");
        // Lines starting with ';' are dig's comments and are dropped, leaving only record lines. A
        // transfer must open and close with the zone's SOA.
        string[] records = axfr.Split('\n').Where(l => l.Length > 0 && !l.StartsWith(";")).ToArray();
        Assert.Contains("\tSOA\t", records.First());
        Assert.Contains("\tSOA\t", records.Last());
        Assert.Contains(records, r => r.Contains("192.0.2.1"));
        Assert.Contains(records, r => r.Contains("mx1.example.com."));
        Assert.DoesNotContain(records, r => r.Contains("192.0.2.22"));

        Assert.Equal(5, DnsServerFixture.TcpQuery("example.com", DNS_TYPE.TYPE_AXFR, "127.0.0.2").Single()[3] & 0xF);
        Assert.Equal(3, DnsServerFixture.TcpQuery("nozone.com", DNS_TYPE.TYPE_AXFR).Single()[3] & 0xF);
    }

    [Fact]
    public void ForwardingFollowsStartAndStopForward()
    {
        server.Type("start forward");
        server.WaitFor("forward enable...");
        // "stop forward" sits in finally, so forwarding is turned off even when the assert fails
        // and later tests in the class are not forwarded.
        try { Assert.Equal("192.0.2.53", Short("www.elsewhere.org A")); }
        finally { server.Type("stop forward"); }
        Thread.Sleep(300);
        // The search starts at the last "forward enable..." line, so a disable message from an
        // earlier run cannot satisfy the check.
        Assert.Contains("forward disable...", server.Output.Substring(server.Output.LastIndexOf("forward enable...")));
        Assert.Contains("status: NXDOMAIN", DnsServerFixture.Dig("www.elsewhere.org A"));
    }

    [Fact]
    public void BuiltInTxtNameGivesProductAndVersion()
    {
        // The built-in TXT name answers with a core name and the fixed version 0.0.0.5.
        Assert.Matches(@"^""core:\w+, version:0\.0\.0\.5""$", Short("cookydnsinfo TXT"));
    }

    [Fact]
    public void LargeUdpAnswerIsTruncatedToTheSoa()
    {
        // +ignore stops dig from retrying over TCP when the TC bit is set, so the truncated UDP
        // reply itself is shown. It has the aa and tc flags and only the SOA in its authority
        // section.
        string big = DnsServerFixture.Dig("+ignore big.example.com TXT");
        Assert.Matches(@"flags: qr aa tc", big);
        Assert.Contains("ANSWER: 0, AUTHORITY: 1", big);
        // Over TCP the same name returns the full text, including a run of 100 'x' characters
        // after a '7'.
        Assert.Contains("7" + new string('x', 100), DnsServerFixture.Dig("+tcp big.example.com TXT"));
    }

    [Fact]
    public void TypedReloadCommandsUseChangesMadeAfterStart()
    {
        // These rows are written after the server has started. The query below still gets NXDOMAIN
        // because the TLD list in memory does not yet have "net.".
        server.Zone.GetCollection("tlds").Insert(new BsonDocument { { "tld", "net." }, { "sort", 0 } });
        server.Zone.GetCollection("domains").Insert(new BsonDocument { { "domain", "example.net." }, { "axfrips", new BsonArray() }, { "state", 1 } });
        server.Zone.GetCollection("records").Insert(DnsServerFixture.Record("www.example.net.", "example.net.", DNS_TYPE.TYPE_A, "192.0.2.77"));
        Assert.Contains("status: NXDOMAIN", DnsServerFixture.Dig("www.example.net A"));

        server.Type("reloadtlds");
        // The count rises from 1 to 2 with the inserted "net.". The test waits for the cmdexec
        // line as well, so the reload has finished before the query is sent.
        server.WaitFor("load TLDs success, 2 TLDs loaded.");
        server.WaitFor("cmdexec:reloadtlds");
        Assert.Equal("192.0.2.77", Short("www.example.net A"));

        // The commands are typed one after another without waiting between them. The test then
        // waits only for reloadall's line and checks the earlier lines afterwards.
        foreach (string command in new[] { "reloadnetmarks", "reloadtrustips", "reloadall", "collectip", "some other text" })
            server.Type(command);
        server.WaitFor("cmdexec:reloadall");
        string output = server.Output;
        Assert.Contains("cmdexec:reloadnetmarks", output);
        Assert.Contains("cmdexec:reloadtrustips", output);
        // Adding "\n" to the end of the output lets a bare "cmdexec:collectip" on the last line
        // match as well. A collectip with no arguments, or any other text, is not run as a
        // command.
        Assert.DoesNotContain("cmdexec:collectip\n", output + "\n");
        Assert.DoesNotContain("cmdexec:some", output);
        // Existing records still answer after reloadall.
        Assert.Equal("192.0.2.1", Short("www.example.com A"));
    }

    [Fact]
    public void NetworkCommandsOnlyFromTrustedAddresses()
    {
        // A network command is three zero bytes followed by the UTF-8 command text.
        byte[] command = new byte[] { 0, 0, 0 }.Concat(Encoding.UTF8.GetBytes("reloadnetmarks")).ToArray();
        using (UdpClient trusted = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
        {
            // The 5000 ms timeout makes a missing "#recv" reply fail the test instead of blocking
            // it.
            trusted.Client.ReceiveTimeout = 5000;
            trusted.Send(command, command.Length, new IPEndPoint(IPAddress.Loopback, 53));
            IPEndPoint from = null;
            Assert.Equal("#recv", Encoding.UTF8.GetString(trusted.Receive(ref from)));
        }
        server.WaitFor("NetworkCmd:reloadnetmarks");
        using (UdpClient other = new UdpClient(new IPEndPoint(IPAddress.Parse("127.0.0.2"), 0)))
            other.Send(command, command.Length, new IPEndPoint(IPAddress.Loopback, 53));
        server.WaitFor("Do not trust the IP(127.0.0.2) to execute commands.");
    }

    [Fact]
    public void CollectIpReportsQueryClientsToTheApi()
    {
        server.Type("collectip www.example.com 10 2");
        // The third argument is in seconds and is logged in milliseconds: 2 becomes 2000.
        server.WaitFor("Diagnostic:CollectIP Start...(www.example.com,10,2000)");
        Short("www.example.com A");
        Short("mail.example.com A");
        server.WaitFor("Report collect success.");
        // Receiver records the bodies posted to the fixture's API endpoint. Only the query for the
        // watched name is reported, so mail.example.com is absent.
        string post = server.Receiver.Posts.Last();
        Assert.Contains("apitype=system&action=reportmessage", post);
        Assert.Contains("content=(udp)127.0.0.1=>www.example.com.(TYPE_A)", post);
        Assert.DoesNotContain("mail.example.com", post);
    }
}

public class ControlCoreToDnsServerTests : IClassFixture<DnsServerFixture>
{
    private readonly DnsServerFixture server;

    public ControlCoreToDnsServerTests(DnsServerFixture server)
    {
        this.server = server;
        // Set here as well because this class gets its own DnsServerFixture instance.
        Environment.SetEnvironmentVariable("MONGO_STANDIN_DIR", server.DataDir);
    }

    [Fact]
    public void RecordWrittenByTheControlCoreIsAnsweredAfterReloadAll()
    {
        using (LogicControl logic = new LogicControl())
        using (Alnedex.DNS.ControlCore.Data.Mongo mongo = new Alnedex.DNS.ControlCore.Data.Mongo())
        {
            Alnedex.DNS.ControlCore.Data.DomainData domains = new Alnedex.DNS.ControlCore.Data.DomainData();
            // Each control-core data class needs the shared Mongo handle passed in through
            // SetMongo before it is used.
            domains.SetMongo(mongo);
            domains.AddTopLevelDomain("org.");
            Alnedex.DNS.ControlCore.Data.mDomainData zones = new Alnedex.DNS.ControlCore.Data.mDomainData();
            zones.SetMongo(mongo);
            zones.AddDomain("joined.org.", "u", new[] { "127.0.0.1" });
            Alnedex.DNS.ControlCore.Data.mRecordData records = new Alnedex.DNS.ControlCore.Data.mRecordData();
            records.SetMongo(mongo);
            records.AddRecord("@", "joined.org.", DNS_TYPE.TYPE_SOA, "default", "ns1.joined.org.", 600, Alnedex.DNS.ControlCore.RECORD_STATE_TYPE.OK, new BsonDocument { { "primary", "ns1.joined.org." }, { "authority", "admin.joined.org." }, { "sn", 1 }, { "refresh", 3600 }, { "retry", 600 }, { "expire", 86400 }, { "minttl", 300 } }, BsonNull.Value);
            records.AddRecord("www", "joined.org.", DNS_TYPE.TYPE_A, "default", "192.0.2.44", 600, Alnedex.DNS.ControlCore.RECORD_STATE_TYPE.OK, null, BsonNull.Value);
            // GetDNSIPList gives the addresses that SendCommandToAllServer sends its command to,
            // so the server here must be on that list.
            Assert.Equal(new[] { "127.0.0.1" }, logic.GetDNSIPList());

            Alnedex.DNS.ControlCore.Helper.SendCommandToAllServer("reloadall");
            server.WaitFor("NetworkCmd:reloadall");
            // The fixture starts with one TLD, and "org." makes two.
            server.WaitFor("load TLDs success, 2 TLDs loaded.");
            Assert.Equal("192.0.2.44", DnsServerFixture.Dig("+short www.joined.org A").Trim());

            BsonDocument www = mongo.GetDatabase().GetCollection("records").FindOneAs<BsonDocument>(new MongoDB.Driver.QueryDocument("fqdn", "www.joined.org."));
            // No reload is sent after the state change, yet the next query no longer returns the
            // disabled record and gets only the SOA in the authority section.
            records.SetRecordState(new BsonObjectId(www["_id"].AsObjectId), Alnedex.DNS.ControlCore.RECORD_STATE_TYPE.DISABLED);
            Assert.Contains("ANSWER: 0, AUTHORITY: 1", DnsServerFixture.Dig("www.joined.org A"));
        }
    }
}

public class DnsServerStopTests
{
    [Fact]
    public void EndOfInputStopsTheServer()
    {
        using (DnsServerFixture server = new DnsServerFixture())
        {
            // Closing the server's input makes it shut down. The exit code must be 0, and the UDP
            // socket, TCP socket and database each log their own shutdown line.
            Assert.Equal(0, server.EndInput());
            string output = server.Output;
            Assert.Contains("shutdown UDP socket...", output);
            Assert.Contains("shutdown TCP socket over IPv4...", output);
            Assert.Contains("close database connection.", output);
            Assert.Contains("[SYSTEM] DNS SERVER SHUTDOWN", output);
        }
    }

    [Fact]
    public void TcpOverIPv4ListensWhenTheIPv6PortIsTaken()
    {
        using (Socket taken = new Socket(AddressFamily.InterNetworkV6, SocketType.Stream, ProtocolType.Tcp))
        {
            // IPv6Only keeps this socket to IPv6, so port 53 over IPv4 stays free for the server.
            taken.SetSocketOption(SocketOptionLevel.IPv6, SocketOptionName.IPv6Only, true);
            taken.Bind(new IPEndPoint(IPAddress.IPv6Any, 53));
            taken.Listen(1);
            using (DnsServerFixture server = new DnsServerFixture())
            {
                // The server logs the failed IPv6 TCP bind but keeps running, and TCP over IPv4
                // still answers.
                Assert.Contains("[tcp] tcp socket bind error", server.Output);
                Assert.Equal("192.0.2.1", DnsServerFixture.Dig("+short +tcp www.example.com A").Trim());
            }
        }
    }
}

/*
 * Tests the server's own packet, name and netmark code directly, without running the server. The
 * extern alias "server" loads the server assembly beside the test-side types, so its DNS_TYPE is
 * used as ServerType and the test-side DNS_TYPE feeds only the DnsServerFixture helpers. Packets
 * built with PacketMaker are read back with PacketReader, and hand-made byte arrays check how the
 * reader handles name compression and broken input. DNSQuery and Configure are created without
 * running their constructors, so only the members the tests touch are in use. The netmark test
 * opens a fresh database directory of its own and deletes it at the end.
 */
extern alias server;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using MongoDB.Bson;
using MongoDB.Driver;
using server::Alnedex.DNS.Server;
using server::Alnedex.DNS.Server.Common;
using server::Alnedex.DNS.Server.Core;
using Xunit;
using ServerType = server::DNS_TYPE;

/// <summary>The rules the DNS server's answers rest on.</summary>
public class PacketRulesTests
{
    [Fact]
    public void MadeAnswersReadBackFieldForField()
    {
        PacketMaker maker = new PacketMaker();
        // Header flags are set on the maker before StartMake takes the message ID.
        maker.AuthoritativeAnswers = true;
        maker.StartMake(0x1234);
        maker.AddQuestion("www.example.com.", ServerType.TYPE_A, DNS_CLASS.CLASS_IN);
        maker.AddAnswer_IPData("www.example.com.", ServerType.TYPE_A, DNS_CLASS.CLASS_IN, 600, "192.0.2.1");
        maker.AddAnswer_MXData("example.com.", ServerType.TYPE_MX, DNS_CLASS.CLASS_IN, 300, 10, "mx1.example.com.");
        maker.AddAnswer_SOAData("example.com.", ServerType.TYPE_SOA, DNS_CLASS.CLASS_IN, 60, "ns1.example.com.", "admin.example.com.", 7, 3600, 600, 86400, 300);
        maker.AddAnswer_TXTData("txt.example.com.", ServerType.TYPE_TXT, DNS_CLASS.CLASS_IN, 60, "hello");
        maker.AddAnswer_FQDNData("alias.example.com.", ServerType.TYPE_CNAME, DNS_CLASS.CLASS_IN, 60, "www.example.com.");

        // GetDNSPacketBytes is a property. Reader parses those bytes back into a DNSPacket, and
        // each answer comes back typed by its record type.
        DNSPacket packet = new PacketReader().Reader(maker.GetDNSPacketBytes);
        Assert.Equal(0x1234u, packet.ID);
        Assert.True(packet.IsResponse);
        Assert.True(packet.AuthoritativeAnswers);
        Assert.Equal("www.example.com.", packet.Questions.Single().DomainName);
        Assert.Equal(ServerType.TYPE_A, packet.Questions[0].Type);
        Assert.Equal(5, packet.AnswersTotal);
        AAnswer a = (AAnswer)packet.Answers[0];
        Assert.Equal(600u, a.TTL);
        Assert.Equal(IPAddress.Parse("192.0.2.1"), new IPAddress(a.Address));
        MXAnswer mx = (MXAnswer)packet.Answers[1];
        Assert.Equal(10, mx.MXLevel);
        Assert.Equal("mx1.example.com.", mx.FQDN);
        SoAAnswer soa = (SoAAnswer)packet.Answers[2];
        Assert.Equal("admin.example.com.", soa.Authority);
        // The SOA numbers come back in the order they were passed in: serial, refresh, retry,
        // expire and default TTL.
        Assert.Equal(new uint[] { 7, 3600, 600, 86400, 300 }, new[] { soa.SN, soa.Refresh, soa.Retry, soa.Expire, soa.DefaultTtl });
        Assert.Equal("hello", ((TXTAnswer)packet.Answers[3]).Text);
        Assert.Equal("www.example.com.", ((CNAMEAnswer)packet.Answers[4]).FQDN);
    }

    [Fact]
    public void HeaderFlagsAndCountsAreWrittenWhereTheWireHasThem()
    {
        PacketMaker maker = new PacketMaker();
        maker.Truncation = true;
        maker.RecursionAvailable = false;
        maker.ResponseCode = 3;
        maker.AuthenticatedData = true;
        // 65537 does not fit in the 16-bit ID field. Only its low 16 bits, 0x0001, are written,
        // which gives the first two bytes 0, 1.
        maker.StartMake(65537);
        maker.AddQuestion("example.com.", ServerType.TYPE_SOA, DNS_CLASS.CLASS_IN);
        maker.AddAuthority_SOAData("example.com.", ServerType.TYPE_SOA, DNS_CLASS.CLASS_IN, 60, "ns1.example.com.", "admin.example.com.", 1, 2, 3, 4, 5);
        byte[] bytes = maker.GetDNSPacketBytes;
        // 0x83 is QR, TC and RD, and 0x23 is AD together with RCODE 3, with RA cleared. The counts
        // that follow are 1 question, 0 answers, 1 authority and 0 additional records.
        Assert.Equal(new byte[] { 0, 1, 0x83, 0x23, 0, 1, 0, 0, 0, 1, 0, 0 }, bytes.Take(12).ToArray());
        Assert.True(new PacketReader().Reader(bytes).AuthenticatedData);

        // Clear resets the flags as well as the body, so a bare StartMake(2) falls back to 0x81
        // 0x80, which is QR, RD and RA.
        maker.Clear();
        maker.StartMake(2);
        Assert.Equal(new byte[] { 0, 2, 0x81, 0x80 }, maker.GetDNSPacketBytes.Take(4).ToArray());
        maker.Clear();
        maker.OperatorCode = 2;
        maker.ResponseCode = 5;
        maker.StartMake(3);
        maker.AddQuestion("example.com.", ServerType.TYPE_A, DNS_CLASS.CLASS_IN);
        DNSPacket read = new PacketReader().Reader(maker.GetDNSPacketBytes);
        Assert.Equal(new[] { 2, 5 }, new[] { read.OperatorCode, read.ResponseCode });
        // makeInt16Data writes big-endian, with the high byte first.
        Assert.Equal(new byte[] { 0x01, 0x02 }, PacketMaker.makeInt16Data(0x0102));
    }

    [Fact]
    public void ReaderFollowsCompressionAndRefusesBrokenPackets()
    {
        PacketReader reader = new PacketReader();
        byte[] query = DnsServerFixture.Question("www.example.com", DNS_TYPE.TYPE_MX);
        DNSPacket packet = reader.Reader(query);
        Assert.Equal("www.example.com.", packet.Questions[0].DomainName);
        Assert.Equal(ServerType.TYPE_MX, packet.Questions[0].Type);
        Assert.False(packet.IsResponse);
        Assert.True(packet.RecursionDesired);

        // 0xC0 0x10 is a compression pointer to offset 16. The 12-byte header and the 4-byte "www"
        // label come before that offset, so the name reads as "example.com.".
        byte[] pointer = query.Concat(new byte[] { 0xC0, 0x10, 0, 1, 0, 1, 0, 0, 0, 5, 0, 4, 192, 0, 2, 7 }).ToArray();
        // Byte 7 is the low byte of the answer count, so this sets one answer.
        pointer[7] = 1;
        AAnswer answer = (AAnswer)reader.Reader(pointer).Answers[0];
        Assert.Equal("example.com.", answer.DomainName);
        Assert.Equal(5u, answer.TTL);

        byte[] loop = (byte[])pointer.Clone();
        // This rewrites the pointer to the offset where the pointer itself sits. Following it
        // would loop forever, and the reader must return null instead.
        loop[query.Length + 1] = (byte)query.Length;
        Assert.Null(reader.Reader(loop));
        // A bare header, and a packet cut three bytes short, are both read as null.
        Assert.Null(reader.Reader(query.Take(12).ToArray()));
        Assert.Null(reader.Reader(query.Take(query.Length - 3).ToArray()));

        // A TXT record of two strings, an AAAA record, then a name pointing to offset 328.
        byte[] head = (byte[])query.Clone();
        // Sets four answers.
        head[7] = 4;
        // The TXT rdata is 255 bytes: "abc" and then a 250-byte string. Only the first string
        // appears in Text.
        byte[] many = head.Concat(new byte[] { 0xC0, 0x0C, 0, 16, 0, 1, 0, 0, 0, 5, 0, 255, 3, 97, 98, 99, 250 }).Concat(Enumerable.Repeat((byte)'x', 250))
            .Concat(new byte[] { 0xC0, 0x0C, 0, 28, 0, 1, 0, 0, 0, 5, 0, 16 }).Concat(new byte[16])
            .Concat(new byte[] { 4, 109, 97, 105, 108, 0xC0, 0x0C, 0, 1, 0, 1, 0, 0, 0, 5, 0, 4, 192, 0, 2, 6 })
            .Concat(new byte[] { 0xC1, 0x48, 0, 1, 0, 1, 0, 0, 0, 5, 0, 4, 192, 0, 2, 7 }).ToArray();
        DNSPacket read = reader.Reader(many);
        Assert.Equal("abc", ((TXTAnswer)read.Answers[0]).Text);
        // The AAAA answer's slot holds null, yet the answers after it are still read.
        Assert.Null(read.Answers[1]);
        AAnswer last = (AAnswer)read.Answers[3];
        Assert.Equal("mail.www.example.com.", last.DomainName);
        Assert.Equal(IPAddress.Parse("192.0.2.7"), new IPAddress(last.Address));
    }

    /// <summary>
    /// GetUninitializedObject skips the constructor, so only DNSQuery's name helpers, which need no
    /// set-up state, are called.
    /// </summary>
    private static DNSQuery Query() { return (DNSQuery)FormatterServices.GetUninitializedObject(typeof(DNSQuery)); }

    [Fact]
    public void TopLevelDomainIsTheLongestStoredSuffixAndOneLabel()
    {
        string[] tlds = { "com.", "cn.", "com.cn." };
        DNSQuery query = Query();
        // The longest stored suffix wins: "com.cn." beats "cn.". getTopLevelDomain adds one more
        // label to the left of it.
        Assert.Equal("com.cn.", query.getTopLevel(tlds, "www.example.com.cn."));
        Assert.Equal("example.com.cn.", query.getTopLevelDomain(tlds, "a.www.example.com.cn."));
        Assert.Equal("example.com.", query.getTopLevelDomain(tlds, "example.com."));
        Assert.Equal("cn.", query.getTopLevel(tlds, "cn."));
        Assert.Equal("", query.getTopLevel(tlds, ""));
        // A stored TLD that is longer than the name, "a.b.c.d.", does not match.
        Assert.Equal("com.", query.getTopLevel(new[] { "com.", "a.b.c.d." }, "www.example.com."));
        // getParentDomain removes the first label, and a single-label name gives "".
        Assert.Equal("host.example.com.", query.getParentDomain("ns3.host.example.com."));
        Assert.Equal("", query.getParentDomain("single."));
        // FQDNFormat adds the trailing dot.
        Assert.Equal("a.", GBC.FQDNFormat("a"));
    }

    [Fact]
    public void ForwarderSocketIsBoundAgainAfterStopAndStart()
    {
        GBC g = new GBC();
        // Only the forwarder address is set on this Configure. Everything else stays at its
        // default values.
        g.configure = (Configure)FormatterServices.GetUninitializedObject(typeof(Configure));
        g.configure.server_setting_forwarders = "127.0.0.2";
        Recursion recursion = new Recursion(g);
        // The Forwarder helper answers for the test while the using block is open.
        using (new Forwarder())
        {
            Assert.True(recursion.Start());
            Assert.True(recursion.Stop());
            // Starting again after Stop must bind the forwarding socket again, and a query sent
            // afterwards must still get the forwarder's answer.
            Assert.True(recursion.Start());
            byte[] reply = recursion.RecursionQuery(DnsServerFixture.Question("www.elsewhere.org", DNS_TYPE.TYPE_A));
            Assert.Equal(new byte[] { 192, 0, 2, 53 }, reply.Skip(reply.Length - 4).ToArray());
            recursion.Stop();
        }
    }

    [Fact]
    public void NetmarkRangesAreInclusiveAndTheFirstMatchWins()
    {
        string dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "netmark-tests-" + System.Guid.NewGuid().ToString("N"));
        System.Environment.SetEnvironmentVariable("MONGO_STANDIN_DIR", dir);
        MongoServer mongoServer = MongoServer.Create("mongodb://127.0.0.1:27017/zone");
        mongoServer.Connect();
        MongoCollection netmarks = mongoServer.GetDatabase("zone").GetCollection("netmarks");
        // address is the ip field as a 32-bit number, and offset is the length of the range past
        // it. "small" covers .10 to .11, and "wide" covers .0 to .255, with both ends included.
        netmarks.Insert(new BsonDocument { { "mark", "small" }, { "ip", "198.51.100.10" }, { "mask", 31 }, { "offset", 1L }, { "address", 0xC633640AL } });
        netmarks.Insert(new BsonDocument { { "mark", "wide" }, { "ip", "198.51.100.0" }, { "mask", 24 }, { "offset", 255L }, { "address", 0xC6336400L } });

        GBC g = new GBC();
        g.mongo = (server::Alnedex.DNS.Server.Data.Mongo)FormatterServices.GetUninitializedObject(typeof(server::Alnedex.DNS.Server.Data.Mongo));
        NetMarkQuery marks = new NetMarkQuery(g);
        // Before any load, every address maps to "default".
        Assert.Equal("default", marks.GetNetmark(IPAddress.Parse("198.51.100.10")));
        g.mongo.database = mongoServer.GetDatabase("zone");
        // The new database has no trust list, so GetTrustIPList gives an empty list.
        Assert.Empty(new Configure.SyncConfig(g).GetTrustIPList());
        Assert.True(marks.LoadNetmark());
        Assert.Equal("small", marks.GetNetmark(IPAddress.Parse("198.51.100.10")));
        Assert.Equal("small", marks.GetNetmark(IPAddress.Parse("198.51.100.11")));
        Assert.Equal("wide", marks.GetNetmark(IPAddress.Parse("198.51.100.12")));
        Assert.Equal("wide", marks.GetNetmark(IPAddress.Parse("198.51.100.255")));
        Assert.Equal("default", marks.GetNetmark(IPAddress.Parse("198.51.101.0")));

        netmarks.Insert(new BsonDocument { { "mark", "broken" }, { "ip", "not an address" }, { "mask", 24 }, { "offset", 1L }, { "address", 1L } });
        // A row whose ip cannot be parsed makes the load fail, and the marks loaded before it stay
        // in use.
        Assert.False(marks.LoadNetmark());
        Assert.Equal("small", marks.GetNetmark(IPAddress.Parse("198.51.100.10")));
        System.IO.Directory.Delete(dir, true);
    }
}

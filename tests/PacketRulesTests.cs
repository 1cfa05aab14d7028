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
        maker.AuthoritativeAnswers = true;
        maker.StartMake(0x1234);
        maker.AddQuestion("www.example.com.", ServerType.TYPE_A, DNS_CLASS.CLASS_IN);
        maker.AddAnswer_IPData("www.example.com.", ServerType.TYPE_A, DNS_CLASS.CLASS_IN, 600, "192.0.2.1");
        maker.AddAnswer_MXData("example.com.", ServerType.TYPE_MX, DNS_CLASS.CLASS_IN, 300, 10, "mx1.example.com.");
        maker.AddAnswer_SOAData("example.com.", ServerType.TYPE_SOA, DNS_CLASS.CLASS_IN, 60, "ns1.example.com.", "admin.example.com.", 7, 3600, 600, 86400, 300);
        maker.AddAnswer_TXTData("txt.example.com.", ServerType.TYPE_TXT, DNS_CLASS.CLASS_IN, 60, "hello");
        maker.AddAnswer_FQDNData("alias.example.com.", ServerType.TYPE_CNAME, DNS_CLASS.CLASS_IN, 60, "www.example.com.");

        DNSPacket packet = new PacketReader().Reader(maker.GetDNSPacketBytes);
        Assert.Equal(0x1234u, packet.ID);
        Assert.True(packet.IsResponse);
        Assert.True(packet.AuthoritativeAnswers);
        Assert.Equal("www.example.com.", packet.Questions.Single().DomainName);
        Assert.Equal(ServerType.TYPE_A, packet.Questions[0].Type);
        Assert.Equal(5, packet.AnwsersTotal);
        AAnswer a = (AAnswer)packet.Answers[0];
        Assert.Equal(600u, a.TTL);
        Assert.Equal(IPAddress.Parse("192.0.2.1"), new IPAddress(a.Address));
        MXAnswer mx = (MXAnswer)packet.Answers[1];
        Assert.Equal(10, mx.MXLevel);
        Assert.Equal("mx1.example.com.", mx.FQDN);
        SoAAnswer soa = (SoAAnswer)packet.Answers[2];
        Assert.Equal("admin.example.com.", soa.Authority);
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
        maker.StartMake(65537);
        maker.AddQuestion("example.com.", ServerType.TYPE_SOA, DNS_CLASS.CLASS_IN);
        maker.AddAuthority_SOAData("example.com.", ServerType.TYPE_SOA, DNS_CLASS.CLASS_IN, 60, "ns1.example.com.", "admin.example.com.", 1, 2, 3, 4, 5);
        byte[] bytes = maker.GetDNSPacketBytes;
        Assert.Equal(new byte[] { 0, 1, 0x83, 0x03, 0, 1, 0, 0, 0, 1, 0, 0 }, bytes.Take(12).ToArray());

        maker.Clear();
        maker.StartMake(2);
        Assert.Equal(new byte[] { 0, 2, 0x81, 0x80 }, maker.GetDNSPacketBytes.Take(4).ToArray());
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

        byte[] pointer = query.Concat(new byte[] { 0xC0, 0x10, 0, 1, 0, 1, 0, 0, 0, 5, 0, 4, 192, 0, 2, 7 }).ToArray();
        pointer[7] = 1;
        AAnswer answer = (AAnswer)reader.Reader(pointer).Answers[0];
        Assert.Equal("example.com.", answer.DomainName);
        Assert.Equal(5u, answer.TTL);

        byte[] loop = (byte[])pointer.Clone();
        loop[query.Length + 1] = (byte)query.Length;
        Assert.Null(reader.Reader(loop));
        Assert.Null(reader.Reader(query.Take(12).ToArray()));
        Assert.Null(reader.Reader(query.Take(query.Length - 3).ToArray()));
    }

    private static DNSQuery Query() { return (DNSQuery)FormatterServices.GetUninitializedObject(typeof(DNSQuery)); }

    [Fact]
    public void TopLevelDomainIsTheLongestStoredSuffixAndOneLabel()
    {
        string[] tlds = { "com.", "cn.", "com.cn." };
        DNSQuery query = Query();
        Assert.Equal("com.cn.", query.getTopLevel(tlds, "www.example.com.cn."));
        Assert.Equal("example.com.cn.", query.getTopLevelDomain(tlds, "a.www.example.com.cn."));
        Assert.Equal("example.com.", query.getTopLevelDomain(tlds, "example.com."));
        Assert.Equal("cn.", query.getTopLevel(tlds, "cn."));
        Assert.Equal("", query.getTopLevel(tlds, ""));
        Assert.Equal("host.example.com.", query.getPercentDomain("ns3.host.example.com."));
        Assert.Equal("", query.getPercentDomain("single."));
        Assert.Equal("a.", GBC.FQDNFormat("a"));
    }

    [Fact]
    public void NetmarkRangesAreInclusiveAndTheFirstMatchWins()
    {
        string dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "netmark-tests-" + System.Guid.NewGuid().ToString("N"));
        System.Environment.SetEnvironmentVariable("MONGO_STANDIN_DIR", dir);
        MongoServer mongoServer = MongoServer.Create("mongodb://127.0.0.1:27017/zone");
        mongoServer.Connect();
        MongoCollection netmarks = mongoServer.GetDatabase("zone").GetCollection("netmarks");
        netmarks.Insert(new BsonDocument { { "mark", "small" }, { "ip", "198.51.100.10" }, { "mask", 31 }, { "offset", 1L }, { "address", 0xC633640AL } });
        netmarks.Insert(new BsonDocument { { "mark", "wide" }, { "ip", "198.51.100.0" }, { "mask", 24 }, { "offset", 255L }, { "address", 0xC6336400L } });

        GBC g = new GBC();
        g.mongo = (server::Alnedex.DNS.Server.Data.Mongo)FormatterServices.GetUninitializedObject(typeof(server::Alnedex.DNS.Server.Data.Mongo));
        NetMarkQuery marks = new NetMarkQuery(g);
        Assert.Equal("default", marks.GetNetmark(IPAddress.Parse("198.51.100.10")));
        g.mongo.database = mongoServer.GetDatabase("zone");
        Assert.True(marks.LoadNetmark());
        Assert.Equal("small", marks.GetNetmark(IPAddress.Parse("198.51.100.10")));
        Assert.Equal("small", marks.GetNetmark(IPAddress.Parse("198.51.100.11")));
        Assert.Equal("wide", marks.GetNetmark(IPAddress.Parse("198.51.100.12")));
        Assert.Equal("wide", marks.GetNetmark(IPAddress.Parse("198.51.100.255")));
        Assert.Equal("default", marks.GetNetmark(IPAddress.Parse("198.51.101.0")));

        netmarks.Insert(new BsonDocument { { "mark", "broken" }, { "ip", "not an address" }, { "mask", 24 }, { "offset", 1L }, { "address", 1L } });
        Assert.False(marks.LoadNetmark());
        Assert.Equal("small", marks.GetNetmark(IPAddress.Parse("198.51.100.10")));
        System.IO.Directory.Delete(dir, true);
    }
}

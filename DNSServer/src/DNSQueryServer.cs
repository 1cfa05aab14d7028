using System.Net;
using System.Windows.Forms;
using System.Net.Sockets;
using Alnedex.DNS.Server.Core;
using Alnedex.DNS.Server.Data;
using static Alnedex.DNS.Server.Data.ZoneData;

namespace Alnedex.DNS.Server
{
    /// <summary>
    /// DNS查询完成的监听
    /// </summary>
    /// <param name="answers">返回的Answer记录</param>
    /// <param name="questions">返回的Question记录</param>
    /// <param name="packetMaker">返回PacketMaker类的实例</param>
    /// <param name="truncation">返回是否要返回TC标记</param>
    /// <param name="queryAuthority">返回是否要求域名解析权威</param>
    /// <param name="fqdn">返回请求的FQDN名字</param>
    /// <param name="netmark">返回请求的完整的域名</param>
    /// <param name="type">返回请求的类型</param>
    /// <param name="isUDP">返回请求类型是否为UDP</param>
    /// <param name="rawData">返回原始数据</param>
    public delegate void DNSQueryEventHandler(ref byte[] rawData, ref RawDataUnit[] answers, ref DNSPacket questions, ref PacketMaker packetMaker, ref bool truncation, ref bool queryAuthority, ref string fqdn, ref string netmark, ref DNS_TYPE type, ref bool isUDP, ref IPAddress clientIP, ref string topDomain);
    /// <summary>
    /// DNS查询完成的监听
    /// </summary>
    /// <param name="answer">返回的记录</param>
    /// <param name="answerData">返回的总数据</param>
    /// <param name="truncation">返回是否要返回TC标记</param>
    /// <param name="queryAuthority">返回是否要求域名解析权威</param>
    public delegate void QueryCompletedEventHandler(ref byte[] rawData, ref byte[] answerData, ref RawDataUnit[] answer, bool truncation, bool queryAuthority, bool isUDP, IPAddress clientIP, ref string topDomain);
    /// <summary>
    /// Runs as a lookup starts. The raw bytes, parsed question, answers and top domain are passed
    /// by ref, so a handler can replace them. Truncation, authority, transport and client address
    /// are passed by value, so changes to them stay inside the handler. Unlike the completion hook,
    /// this one sees the parsed question rather than the built answer bytes.
    /// </summary>
    public delegate void QueryStartEventHandler(ref byte[] rawData, ref DNSPacket questionPacket, ref RawDataUnit[] answer, bool truncation, bool queryAuthority, bool isUDP, IPAddress clientIP, ref string topDomain);
}

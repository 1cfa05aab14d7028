/*
 * Gives callers a scope holding one MySQL and one Mongo object, created with the instance and
 * disposed together; GetDNSIPList turns the dnsiplist array of the config collection's first
 * document into strings.
 */
using System;
using Alnedex.DNS.ControlCore.Data;
using MongoDB.Bson;

/// <summary>
/// 控制逻辑作用域：打开 MySQL（作为数据操作类的默认连接）与 MongoDB，结束时关闭
/// </summary>
public class LogicControl : IDisposable
{
    private MySQL mysql = new MySQL();
    private Mongo mongo = new Mongo();

    /// <summary>
    /// DNS 服务器地址列表，保存在共享配置文档的 dnsiplist 字段
    /// </summary>
    public string[] GetDNSIPList()
    {
        BsonDocument config = mongo.GetDatabase().GetCollection("config").FindOneAs<BsonDocument>();
        // No config document gives an empty array, and so does a document without dnsiplist,
        // through the empty default below.
        if (config == null) return new string[] { };
        BsonArray list = config["dnsiplist", new BsonArray()].AsBsonArray;
        string[] ips = new string[list.Count];
        for (int i = 0; i < ips.Length; i++) ips[i] = list[i].ToString();
        return ips;
    }

    public void Dispose()
    {
        mongo.Dispose();
        mysql.Dispose();
    }
}

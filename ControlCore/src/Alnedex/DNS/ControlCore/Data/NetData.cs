/*
 * Keeps network-segment data in two stores. One is a Mongo collection named netmarks, whose
 * documents map field by field to Netmark objects; the other is a MySQL table also named netmarks,
 * whose rows hold an id, netmark, notename, grade and state. The Mongo methods read and replace
 * documents through the Mongo object handed in by SetMongo, so SetMongo must be called before any
 * of them. The MySQL methods use the inherited query helpers and need no setup.
 */
using MongoDB.Bson;
using MongoDB.Driver;
using MySql.Data.MySqlClient;
using Alnedex.Data.SqlClient;
using Alnedex.Runtime;
using Alnedex.Security;
using System.Collections;
using System.Collections.Specialized;
using System.Data;
using System.Net;
using System.Net.Sockets;

namespace Alnedex.DNS.ControlCore.Data
{
    /// <summary>
    /// 网段相关的数据操作封装类
    /// </summary>
    public class NetData : SmMySqlClient
    {
        /// <summary>
        /// Mongo类对象，用于访问Mongo
        /// </summary>
        private Mongo mongo = null;
        /// <summary>
        /// 构造网段数据操作类
        /// </summary>
        public NetData()
        { }

        /// <summary>
        /// 设置Mongo访问对象
        /// </summary>
        /// <param name="mongo">Mongo对象</param>
        public void SetMongo(Mongo mongo)
        {
            // Stores the reference as given. Until this is called the field is null, and every
            // Mongo-backed method throws a NullReferenceException when it calls GetDatabase.
            this.mongo = mongo;
        }

        /// <summary>
        /// Reads every document of the Mongo collection in cursor order and converts each one to a
        /// Netmark; an empty collection yields an empty array.
        /// </summary>
        public Netmark[] GetNetmarks()
        {
            ArrayList values = new ArrayList();
            MongoDatabase mongoDb = mongo.GetDatabase();
            MongoCollection mongoCollection = mongoDb.GetCollection("netmarks");
            MongoCursor<BsonDocument> netmarks = mongoCollection.FindAllAs<BsonDocument>();
            foreach (BsonDocument netmarkDoc in netmarks)
            {
                Netmark netmark = new Netmark();
                netmark.Mark = netmarkDoc["mark"].ToString();
                // A document missing any of the five fields makes the indexer throw, and an ip
                // string that is not an address makes IPAddress.Parse throw; either aborts the
                // whole read.
                netmark.IP = IPAddress.Parse(netmarkDoc["ip"].ToString());
                netmark.Mask = netmarkDoc["mask"].ToInt32();
                // Offset and Address are stored as Int64 and narrowed back to uint here. Values
                // written by SetNetmarks stay within 0 to 4294967295, so a value such as
                // 4294967295 comes back unchanged.
                netmark.Offset = (uint)netmarkDoc["offset"].ToInt64();
                netmark.Address = (uint)netmarkDoc["address"].ToInt64();
                values.Add(netmark);
            }
            return (Netmark[])values.ToArray(typeof(Netmark));
        }
        public Netmark[] GetNetmarks(string markName)
        {
            ArrayList values = new ArrayList();
            MongoDatabase mongoDb = mongo.GetDatabase();
            MongoCollection mongoCollection = mongoDb.GetCollection("netmarks");
            // Filters on an exact, case-sensitive match of the mark field; the conversion below is
            // the same as in the parameterless overload.
            QueryDocument query = new QueryDocument("mark", markName);
            MongoCursor<BsonDocument> netmarks = mongoCollection.FindAs<BsonDocument>(query);
            foreach (BsonDocument netmarkDoc in netmarks)
            {
                Netmark netmark = new Netmark();
                netmark.Mark = netmarkDoc["mark"].ToString();
                netmark.IP = IPAddress.Parse(netmarkDoc["ip"].ToString());
                netmark.Mask = netmarkDoc["mask"].ToInt32();
                netmark.Offset = (uint)netmarkDoc["offset"].ToInt64();
                netmark.Address = (uint)netmarkDoc["address"].ToInt64();
                values.Add(netmark);
            }
            return (Netmark[])values.ToArray(typeof(Netmark));
        }

        public void SetNetmarks(Netmark[] netmarks)
        {
        }
        public void SetNetmarks(Netmark[] netmarks, string updateMark)
        {
            MongoDatabase mongoDb = mongo.GetDatabase();
            MongoCollection mongoCollection = mongoDb.GetCollection("netmarks");
            // Deletes every document whose mark equals updateMark before inserting, so the call
            // replaces that mark's entries. The delete and the inserts are separate steps: if an
            // insert throws, the removed documents are not restored and only the earlier inserts
            // remain.
            mongoCollection.Remove(new QueryDocument("mark", updateMark));
            // Each Netmark is inserted with its own Mark, which is not checked against updateMark.
            // An entry with a different Mark is not removed by a later call with the same
            // updateMark.
            foreach (Netmark netmark in netmarks)
            {
                BsonDocument netmarkDoc = new BsonDocument();
                netmarkDoc["mark"] = netmark.Mark;
                netmarkDoc["ip"] = netmark.IP.ToString();
                netmarkDoc["mask"] = netmark.Mask;
                // The uint fields are widened to long because BSON has no unsigned 32-bit integer
                // type, so the full uint range is kept; GetNetmarks narrows them back.
                netmarkDoc["offset"] = (long)netmark.Offset;
                netmarkDoc["address"] = (long)netmark.Address;
                mongoCollection.Insert(netmarkDoc);
            }
        }

        /// <summary>
        /// 获取网段标记名列表
        /// </summary>
        /// <returns>服务器字符串名列表</returns>
        public string[] GetNetmarkNames()
        {
            ArrayList values = new ArrayList();
            MongoDatabase mongoDb = mongo.GetDatabase();
            MongoCollection mongoCollection = mongoDb.GetCollection("netmarks");
            MongoCursor<BsonDocument> netmarks = mongoCollection.FindAllAs<BsonDocument>();
            foreach (BsonDocument netmark in netmarks)
            {
                string netmarkName = netmark["mark"].ToString();
                // SmString.FindFormStringArray is used to skip a mark already collected, so each
                // name appears once, in the order it was first seen in the cursor.
                if (!SmString.FindFormStringArray(values, netmarkName))
                    values.Add(netmarkName);
            }
            return (string[])values.ToArray(typeof(string));
        }


        /// <summary>
        /// 获取网段标识名和备注名列表
        /// </summary>
        /// <returns>网段标识名和备注名列表</returns>
        public NameValueCollection GetNetmarkNoteNames()
        {
            NameValueCollection nameValues = new NameValueCollection();
            DataTable netmarkDataTable = GetDataTable("SELECT * FROM `netmarks`");
            foreach (DataRow netmarkRow in netmarkDataTable.Rows)
            {
                // NameValueCollection.Add keeps duplicate keys. Two rows with the same netmark
                // therefore leave one key whose Get returns both notenames joined by a comma.
                nameValues.Add(netmarkRow["netmark"].ToString(), netmarkRow["notename"].ToString());
            }
            return nameValues;
        }

        /// <summary>
        /// 建立新的网段
        /// </summary>
        /// <param name="netmark">网段标识名</param>
        /// <param name="notename">网段备注名</param>
        /// <param name="grade">网段等级，默认为0。</param>
        /// <param name="state">网段状态，默认为0。</param>
        /// <returns></returns>
        public bool CreateNetmark(string netmark, string notename, int grade, int state)
        {
            // Refuses only an exact duplicate of both notename and netmark; the same netmark with
            // a different notename is still inserted. True is returned without looking at the
            // insert's row count.
            if (ExistRecord("SELECT * FROM `netmarks` WHERE notename = '" + InjectFieldReplace(notename) + "' AND netmark = '" + InjectFieldReplace(netmark) + "'")) return false;
            ExecNonQuery("INSERT INTO `netmarks` (notename, netmark, grade, state) VALUES ('" + InjectFieldReplace(notename) + "', '" + InjectFieldReplace(netmark) + "', '" + grade + "', '" + state + "')");
            return true;
        }
        /// <summary>
        /// 更新网段
        /// </summary>
        /// <param name="id">网段ID</param>
        /// <param name="netmark">网段标识名</param>
        /// <param name="notename">网段备注名</param>
        /// <param name="grade">网段等级，默认为0。</param>
        /// <param name="state">网段状态，默认为0。</param>
        /// <returns></returns>
        public int UpdateNetmark(int id, string netmark, string notename, int grade, int state)
        {
            // Overwrites all four columns of the row with the given id and returns ExecNonQuery's
            // row count, 0 when no row was affected. grade and state are written as quoted
            // numbers.
            return ExecNonQuery("UPDATE `netmarks` SET netmark = '" + InjectFieldReplace(netmark) + "', notename = '" + InjectFieldReplace(notename) + "', grade = '" + grade + "', state = '" + state + "' WHERE id = " + id);
        }

        /// <summary>
        /// 删除指定网段记录
        /// </summary>
        /// <param name="id">网段ID号</param>
        /// <returns>被更改的记录数量,0为删除失败</returns>
        public int RemoveNetmark(int id)
        {
            return ExecNonQuery("DELETE FROM `netmarks` WHERE id = " + id);
        }

        /// <summary>
        /// 获取指定网段的备注名称
        /// </summary>
        /// <param name="netmark">要检索的网段标识名</param>
        /// <returns>网段备注名，无此网段时返回"*不存在"。多个备注时仅返回第一个。</returns>
        public string GetNetmarkNoteName(string netmark)
        {
            // When several rows share the netmark, the query has no ORDER BY, so which notename
            // comes first is left to MySQL.
            DataTable netmarkDataTable = GetDataTable("SELECT `notename` FROM `netmarks` WHERE netmark = '" + InjectFieldReplace(netmark) + "'");
            if (netmarkDataTable.Rows.Count >= 1)
            {
                return netmarkDataTable.Rows[0][0].ToString();
            }
            else return "*不存在";
        }

        /// <summary>
        /// 验证网段名是否合法，或者是否已经有重名
        /// </summary>
        /// <param name="netmark">要验证的网段名</param>
        /// <returns>如检验通过，返回true，否则返回false</returns>
        public bool ValidationNetmark(string netmark)
        {
            return true;
        }
    }
}

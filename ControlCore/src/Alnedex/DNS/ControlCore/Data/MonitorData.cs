/*
 * Maintains monitoring entries for DNS records in a separate MongoDB monitor database and mirrors
 * their status onto the matching record documents in the default database. The record's ObjectId
 * links the two: it is stored as recordoid in monitorlist and looked up as _id in records. Every
 * method that changes monitorlist then calls MonitorInfoChange, which stamps a new sn value in the
 * monitorinfo collection. Create and update also write a placeholder status with code -999 onto
 * the record. A syncqueue collection holds queued actions, which can be appended one at a time or
 * cleared all at once.
 */
using MongoDB.Bson;
using MongoDB.Driver;
using Alnedex.Extension;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace Alnedex.DNS.ControlCore.Data
{
    public class MonitorData
    {
        /// <summary>
        /// Used by every method and null until SetMongo runs, so any call made before then throws
        /// NullReferenceException.
        /// </summary>
        Mongo mongo = null;
        public MonitorData()
        {
        }
        public void SetMongo(Mongo mongo)
        {
            this.mongo = mongo;
        }


        /// <summary>
        /// 建立监控项目。
        /// </summary>
        /// <param name="domain">顶级域名。</param>
        /// <param name="host">域名前缀。</param>
        /// <param name="fqdn">完全限定域名。</param>
        /// <param name="ip">IP地址。</param>
        /// <param name="port">端口。</param>
        /// <param name="id">监控记录ID。</param>
        /// <param name="param">监控参数。</param>
        /// <param name="type">监控类型。</param>
        /// <param name="sourcevalue">用于监控以网址为基础URL监控类型的基础域名。</param>
        /// <param name="backvalue">标准返回数组。</param>
        /// <param name="senddata">用于监控以TCP为基础TCP发送类型的发送数据。</param>
        /// <param name="state">启用状态。</param>
        /// <returns></returns>
        public bool CreateMonitor(string domain, string host, string fqdn, IPAddress ip, int port, BsonObjectId id, string param, MONITOR_TYPE type, string sourcevalue, string[] backvalue, string senddata, int state)
        {
            // If an entry already exists for this record id, creation fails with false and nothing
            // is written.
            if (ExistMonitor(id)) return false;
            MongoCollection collection = mongo.GetDatabase(DataAccessInfo.MongoDB_monitor_database).GetCollection("monitorlist");

            BsonDocument created = new BsonDocument();
            // The record id becomes recordoid, the key that every later lookup, update and removal
            // filters on.
            created.Add("recordoid", id);
            created.Add("domain", domain);
            created.Add("host", host);
            created.Add("fqdn", fqdn);
            // The IP is stored as text; a null ip throws here, before anything is written.
            created.Add("ip", ip.ToString());
            created.Add("port", BsonInt32.Create(port));
            created.Add("type", BsonInt32.Create((int)type));
            created.Add("param", param);
            created.Add("sourcevalue", sourcevalue);
            // The expected return values are stored as a BSON array.
            created.Add("backvalue", BsonArray.Create(backvalue));
            created.Add("senddata", senddata);
            created.Add("state", BsonInt32.Create(state));
            // SafeMode.True waits for the server to acknowledge the insert, so smr.Ok reflects
            // whether it succeeded.
            SafeModeResult smr = collection.Insert(created, SafeMode.True);

            MonitorInfoChange();
            // Runs after the insert so that ExistMonitor finds the new entry; the record's
            // monitortype is set too unless type is UNDEFINE. The results of this call and of
            // MonitorInfoChange do not affect the return value.
            UpdateMonitorState(id, "刷新中", -999, type);

            return smr.Ok;
        }

        /// <summary>
        /// 更新监控摘要。
        /// </summary>
        /// <param name="id">监控记录ID。</param>
        /// <param name="port">端口。</param>
        /// <param name="param">监控参数。</param>
        /// <param name="type">监控类型。</param>
        /// <param name="backvalue">标准返回数组。</param>
        /// <param name="senddata">用于TCP发送类型的发送数据。</param>
        /// <returns></returns>
        public int UpdateMonitor(BsonObjectId id, int port, string param, MONITOR_TYPE type, string[] backvalue, string senddata)
        {
            // Only port, recordoid, type, param, backvalue and senddata change; domain, host,
            // fqdn, ip, sourcevalue and state keep their stored values.
            MongoCollection collection = mongo.GetDatabase(DataAccessInfo.MongoDB_monitor_database).GetCollection("monitorlist");

            BsonDocument updated = new BsonDocument();
            updated.Add("port", BsonInt32.Create(port));
            updated.Add("recordoid", id);
            updated.Add("type", BsonInt32.Create((int)type));
            updated.Add("param", param);
            updated.Add("backvalue", BsonArray.Create(backvalue));
            updated.Add("senddata", senddata);
            UpdateDocument ud = new UpdateDocument("$set", updated);

            QueryDocument qd = new QueryDocument("recordoid", id);
            // With no multi flag, at most one document is updated, so the returned count is 0 or
            // 1.
            SafeModeResult smr = collection.Update(qd, ud, SafeMode.True);

            MonitorInfoChange();
            // The record gets a placeholder status and code -999 until new results are written.
            UpdateMonitorState(id, "更改中", -999, type);

            return smr.DocumentsAffected;
        }

        /// <summary>
        /// 检查监控摘要是否存在。
        /// </summary>
        /// <param name="id">监控记录ID。</param>
        /// <returns></returns>
        public bool ExistMonitor(BsonObjectId id)
        {
            MongoCollection collection = mongo.GetDatabase(DataAccessInfo.MongoDB_monitor_database).GetCollection("monitorlist");
            QueryDocument query = new QueryDocument();
            query.Add("recordoid", id);
            MongoCursor<BsonDocument> cursor = collection.FindAs<BsonDocument>(query);
            // True only when exactly one entry matches; zero or several matches give false.
            return cursor.Count() == 1;
        }

        /// <summary>
        /// 移除监控摘要
        /// </summary>
        /// <param name="id">监控记录ID。</param>
        /// <returns></returns>
        public int RemoveMonitor(BsonObjectId id)
        {
            // First clears the three status fields from the record document; $unset ignores the
            // value 1, which only fills each field's slot.
            MongoCollection collection = mongo.GetDatabase().GetCollection("records");
            QueryDocument query = new QueryDocument("_id", id);
            BsonDocument updatef = new BsonDocument();
            updatef.Add("monitorstate", 1);
            updatef.Add("monitorstatecode", 1);
            updatef.Add("monitortype", 1);
            UpdateDocument updated = new UpdateDocument("$unset", updatef);
            SafeModeResult smr = collection.Update(query, updated, SafeMode.True);

            // The returned count comes from this removal alone, not from the record update above
            // it.
            collection = mongo.GetDatabase(DataAccessInfo.MongoDB_monitor_database).GetCollection("monitorlist");
            query = new QueryDocument("recordoid", id);
            smr = collection.Remove(query, SafeMode.True);

            MonitorInfoChange();
            return smr.DocumentsAffected;
        }

        /// <summary>
        /// 删除顶级域名下所有监控摘要
        /// </summary>
        /// <param name="domain">顶级域名</param>
        /// <returns></returns>
        public int RemoveDomainMonitor(string domain)
        {
            MongoCollection collection = mongo.GetDatabase(DataAccessInfo.MongoDB_monitor_database).GetCollection("monitorlist");
            QueryDocument query = new QueryDocument("domain", domain);
            // Removes every entry for the domain but leaves the status fields on its record
            // documents as they are.
            SafeModeResult smr = collection.Remove(query, SafeMode.True);

            MonitorInfoChange();
            return smr.DocumentsAffected;
        }

        /// <summary>
        /// 禁用监控摘要。
        /// </summary>
        /// <param name="id">监控记录ID。</param>
        /// <returns></returns>
        public int DisableMonitor(BsonObjectId id)
        {
            // State 0 marks the entry as disabled; EnableMonitor writes 1.
            return ChangeMonitorState(id, 0);
        }

        /// <summary>
        /// 启用监控摘要。
        /// </summary>
        /// <param name="id">监控记录ID。</param>
        /// <returns></returns>
        public int EnableMonitor(BsonObjectId id)
        {
            return ChangeMonitorState(id, 1);
        }

        /// <summary>
        /// 改变监控摘要状态。
        /// </summary>
        /// <param name="id">监控记录ID。</param>
        /// <param name="state">状态。</param>
        /// <returns></returns>
        int ChangeMonitorState(BsonObjectId id, int state)
        {
            MongoCollection collection = mongo.GetDatabase(DataAccessInfo.MongoDB_monitor_database).GetCollection("monitorlist");
            QueryDocument query = new QueryDocument();
            query.Add("recordoid", id);

            // Only the entry's state field changes; the record's status fields stay as they are.
            BsonDocument updated = new BsonDocument("state", BsonInt32.Create(state));
            UpdateDocument ud = new UpdateDocument("$set", updated);
            SafeModeResult smr = collection.Update(query, ud, SafeMode.True);

            MonitorInfoChange();
            return smr.DocumentsAffected;
        }

        /// <summary>
        /// 更新监控状态。
        /// </summary>
        /// <param name="id">记录ID。</param>
        /// <param name="state">状态字符串。</param>
        /// <param name="statecode">状态代码。</param>
        /// <param name="type">监控类型。</param>
        /// <returns></returns>
        public bool UpdateMonitorState(BsonObjectId id, string state, int statecode, MONITOR_TYPE type)
        {
            // Status is written only for records that have exactly one monitoring entry; otherwise
            // the method returns false without writing.
            if (ExistMonitor(id))
            {
                MongoCollection collection = mongo.GetDatabase().GetCollection("records");
                QueryDocument query = new QueryDocument("_id", id);

                BsonDocument updated = new BsonDocument();
                updated.Add("monitorstate", state);
                updated.Add("monitorstatecode", BsonInt32.Create(statecode));
                // UNDEFINE leaves the record's existing monitortype as it is, while the status
                // text and code are still updated.
                if (type != MONITOR_TYPE.UNDEFINE)
                    updated.Add("monitortype", BsonInt32.Create((int)type));
                UpdateDocument ud = new UpdateDocument("$set", updated);
                SafeModeResult smr = collection.Update(query, ud, SafeMode.True);

                // True only when exactly one record document with this _id was updated.
                return smr.DocumentsAffected == 1;
            }
            else
                return false;
        }

        /// <summary>
        /// 监控信息更改。
        /// </summary>
        /// <returns></returns>
        public bool MonitorInfoChange()
        {
            // monitorinfo holds one change-marker document that every writer in this class
            // updates.
            MongoCollection collection = mongo.GetDatabase(DataAccessInfo.MongoDB_monitor_database).GetCollection("monitorinfo");

            BsonDocument updated = new BsonDocument();
            // sn is the current local time in 100-nanosecond ticks, so its value differs from one
            // call to the next.
            updated.Add("sn", BsonInt64.Create(DateTime.Now.Ticks));
            UpdateDocument ud = new UpdateDocument("$set", updated);
            // The empty query combined with Upsert updates the first document, or creates one when
            // the collection is empty.
            SafeModeResult smr = collection.Update(new QueryDocument(), ud ,UpdateFlags.Upsert, SafeMode.True);

            return smr.DocumentsAffected == 1;
        }

        /// <summary>
        /// 记录同步队列。
        /// </summary>
        /// <param name="action">监控同步动作。</param>
        /// <param name="_rID">RID。</param>
        /// <param name="fqdn">FQDN。</param>
        /// <param name="domain">域名。</param>
        /// <returns></returns>
        public bool WriteSyncQueues(string action, BsonObjectId _rID, string fqdn, string domain)
        {
            BsonDocument created = new BsonDocument();
            created.Add("action", action);
            created.Add("rid", _rID);
            created.Add("fqdn", fqdn);
            created.Add("domain", domain);

            MongoCollection collection = mongo.GetDatabase(DataAccessInfo.MongoDB_monitor_database).GetCollection("syncqueue");
            // Each call adds a new entry; there is no check for an existing entry with the same
            // rid or action.
            SafeModeResult smr = collection.Insert(created, SafeMode.True);
            return smr.Ok;
        }

        /// <summary>
        /// 清除同步队列。
        /// </summary>
        /// <returns></returns>
        public bool ClearSyncQueues()
        {
            MongoCollection collection = mongo.GetDatabase(DataAccessInfo.MongoDB_monitor_database).GetCollection("syncqueue");
            // Removes every queued entry, whatever its action or domain.
            SafeModeResult smr = collection.RemoveAll(SafeMode.True);
            return smr.Ok;
        }
    }
}

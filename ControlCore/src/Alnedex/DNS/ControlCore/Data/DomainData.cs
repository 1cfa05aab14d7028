/*
 * Keeps the domain table in MySQL and the list of top-level suffixes in MongoDB. Domain rows are
 * read and written through SQL strings built by concatenation, with each text value first passed
 * through InjectFieldReplace, and the row counts from ExecNonQuery decide the success flags. The
 * suffix methods and IsTopDomain use the Mongo handle stored by SetMongo, so SetMongo must run
 * before any of them or the null field throws NullReferenceException. The two stores are separate:
 * adding or deleting a domain row never touches the tlds collection.
 */
using MongoDB.Bson;
using MongoDB.Driver;
using Alnedex.Data.SqlClient;
using Alnedex.Extension;
using System;
using System.Collections;

namespace Alnedex.DNS.ControlCore.Data
{
    public class DomainData : SmMySqlClient
    {
        /// <summary>
        /// Null until SetMongo is called; only the top-level suffix methods read it, and the MySQL
        /// methods work without it.
        /// </summary>
        Mongo mongo = null;
        public DomainData()
        {
        }
        public void SetMongo(Mongo mongo)
        {
            this.mongo = mongo;
        }


        /// <summary>
        /// 添加域名。
        /// </summary>
        /// <param name="username">用户名。</param>
        /// <param name="domain">顶级域名。</param>
        /// <returns></returns>
        public STATECODE AddDomain(string username, string domain)
        {
            // Delegates with grade 1, so a domain added through this overload starts at grade 1.
            return AddDomain(username, domain, 1);
        }
        /// <summary>
        /// 添加域名。
        /// </summary>
        /// <param name="username">用户名。</param>
        /// <param name="domain">顶级域名。</param>
        /// <param name="grade">域名等级。</param>
        /// <returns></returns>
        public STATECODE AddDomain(string username, string domain, int grade)
        {
            // A null or empty user or domain returns PARAM_ERROR before any query runs.
            if (string.IsNullOrEmpty(username)) return STATECODE.PARAM_ERROR;
            if (string.IsNullOrEmpty(domain)) return STATECODE.PARAM_ERROR;
            // A domain already present under any user gives CONFLICT, because the existence check
            // looks at the domain name alone.
            if (ExistDomain(domain)) return STATECODE.CONFLICT;

            // New rows start with records 0, state 1, the given grade and the current local time
            // formatted for MySQL; the numeric values are written as quoted strings.
            int modinfo = ExecNonQuery("INSERT INTO `domains` (username, domain, records, state, grade, created_on) VALUES ('" + InjectFieldReplace(username) + "', '" + InjectFieldReplace(domain) + "', '" + 0 + "', '" + 1 + "', '" + grade + "', '" + Helper.GetMySqlDateTime(DateTime.Now) + "')");
            // Success means exactly one inserted row; any other count, including zero, maps to
            // ERROR.
            if (modinfo == 1)
                return STATECODE.SUCCESS;
            else
                return STATECODE.ERROR;
        }

        /// <summary>
        /// 验证顶级域名是否是用户的。
        /// </summary>
        /// <param name="domain">顶级域名。</param>
        /// <param name="username">用户名。</param>
        /// <returns></returns>
        public bool ValidateDomainForUser(string domain, string username)
        {
            if (string.IsNullOrEmpty(domain)) return false;
            if (string.IsNullOrEmpty(username)) return false;

            // Counts the rows that match both user and domain; any nonzero count means the user
            // owns the domain.
            int count = GetRecordCount("SELECT * FROM `domains` WHERE username = '" + InjectFieldReplace(username) + "' AND domain = '" + InjectFieldReplace(domain) + "'");
            if (count == 0)
                return false;
            else
                return true;
        }

        /// <summary>
        /// 更改用户所拥有的指定域名到新用户名下。
        /// </summary>
        /// <param name="domain">顶级域名。</param>
        /// <param name="newUsername">新用户名。</param>
        /// <param name="oldUsername">历史用户名。</param>
        /// <returns></returns>
        public bool ChangeDomainOwner(string domain, string newUsername, string oldUsername)
        {
            // Only a row still owned by oldUsername moves, so a stale owner name leaves the row
            // unchanged and returns false.
            int modinfo = ExecNonQuery("UPDATE `domains` SET username = '" + InjectFieldReplace(newUsername) + "' WHERE username = '" + InjectFieldReplace(oldUsername) + "' AND domain = '" + InjectFieldReplace(domain) + "'");
            // True for any count of changed rows above zero.
            if (modinfo == 0)
                return false;
            else
                return true;
        }
        /// <summary>
        /// 更改用户所拥有的指定域名到新用户名下。
        /// </summary>
        /// <param name="domain">顶级域名。</param>
        /// <param name="newUsername">新用户名。</param>
        /// <returns></returns>
        public bool ChangeDomainOwner(string domain, string newUsername)
        {
            // Unlike the three-argument form, this moves the domain whatever its current owner is.
            int modinfo = ExecNonQuery("UPDATE `domains` SET username = '" + InjectFieldReplace(newUsername) + "' WHERE domain = '" + InjectFieldReplace(domain) + "'");
            if (modinfo == 0)
                return false;
            else
                return true;
        }

        /// <summary>
        /// 顶级域名是否存在。
        /// </summary>
        /// <param name="domain">顶级域名。</param>
        /// <returns></returns>
        public bool ExistDomain(string domain)
        {
            // Checks across all users; AddDomain relies on this to reject a name that is already
            // taken.
            return ExistRecord("SELECT * FROM `domains` WHERE domain = '" + InjectFieldReplace(domain) + "'");
        }

        /// <summary>
        /// 获取域名名总数。
        /// </summary>
        /// <returns></returns>
        public int GetDomainsTotal()
        {
            // Counts every row in the domains table, whatever its user or state.
            return GetRecordCount("SELECT * FROM `domains`");
        }

        /// <summary>
        /// 获取顶级域名列表
        /// </summary>
        /// <returns></returns>
        public string[] GetTopLevelDomains()
        {
            // Reads the tlds collection from the default database of the stored Mongo handle.
            MongoDatabase database = mongo.GetDatabase();
            MongoCollection collection = database.GetCollection("tlds");
            // Sorts ascending on the tld field, so the returned array is in alphabetical order.
            MongoCursor<BsonDocument> cursor = collection.FindAllAs<BsonDocument>().SetSortOrder(new string[] { "tld" });
            ArrayList arrayList = new ArrayList();
            foreach (BsonDocument doc in cursor)
            {
                // A document with no tld field adds an empty string instead of throwing.
                arrayList.Add(doc["tld", ""].ToString());
            }
            // An empty collection yields an empty array, not null.
            return (string[])arrayList.ToArray(typeof(string));
        }
        /// <summary>
        /// 增加顶级域名
        /// </summary>
        /// <param name="tld">比如com.cn。</param>
        public void AddTopLevelDomain(string tld)
        {
            // Trim runs first, so a null argument throws NullReferenceException; the formatted
            // result is then checked for emptiness.
            tld = Helper.FQDNFormat(tld.Trim());
            if (string.IsNullOrEmpty(tld)) return;

            MongoCollection collection = mongo.GetDatabase().GetCollection("tlds");
            BsonDocument document = new BsonDocument();
            document.Add("tld", tld);
            // Every new suffix is stored with sort 0.
            document.Add("sort", BsonInt32.Create(0));
            collection.Insert(document);
        }

        /// <summary>
        /// 更新顶级域名。
        /// </summary>
        /// <param name="tld">比如com.cn。</param>
        /// <param name="newTld">新的顶级域名。</param>
        /// <returns></returns>
        public bool UpdateTopLevelDomain(string tld, string newTld)
        {
            // The replacement is checked before the old name is normalized; an empty replacement
            // returns false without touching the database.
            newTld = Helper.FQDNFormat(newTld.Trim());
            if (string.IsNullOrEmpty(newTld)) return false;
            // The old name is normalized the same way so that it matches the form
            // AddTopLevelDomain stored.
            tld = Helper.FQDNFormat(tld.Trim());

            MongoCollection collection = mongo.GetDatabase().GetCollection("tlds");

            BsonDocument updated = new BsonDocument();
            updated.Add("tld", newTld);
            // The update also resets sort to 0.
            updated.Add("sort", BsonInt32.Create(0));
            QueryDocument qd = new QueryDocument("tld", tld);
            UpdateDocument ud = new UpdateDocument("$set", updated);
            // SafeMode.True waits for the server's acknowledgement, so DocumentsAffected reports
            // the real outcome; with no multi flag, only the first matching document changes.
            SafeModeResult smr = collection.Update(qd, ud, SafeMode.True);

            // False when no document had the old name.
            return smr.DocumentsAffected != 0;
        }

        /// <summary>
        /// 删除顶级域名。
        /// </summary>
        /// <param name="domain">比如com.cn。</param>
        /// <returns></returns>
        public bool DeleteTopLevelDomain(string domain)
        {
            domain = Helper.FQDNFormat(domain.Trim());
            MongoCollection collection = mongo.GetDatabase().GetCollection("tlds");
            QueryDocument query = new QueryDocument("tld", domain);
            // Remove with no flags deletes every document whose tld matches; the result is true if
            // at least one was deleted.
            SafeModeResult smr = collection.Remove(query, SafeMode.True);
            return smr.DocumentsAffected != 0;
        }

        /// <summary>
        /// 记录域名记录改变。
        /// </summary>
        /// <param name="domain">域名。</param>
        /// <param name="add">是否增加。</param>
        /// <param name="remove">是否移除。</param>
        /// <param name="change">是否改变。</param>
        public void RecordChange(string domain, bool add, bool remove, bool change)
        {
            // records is a per-domain counter: add increments it and remove decrements it, so
            // passing both runs two updates that cancel out.
            if (add)
                ExecNonQuery("UPDATE `domains` SET records = records + 1 WHERE domain = '" + InjectFieldReplace(domain) + "'");
            if (remove)
                ExecNonQuery("UPDATE `domains` SET records = records - 1 WHERE domain = '" + InjectFieldReplace(domain) + "'");
        }

        /// <summary>
        /// 按照顶级域名删除域名。
        /// </summary>
        /// <param name="domain">顶级域名。</param>
        /// <returns></returns>
        public bool DeleteDomain(string domain)
        {
            // True only when exactly one row was deleted; a domain that does not exist gives
            // false.
            if (ExecNonQuery("DELETE FROM `domains` WHERE domain = '" + InjectFieldReplace(domain) + "'") == 1)
                return true;
            return false;
        }

        /// <summary>
        /// 按照用户名删除域名。
        /// </summary>
        /// <param name="username">用户名。</param>
        /// <returns></returns>
        public int DeleteDomainByUser(string username)
        {
            // Returns the number of rows deleted, which is zero when the user has no domains.
            return ExecNonQuery("DELETE FROM `domains` WHERE username = '" + InjectFieldReplace(username) + "'");
        }

        /// <summary>
        /// 是否是顶级域名。
        /// </summary>
        /// <param name="domain">比如www.baidu.com。</param>
        /// <returns></returns>
        public bool IsTopDomain(string domain)
        {
            // Reloads the suffix list from MongoDB on every call, then returns true when
            // Helper.getTopLevelDomain maps the name to itself.
            return Helper.getTopLevelDomain(GetTopLevelDomains(), domain) == domain;
        }

        /// <summary>
        /// 获得域名等级。
        /// </summary>
        /// <param name="domain">顶级域名。</param>
        /// <returns></returns>
        public int GetDomainGrade(string domain)
        {
            // -1 signals that no row exists for the domain.
            int grade = -1;
            System.Data.DataTable dt = GetDataTable("SELECT * FROM `domains` WHERE domain = '" + InjectFieldReplace(domain) + "'");
            // Only the first row is read; a grade that is not an integer makes int.Parse throw.
            if (dt.Rows.Count != 0) grade = int.Parse(dt.Rows[0]["grade"].ToString());
            return grade;
        }
        /// <summary>
        /// 按顶级域名获取用户名。
        /// </summary>
        /// <param name="domain">顶级域名。</param>
        /// <returns></returns>
        public string GetDomainUsername(string domain)
        {
            // Stays null when no row matches, so callers must check for null.
            string username = null;
            System.Data.DataTable dt = GetDataTable("SELECT * FROM `domains` WHERE domain = '" + InjectFieldReplace(domain) + "'");
            if (dt.Rows.Count != 0) username = dt.Rows[0]["username"].ToString();
            return username;
        }

        /// <summary>
        /// 更改域名等级。
        /// </summary>
        /// <param name="domain">顶级域名。</param>
        /// <param name="grade">域名等级。</param>
        /// <returns></returns>
        public bool ChangeDomainGrade(string domain, int grade)
        {
            // True only when exactly one row reports a change.
            return ExecNonQuery("UPDATE `domains` SET grade = '" + grade + "' WHERE domain = '" + InjectFieldReplace(domain) + "'") == 1;
        }
        /// <summary>
        /// 更改状态。
        /// </summary>
        /// <param name="domain">顶级域名。</param>
        /// <param name="state">顶级域名状态。</param>
        /// <returns></returns>
        public bool ChangeState(string domain, DOMAIN_STATE state)
        {
            // The enum is written as its integer value, without quotes.
            return ExecNonQuery("UPDATE `domains` SET state = " + (int)state + " WHERE domain = '" + InjectFieldReplace(domain) + "'") == 1;
        }

        /// <summary>
        /// 获取用户所拥有的所有域名。
        /// </summary>
        /// <param name="username">用户名。</param>
        /// <returns></returns>
        public string[] GetUserDomains(string username)
        {
            ArrayList aList = new ArrayList();
            // An unknown user yields an empty array.
            System.Data.DataTable dt = GetDataTable("SELECT * FROM `domains` WHERE username = '" + InjectFieldReplace(username) + "'");
            foreach (System.Data.DataRow dr in dt.Rows)
            {
                aList.Add(dr["domain"].ToString());
            }
            return (string[])aList.ToArray(typeof(string));
        }
    }
}

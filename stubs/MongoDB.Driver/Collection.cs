// Stand-in for the legacy MongoDB driver and the server behind it: collections kept as files of
// BSON documents, with equality and $ne matching, $set and $unset updates, upserts and sorting.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;

namespace MongoDB.Driver
{
    public interface IMongoQuery { }
    public interface IMongoUpdate { }

    [Flags]
    public enum UpdateFlags { None = 0, Upsert = 1, Multi = 2 }

    public class SafeMode
    {
        public static readonly SafeMode True = new SafeMode();
    }

    public class SafeModeResult
    {
        public bool Ok { get; private set; }
        public int DocumentsAffected { get; private set; }
        internal SafeModeResult(int documentsAffected) { Ok = true; DocumentsAffected = documentsAffected; }
    }

    public class QueryDocument : BsonDocument, IMongoQuery
    {
        public QueryDocument() { }
        public QueryDocument(string name, BsonValue value) : base(name, value) { }

        /// <summary>Adds a field; an enum value is stored as its number.</summary>
        public QueryDocument Add(string name, object value)
        {
            base.Add(name, value is Enum ? Convert.ToInt32(value) : BsonValue.Create(value));
            return this;
        }
    }

    public class UpdateDocument : BsonDocument, IMongoUpdate
    {
        public UpdateDocument(string name, BsonValue value) : base(name, value) { }
    }

    public class MongoCollection
    {
        private static readonly object processLock = new object();
        private readonly string path;

        internal MongoCollection(string path) { this.path = path; }

        /// <summary>
        /// Runs action on the stored documents under a lock that other threads and processes
        /// respect; with write set, the documents are stored again afterwards.
        /// </summary>
        internal R Access<R>(Func<List<BsonDocument>, R> action, bool write)
        {
            // Each call loads the whole collection file, and rewrites it after a write, under a
            // process lock and a byte lock on a side file, whereas the real driver sends one
            // request to a server.
            lock (processLock)
            {
                using (FileStream lockFile = new FileStream(path + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite))
                {
                    while (true)
                    {
                        try { lockFile.Lock(0, 1); break; }
                        catch (IOException) { Thread.Sleep(2); }
                    }
                    try
                    {
                        List<BsonDocument> docs = load();
                        R result = action(docs);
                        if (write) save(docs);
                        return result;
                    }
                    finally { lockFile.Unlock(0, 1); }
                }
            }
        }

        private List<BsonDocument> load()
        {
            List<BsonDocument> docs = new List<BsonDocument>();
            if (!File.Exists(path)) return docs;
            byte[] bytes = File.ReadAllBytes(path);
            for (int at = 0; at < bytes.Length;)
            {
                int length = BitConverter.ToInt32(bytes, at);
                byte[] one = new byte[length];
                Array.Copy(bytes, at, one, 0, length);
                docs.Add(BsonSerializer.Deserialize<BsonDocument>(one));
                at += length;
            }
            return docs;
        }

        private void save(List<BsonDocument> docs)
        {
            string temp = path + ".tmp";
            using (FileStream stream = new FileStream(temp, FileMode.Create))
                foreach (BsonDocument doc in docs) { byte[] b = doc.ToBson(); stream.Write(b, 0, b.Length); }
            if (File.Exists(path)) File.Delete(path);
            File.Move(temp, path);
        }

        internal static BsonDocument QueryOf(IMongoQuery query)
        {
            Builders.QueryComplete complete = query as Builders.QueryComplete;
            return complete != null ? complete.Query : (BsonDocument)query;
        }

        internal static bool Matches(BsonDocument doc, BsonDocument query)
        {
            foreach (BsonElement condition in query)
            {
                BsonValue actual;
                // A field is looked up by its whole name, so a dotted path does not reach into
                // subdocuments and an array is not searched for the value, unlike the real server;
                // a condition with a null value fails on a missing field here, where MongoDB
                // matches it.
                bool has = doc.TryGetValue(condition.Name, out actual);
                if (isOperators(condition.Value))
                {
                    foreach (BsonElement op in condition.Value.AsBsonDocument)
                    {
                        // Only $ne is known here; any other operator, such as $gt or $in, throws,
                        // though the real server supports them.
                        if (op.Name != "$ne") throw new NotSupportedException("query operator " + op.Name);
                        if (has && same(actual, op.Value)) return false;
                    }
                }
                else if (!has || !same(actual, condition.Value)) return false;
            }
            return true;
        }

        private static bool isOperators(BsonValue value)
        {
            return value.IsBsonDocument && value.AsBsonDocument.ElementCount > 0 && value.AsBsonDocument.GetElement(0).Name.StartsWith("$");
        }

        private static bool same(BsonValue a, BsonValue b)
        {
            if (a.IsNumeric && b.IsNumeric) return a.ToDouble() == b.ToDouble();
            return a.Equals(b);
        }

        private static void apply(BsonDocument doc, BsonDocument update)
        {
            foreach (BsonElement op in update)
            {
                // Only $set and $unset are applied; other operators throw, and an update without
                // operators, which the real server treats as a full replacement, fails here too.
                foreach (BsonElement field in op.Value.AsBsonDocument)
                {
                    if (op.Name == "$set") doc[field.Name] = field.Value;
                    else if (op.Name == "$unset") doc.Remove(field.Name);
                    else throw new NotSupportedException("update operator " + op.Name);
                }
            }
        }

        private static void giveId(BsonDocument doc)
        {
            if (!doc.Contains("_id")) doc.InsertAt(0, new BsonElement("_id", ObjectId.GenerateNewId()));
        }

        public MongoCursor<T> FindAs<T>(IMongoQuery query) { return new MongoCursor<T>(this, QueryOf(query)); }
        public MongoCursor<T> FindAllAs<T>() { return new MongoCursor<T>(this, new BsonDocument()); }
        public T FindOneAs<T>() { return FindAllAs<T>().FirstOrDefault(); }
        public T FindOneAs<T>(IMongoQuery query) { return FindAs<T>(query).FirstOrDefault(); }
        public long Count() { return Access(docs => docs.Count, false); }

        public SafeModeResult Insert(BsonDocument document) { return Insert(document, SafeMode.True); }

        public SafeModeResult Insert(BsonDocument document, SafeMode safeMode)
        {
            giveId(document);
            return Access(docs => { docs.Add(document); return new SafeModeResult(1); }, true);
        }

        /// <summary>Replaces the document with the same _id, or inserts it.</summary>
        public SafeModeResult Save(BsonDocument document, SafeMode safeMode)
        {
            giveId(document);
            return Access(docs =>
            {
                int at = docs.FindIndex(d => d["_id"].Equals(document["_id"]));
                if (at >= 0) docs[at] = document; else docs.Add(document);
                return new SafeModeResult(1);
            }, true);
        }

        public SafeModeResult Update(IMongoQuery query, IMongoUpdate update, SafeMode safeMode)
        {
            return Update(query, update, UpdateFlags.None, safeMode);
        }

        /// <summary>Updates the first match, or every match with Multi; Upsert inserts when none matches.</summary>
        public SafeModeResult Update(IMongoQuery query, IMongoUpdate update, UpdateFlags flags, SafeMode safeMode)
        {
            BsonDocument q = QueryOf(query);
            return Access(docs =>
            {
                int n = 0;
                foreach (BsonDocument doc in docs.Where(d => Matches(d, q)))
                {
                    apply(doc, (BsonDocument)update);
                    n++;
                    if ((flags & UpdateFlags.Multi) == 0) break;
                }
                if (n == 0 && (flags & UpdateFlags.Upsert) != 0)
                {
                    BsonDocument created = new BsonDocument(q.Where(e => !isOperators(e.Value)));
                    apply(created, (BsonDocument)update);
                    giveId(created);
                    docs.Add(created);
                    n = 1;
                }
                return new SafeModeResult(n);
            }, true);
        }

        public SafeModeResult Remove(IMongoQuery query) { return Remove(query, SafeMode.True); }

        public SafeModeResult Remove(IMongoQuery query, SafeMode safeMode)
        {
            BsonDocument q = QueryOf(query);
            return Access(docs => new SafeModeResult(docs.RemoveAll(d => Matches(d, q))), true);
        }

        public SafeModeResult RemoveAll(SafeMode safeMode)
        {
            return Access(docs => { int n = docs.Count; docs.Clear(); return new SafeModeResult(n); }, true);
        }
    }

    public class MongoCollection<T> : MongoCollection
    {
        internal MongoCollection(string path) : base(path) { }
    }

    /// <summary>The documents that match a query, read when enumerated or counted.</summary>
    public class MongoCursor<T> : IEnumerable<T>
    {
        private readonly MongoCollection collection;
        private readonly BsonDocument query;
        private string[] sortKeys = new string[0];

        internal MongoCursor(MongoCollection collection, BsonDocument query)
        {
            this.collection = collection;
            this.query = query;
        }

        /// <summary>Sorts ascending by the keys, the first key first.</summary>
        public MongoCursor<T> SetSortOrder(params string[] keys)
        {
            sortKeys = keys;
            return this;
        }

        public long Count()
        {
            return collection.Access(docs => docs.Count(d => MongoCollection.Matches(d, query)), false);
        }

        public IEnumerator<T> GetEnumerator()
        {
            List<BsonDocument> found = collection.Access(docs => docs.Where(d => MongoCollection.Matches(d, query)).ToList(), false);
            IEnumerable<BsonDocument> ordered = found;
            if (sortKeys.Length > 0)
            {
                IOrderedEnumerable<BsonDocument> sorted = found.OrderBy(d => d.GetValue(sortKeys[0], BsonNull.Value));
                foreach (string key in sortKeys.Skip(1)) sorted = sorted.ThenBy(d => d.GetValue(key, BsonNull.Value));
                ordered = sorted;
            }
            return ordered.Cast<object>().Cast<T>().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }
}

namespace MongoDB.Driver.Builders
{
    public class QueryComplete : IMongoQuery
    {
        public BsonDocument Query { get; private set; }
        public QueryComplete(BsonDocument query) { Query = query; }
    }
}

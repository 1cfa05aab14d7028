/*
 * Maps IPv4 client addresses to a mark string using address ranges loaded from the netmarks
 * collection. LoadNetmark builds one Netmark per document and swaps in the whole buffer only after
 * every document parses; on any error the previous buffer stays. GetNetmark turns the address into
 * an integer and returns the mark of the first range containing it, or "default". RetryLoadNetmark
 * blocks, retrying every five seconds until a load succeeds.
 */
using System;
using System.Collections;
using System.Net;
using MongoDB.Driver;
using MongoDB.Bson;
using System.Threading;
using Alnedex.DNS.Server.Common;

namespace Alnedex.DNS.Server
{
    public class NetMarkQuery
    {
        private GBC g;
        private Netmark[] netMarksBuffer = null;
        public NetMarkQuery(GBC g)
        {
            this.g = g;
        }
        public void RetryLoadNetmark()
        {
            bool failed = true;
            while (failed)
            {
                Thread.Sleep(5000);
                failed = !LoadNetmark();
            }
        }
        public bool LoadNetmark()
        {
            try
            {
                MongoCollection collection = g.mongo.database.GetCollection("netmarks");
                MongoCursor<BsonDocument> cursors = collection.FindAllAs<BsonDocument>();
                ArrayList pool = new ArrayList();
                foreach (BsonDocument net in cursors)
                {
                    Netmark act = new Netmark();
                    act.Mark = net["mark"].ToString();
                    act.IP = IPAddress.Parse(net["ip"].ToString());
                    act.Mask = net["mask"].ToInt32();
                    // Read as 64-bit, then cast to uint, so stored values up to 4294967295 keep
                    // their value.
                    act.Offset = (uint)net["offset"].ToInt64();
                    act.Address = (uint)net["address"].ToInt64();
                    pool.Add(act);
                }
                netMarksBuffer = (Netmark[])pool.ToArray(typeof(Netmark));
                g.onOutputText("load Netmarks success, " + pool.Count + " Netmarks loaded.", 1);
                return true;
            }
            catch(Exception ex)
            {
                g.onOutputText("load Netmarks error.(" + ex.Message + ")", -1);
                return false;
            }
        }
        public string GetNetmark(IPAddress ip)
        {
            uint ipUInt32 = 0;
            byte[] ByteIP = ip.GetAddressBytes();
            Array.Reverse(ByteIP);
            ipUInt32 = BitConverter.ToUInt32(ByteIP, 0);
            // Before the first successful load every address maps to "default".
            if (netMarksBuffer == null) return "default";
            foreach (Netmark act in netMarksBuffer)
            {
                if (ipUInt32 >= act.Address && ipUInt32 <= act.Address + act.Offset) return act.Mark;
            }
            return "default";
        }
    }
    /// <summary>
    /// One range entry: Address is the first address as an integer in the same byte order
    /// GetNetmark uses, and Offset is how many further addresses the range covers.
    /// </summary>
    public class Netmark
    {
        public string Mark;
        public IPAddress IP;
        public uint Address;
        public int Mask;
        public uint Offset;
    }
}

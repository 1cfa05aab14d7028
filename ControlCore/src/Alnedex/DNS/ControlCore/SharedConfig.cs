/*
 * Loads global switches from the first document of the Mongo config collection into static
 * properties. LoadConfig must run before they are read, or they keep their default of false.
 */
using MongoDB.Bson;

namespace Alnedex.DNS.ControlCore
{
    public class SharedConfig
    {
        public static bool EnableMonitorSyncQueues { get; private set; }

        public static void LoadConfig()
        {
            using (var mongo = new Data.Mongo())
            {
                var configCollection = mongo.GetDatabase().GetCollection<BsonDocument>("config");
                var entity = configCollection.FindOneAs<BsonDocument>();
                if (entity != null)
                {
                    // A document without monitorsync yields false, and a value that is not a BSON
                    // boolean makes the cast throw.
                    EnableMonitorSyncQueues = (bool)entity["monitorsync", false];                    
                }
                else
                {
                    EnableMonitorSyncQueues = false;
                }
            }
        }
    }
}

/*
 * Writes one setting to the MySQL `config` table as an upsert. WriteConfig first updates the row
 * with the key and, only if that reports no rows, inserts a new key/value row on the same open
 * connection.
 */
using MySql.Data.MySqlClient;
using MongoDB.Driver;
using Alnedex;

namespace Alnedex.DNS.ControlCore.Data
{
    public class ConfigData : Alnedex.Data.SqlClient.SmMySqlClient
    {
        public STATECODE WriteConfig(string key, string value)
        {
            int i;
            using (MySqlConnection conn = new MySqlConnection(MySQL.Connectionstring))
            {
                conn.Open();
                using (MySqlCommand cmd = new MySqlCommand("UPDATE `config` SET `value` = @value WHERE `key` = @key", conn))
                {
                    cmd.Parameters.AddWithValue("@value", value);
                    cmd.Parameters.AddWithValue("@key", key);
                    i = cmd.ExecuteNonQuery();
                }
                // Zero rows from the UPDATE means no row has this key, so the INSERT creates it.
                // If the INSERT also reports zero rows, the method returns ERROR.
                if (i == 0)
                {
                    using (MySqlCommand cmd = new MySqlCommand("INSERT INTO `config` (`key` ,`value`) VALUES (@key, @value)", conn))
                    {
                        cmd.Parameters.AddWithValue("@key", key);
                        cmd.Parameters.AddWithValue("@value", value);
                        i = cmd.ExecuteNonQuery();
                    }
                }
            }
            if (i == 0) return STATECODE.ERROR;
            return STATECODE.SUCCESS;
        }
    }
}

/*
 * Creates a MySQL data source whose connection string is rebuilt from DataAccessInfo on every
 * access, so changed settings apply to the next instance.
 */
using MySql.Data.MySqlClient;

namespace Alnedex.DNS.ControlCore.Data
{
    public class MySQL : Alnedex.Data.SqlClient.SmMySqlClientSource
    {
        public MySQL()
        {
            base.InitData(true, Connectionstring);
        }
        public static string Connectionstring
        {
            get
            {
                MySqlConnectionStringBuilder mcnsb = new MySqlConnectionStringBuilder();
                mcnsb.Server = DataAccessInfo.MySql_Server;
                mcnsb.UserID = DataAccessInfo.MySql_UID;
                mcnsb.Password = DataAccessInfo.MySql_Pwd;
                mcnsb.Database = DataAccessInfo.MySql_Database;
                mcnsb.AllowZeroDateTime = false;
                mcnsb.CharacterSet = "utf8";
                // Passing true keeps the password in the returned string. The builder also fixes
                // the character set to utf8 and disallows zero dates.
                return mcnsb.GetConnectionString(true);
            }
        }
    }
}

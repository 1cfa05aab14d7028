/*
 * Holds the MySQL and MongoDB connection settings, a MongoDB auto-connect flag and a hash string,
 * each copied from the calling program's appSettings key of the same name. The fields are static,
 * so they are read once per application domain, when the class is first used. A missing key leaves
 * its string field null.
 */
using System.Configuration;

namespace Alnedex.DNS.ControlCore
{
    /// <summary>
    /// 数据访问设置，读取调用程序配置文件的 appSettings（同名键）
    /// </summary>
    public class DataAccessInfo
    {
        public static string MySql_Server = ConfigurationManager.AppSettings["MySql_Server"];
        public static string MySql_UID = ConfigurationManager.AppSettings["MySql_UID"];
        public static string MySql_Pwd = ConfigurationManager.AppSettings["MySql_Pwd"];
        public static string MySql_Database = ConfigurationManager.AppSettings["MySql_Database"];
        public static string MongoDB_server = ConfigurationManager.AppSettings["MongoDB_server"];
        public static string MongoDB_username = ConfigurationManager.AppSettings["MongoDB_username"];
        public static string MongoDB_password = ConfigurationManager.AppSettings["MongoDB_password"];
        public static string MongoDB_database = ConfigurationManager.AppSettings["MongoDB_database"];
        public static string MongoDB_monitor_database = ConfigurationManager.AppSettings["MongoDB_monitor_database"];
        public static bool MongoDB_AutoConnect = SmString.StringToBool(ConfigurationManager.AppSettings["MongoDB_AutoConnect"]);
        public static string HashString = ConfigurationManager.AppSettings["HashString"];
    }
}

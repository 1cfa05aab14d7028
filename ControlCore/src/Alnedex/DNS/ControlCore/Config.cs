/*
 * Holds process-wide settings in static fields and fills them from the MySQL `config` table, whose
 * rows are key/value pairs. LoadConfig opens a MySQL source, reads every row and copies each
 * recognised key into its field. The initial values stay in force for any key the table lacks, so
 * callers should run LoadConfig before they read the SMTP or site settings.
 */
using Alnedex.DNS.ControlCore.Data;
using System.Data;
using Alnedex;

namespace Alnedex.DNS.ControlCore
{
    public class Config
    {
        public static string Smtp_Host = "";
        public static string Smtp_User = "";
        public static string Smtp_Password = "";
        public static string Smtp_From = "";
        public static string Smtp_Name = "";
        public static bool Smtp_EnableTls = false;
        public static string Set_UrlServer1 = "localhost";
        public static string Name = "CookyDNS";
        public static string Set_NewUserGrade = "1";
        /// <summary>
        /// Keys match exactly and case-sensitively, and unrecognised keys are skipped. If a key
        /// appears in several rows, the last row read wins. A NULL value makes the string cast
        /// throw.
        /// </summary>
        public static void LoadConfig()
        {
            using (MySQL mysql = new MySQL())
            {
                DataTable dt = mysql.DataSource.GetDataTable("SELECT * FROM `config`");
                foreach (DataRow dr in dt.Rows)
                {
                    switch (dr["key"].ToString())
                    {
                        case "smtp_host":
                            Smtp_Host = (string)dr["value"];
                            break;
                        case "smtp_user":
                            Smtp_User = (string)dr["value"];
                            break;
                        case "smtp_password":
                            Smtp_Password = (string)dr["value"];
                            break;
                        case "smtp_from":
                            Smtp_From = (string)dr["value"];
                            break;
                        case "smtp_name":
                            Smtp_Name = (string)dr["value"];
                            break;
                        // Only this key is converted, through SmString.StringToBool. The others
                        // are stored as read, so the new-user grade stays a string.
                        case "smtp_enabletls":
                            Smtp_EnableTls = SmString.StringToBool((string)dr["value"]);
                            break;
                        case "set_urlserver1":
                            Set_UrlServer1 = (string)dr["value"];
                            break;
                        case "set_newusergrade":
                            Set_NewUserGrade = (string)dr["value"];
                            break;

                    }
                }
            }
        }
    }
}

// Stand-in for the maker's framework: MySQL access on MySql.Data.
using System;
using System.Data;
using MySql.Data.MySqlClient;

namespace Alnedex.Data.SqlClient
{
    /// <summary>
    /// Runs SQL on MySQL, one connection per call. The parameterless constructor uses the
    /// connection string that SmMySqlClientSource.InitData(true, …) made the default.
    /// </summary>
    public class SmMySqlClient
    {
        public static string DefaultConnectionString { get; private set; }
        private readonly string connectionString;

        public SmMySqlClient()
        {
            if (DefaultConnectionString == null) throw new InvalidOperationException("no MySQL connection string: SmMySqlClientSource.InitData(true, …) has not run");
            connectionString = DefaultConnectionString;
        }

        internal SmMySqlClient(string connectionString, bool makeDefault)
        {
            this.connectionString = connectionString;
            if (makeDefault) DefaultConnectionString = connectionString;
        }

        private T run<T>(string sql, Func<MySqlCommand, T> action)
        {
            using (MySqlConnection connection = new MySqlConnection(connectionString))
            using (MySqlCommand command = new MySqlCommand(sql, connection))
            {
                connection.Open();
                return action(command);
            }
        }

        public int ExecNonQuery(string sql)
        {
            return run(sql, c => c.ExecuteNonQuery());
        }

        public DataTable GetDataTable(string sql)
        {
            return run(sql, c =>
            {
                DataTable table = new DataTable();
                using (MySqlDataAdapter adapter = new MySqlDataAdapter(c)) adapter.Fill(table);
                return table;
            });
        }

        /// <summary>The number of rows the query returns.</summary>
        public int GetRecordCount(string sql)
        {
            using (DataTable table = GetDataTable(sql)) return table.Rows.Count;
        }

        public bool ExistRecord(string sql)
        {
            return GetRecordCount(sql) != 0;
        }

        /// <summary>Escapes a value for a quoted SQL string literal; null becomes empty.</summary>
        public string InjectFieldReplace(string value)
        {
            return value == null ? "" : MySqlHelper.EscapeString(value);
        }
    }

    /// <summary>A data source over one connection string.</summary>
    public class SmMySqlClientSource : IDisposable
    {
        public SmMySqlClient DataSource { get; private set; }

        /// <summary>makeDefault makes the connection string the default of SmMySqlClient.</summary>
        public void InitData(bool makeDefault, string connectionString)
        {
            DataSource = new SmMySqlClient(connectionString, makeDefault);
        }

        public void Dispose()
        {
            DataSource = null;
        }
    }
}

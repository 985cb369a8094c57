// Stand-in for the maker's TelteFen.Tools library (not served by any registry): SQLite helpers over
// Microsoft.Data.Sqlite on an already opened connection.
using System.Data;
using System.Text;
using Microsoft.Data.Sqlite;

namespace TelteFen.Tools
{
    public static class SQLDataMSLite
    {
        /// <summary>Runs the statement(s) and returns the rows changed.</summary>
        public static int SQLExecute(SqliteConnection cnn, string query)
        {
            using var cmd = cnn.CreateCommand();
            cmd.CommandText = query;
            return cmd.ExecuteNonQuery();
        }

        public static int SQLExecute(SqliteConnection cnn, StringBuilder query) => SQLExecute(cnn, query.ToString());

        /// <summary>The first column of the first row as an int (0 when there is no row).</summary>
        public static int ExecuteScaler_Int(SqliteConnection cnn, string query)
        {
            using var cmd = cnn.CreateCommand();
            cmd.CommandText = query;
            var value = cmd.ExecuteScalar();
            return value == null || value == DBNull.Value ? 0 : Convert.ToInt32(value);
        }

        /// <summary>The query's result set.</summary>
        public static DataTable GetDataTable(SqliteConnection cnn, string query)
        {
            using var cmd = cnn.CreateCommand();
            cmd.CommandText = query;
            var dt = new DataTable();
            using (var reader = cmd.ExecuteReader())
                dt.Load(reader);
            return dt;
        }

        public static DataTable GetDataTable(SqliteConnection cnn, StringBuilder query) => GetDataTable(cnn, query.ToString());

        /// <summary>Whether the table has a column of that name (PRAGMA table_info).</summary>
        public static bool ColumnExists(SqliteConnection cnn, string tableName, string columnName)
        {
            using var cmd = cnn.CreateCommand();
            cmd.CommandText = "SELECT COUNT(*) FROM pragma_table_info($table) WHERE name = $column COLLATE NOCASE;";
            cmd.Parameters.AddWithValue("$table", tableName);
            cmd.Parameters.AddWithValue("$column", columnName);
            return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
        }
    }
}

// Stand-in for the maker's TelteFen.Tools library (not served by any registry): SQL Server reads
// through Microsoft.Data.SqlClient, optionally run under an impersonated Windows login.
using System.Data;
using System.Security.Principal;
using Microsoft.Data.SqlClient;
using Microsoft.Win32.SafeHandles;

namespace TelteFen.Tools
{
    public static class SQLData
    {
        /// <summary>The first column of the first row as text (null when there is no row).</summary>
        public static Task<string> rExecuteScalerAsync_String(string connectionString, string query, SafeAccessTokenHandle token = null, int timeoutSeconds = 30)
            => RunAs(token, async () =>
            {
                using var cnn = new SqlConnection(connectionString);
                await cnn.OpenAsync();
                using var cmd = new SqlCommand(query, cnn) { CommandTimeout = timeoutSeconds };
                var value = await cmd.ExecuteScalarAsync();
                return value == null || value == DBNull.Value ? null : Convert.ToString(value);
            });

        /// <summary>The query's first result set.</summary>
        public static DataTable rGetDataTable(string connectionString, string query, SafeAccessTokenHandle token = null, int timeoutSeconds = 30)
            => RunAs(token, () =>
            {
                using var cnn = new SqlConnection(connectionString);
                cnn.Open();
                using var cmd = new SqlCommand(query, cnn) { CommandTimeout = timeoutSeconds };
                var dt = new DataTable();
                using (var reader = cmd.ExecuteReader())
                    dt.Load(reader);
                return dt;
            });

        /// <summary>The query's first result set, read asynchronously.</summary>
        public static Task<DataTable> rGetDataTableAsync(string connectionString, string query, int timeoutSeconds)
            => rGetDataTableAsync(connectionString, query, null, timeoutSeconds);

        /// <summary>The query's first result set, read asynchronously under <paramref name="token"/>'s login when given.</summary>
        public static Task<DataTable> rGetDataTableAsync(string connectionString, string query, SafeAccessTokenHandle token, int timeoutSeconds = 30)
            => RunAs(token, async () =>
            {
                using var cnn = new SqlConnection(connectionString);
                await cnn.OpenAsync();
                using var cmd = new SqlCommand(query, cnn) { CommandTimeout = timeoutSeconds };
                var dt = new DataTable();
                using (var reader = await cmd.ExecuteReaderAsync())
                    dt.Load(reader);
                return dt;
            });

        private static T RunAs<T>(SafeAccessTokenHandle token, Func<T> work)
            => token == null || token.IsInvalid ? work() : WindowsIdentity.RunImpersonated(token, work);
    }
}

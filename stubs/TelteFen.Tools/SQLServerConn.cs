// Stand-in for the maker's TelteFen.Tools library (not served by any registry): a SQL Server
// connection description that builds its connection string through Microsoft.Data.SqlClient.
using Microsoft.Data.SqlClient;

namespace TelteFen.Tools
{
    public enum AuthType
    {
        /// <summary>A Windows login; the caller impersonates it (see Util.ImpersonateLogin).</summary>
        WindowsAccount,
        /// <summary>A SQL Server login (UserName/Password).</summary>
        SQLServerAccount,
        /// <summary>The current process's (or impersonated) Windows identity.</summary>
        IntegratedSecurity,
        /// <summary>The same as WindowsAccount, under the name the watch code uses.</summary>
        Windows = WindowsAccount,
        /// <summary>The same as SQLServerAccount, under the name the watch code uses.</summary>
        SQLServer = SQLServerAccount,
    }

    public class SQLServerConn
    {
        public string SQLServerName { get; set; } = "";
        public string DatabaseName { get; set; } = "master";
        public AuthType AuthenticationType { get; set; } = AuthType.IntegratedSecurity;
        public string UserName { get; set; } = "";
        public string Password { get; set; } = "";
        /// <summary>Connect timeout in seconds.</summary>
        public int ConnectionTimeOut { get; set; } = 15;
        /// <summary>Shown to the server as the client program's name (empty: the driver's default).</summary>
        public string ApplicationName { get; set; } = "";

        /// <summary>The connection string for <paramref name="database"/> (empty: <see cref="DatabaseName"/>).</summary>
        public string ConnectionString(string database)
        {
            var builder = new SqlConnectionStringBuilder(ConnectionString());
            if (!string.IsNullOrEmpty(database)) builder.InitialCatalog = database;
            if (!string.IsNullOrEmpty(ApplicationName)) builder.ApplicationName = ApplicationName;
            return builder.ConnectionString;
        }

        public string ConnectionString()
        {
            var builder = new SqlConnectionStringBuilder
            {
                DataSource = SQLServerName,
                InitialCatalog = DatabaseName,
                ConnectTimeout = ConnectionTimeOut,
                TrustServerCertificate = true,
                IntegratedSecurity = AuthenticationType != AuthType.SQLServerAccount,
            };
            if (AuthenticationType == AuthType.SQLServerAccount)
            {
                builder.UserID = UserName ?? "";
                builder.Password = Password ?? "";
            }
            return builder.ConnectionString;
        }
    }
}

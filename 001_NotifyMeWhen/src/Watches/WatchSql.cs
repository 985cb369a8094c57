using System.Data;
using System.Data.Common;
using Microsoft.Data.Sqlite;
using Microsoft.Data.SqlClient;
using Microsoft.Win32.SafeHandles;
using TelteFen.Tools;

namespace NotifyMeWhen.Watches;

internal static partial class WatchSql
{
   private const int CommandTimeoutSeconds = 30;

   /// <summary>The linked server test procedure. Call it on the server side, which is what makes it a test of the
   /// server side's own logins and network paths.</summary>
   internal const string TestLinkedServerProcedure = "sp_testlinkedserver";

   #region Report queries

   /// <summary>Run a Report's query and hand back the result.
   ///
   /// The query is the Report's own SQL, so it gets the guards that make that safe:
   ///  - READ UNCOMMITTED, so the query can't wait behind the things it's monitoring.
   ///  - A transaction that's always rolled back, so nothing the query manages to do at all takes effect.
   ///  - An 'ApplicationIntent=ReadOnly' connection when the Report asks for one.
   ///  - A row cap, and cooperative cancellation across reading the rows.
   /// None of this stops the query from being slow. That's what the Report's TimeoutSeconds sets on the
   /// command.
   /// Throws ReportCapException when there are too many rows, and WatchCheckException (reported as red) on a SQL
   /// error.</summary>
   public static async Task<DataTable> ReportQueryAsync(ReportQueryRequest request, CancellationToken ct)
   {
      // Prepare refuses a database name outside the allowed alphabet and throws when the named
      // configuration is gone, both before any connection is tried.
      var (connectionString, config, windows) = Prepare(request.ServerConfig, request.Database);
      // Trailing semicolons and spaces are trimmed first so the appended keywords never follow an
      // empty segment.
      string csReport = connectionString.TrimEnd(';', ' ') + ";Application Name=NotifyMeWhen Report"
         + (request.ReadOnlyIntent ? ";ApplicationIntent=ReadOnly" : string.Empty);

      if (windows)
      {
         using SafeAccessTokenHandle handle = Util.ImpersonateLogin(config.Domain, config.LoginName, config.Password)
            ?? throw new InvalidOperationException($"Windows could not log in as {config.Domain}\\{config.LoginName}. Check the saved configuration.");
         // The query runs inside RunImpersonatedAsync, so the connection opens under the stored
         // login's token; the handle is disposed only after the awaited run completes.
         return await System.Security.Principal.WindowsIdentity.RunImpersonatedAsync(handle, () => RunReportQueryAsync(csReport, request, ct)).WaitAsync(ct);
      }

      // WaitAsync lets the caller stop waiting on cancellation even if the driver doesn't observe
      // the token promptly.
      return await RunReportQueryAsync(csReport, request, ct).WaitAsync(ct);
   }

   private static async Task<DataTable> RunReportQueryAsync(string connectionString, ReportQueryRequest request, CancellationToken ct)
   {
      await using var conn = new SqlConnection(connectionString);
      try
      {
         await conn.OpenAsync(ct);
      }
      catch (SqlException ex)
      {
         // A connect failure is reported with the same short, quote-hidden wording as a query
         // error.
         throw new WatchCheckException("Couldn't connect to the SQL Server: " + ReportSqlErrors.Describe(ex, request.TimeoutSeconds));
      }

      // The transaction wraps everything the query does, so the rollback in the finally block
      // undoes any writes it manages.
      await using SqlTransaction tx = (SqlTransaction)await conn.BeginTransactionAsync(System.Data.IsolationLevel.ReadUncommitted, ct);
      try
      {
         await using var cmd = conn.CreateCommand();
         cmd.Transaction = tx;
         cmd.CommandType = CommandType.Text;
         cmd.CommandText = request.Sql;
         // The Report's timeout is held to between 1 second and 1 hour; 0 would otherwise mean no
         // limit at all.
         cmd.CommandTimeout = Math.Clamp(request.TimeoutSeconds, 1, 3600);
         ReportParameters.Bind(cmd, request.Parameters);

         try
         {
            // SingleResult keeps only the first result set, so a batch with several SELECTs yields
            // one table.
            await using SqlDataReader reader = await cmd.ExecuteReaderAsync(System.Data.CommandBehavior.SingleResult, ct);
            return await ReadTableAsync(reader, cmd, request.MaxRows, ct);
         }
         catch (SqlException ex)
         {
            throw new WatchCheckException(ReportSqlErrors.Describe(ex, request.TimeoutSeconds));
         }
      }
      finally
      {
         // Rolling back is the whole point of running this inside a transaction. A rollback that can't happen
         // (the command timed out and broke the connection, say) shouldn't turn a good result into an error.
         try
         {
            // CancellationToken.None makes sure the rollback still runs when the caller's token
            // has already fired.
            await tx.RollbackAsync(CancellationToken.None);
         }
         catch (Exception ex) when (ex is InvalidOperationException or SqlException)
         {
         }
      }
   }

   /// <summary>Read a reader into a table, row cap included.
   ///
   /// Column names are the ones the result reports, blank ones named by position and duplicates numbered.
   /// A column whose .NET type can't be reported reads as string rather than failing.</summary>
   internal static async Task<DataTable> ReadTableAsync(DbDataReader reader, DbCommand? cmd, int maxRows, CancellationToken ct)
   {
      var table = new DataTable("Report") { Locale = System.Globalization.CultureInfo.InvariantCulture };
      // Names are compared ignoring case because DataTable column names are case-insensitive; "Id"
      // and "ID" would otherwise collide.
      var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      for (int c = 0; c < reader.FieldCount; c++)
      {
         string name = reader.GetName(c);
         // A blank name becomes its 1-based position, so the third unnamed column is "Column3".
         if (string.IsNullOrWhiteSpace(name)) name = $"Column{c + 1}";
         string unique = name;
         // Duplicates get a counter starting at 2: a second "Total" becomes "Total (2)", a third
         // "Total (3)".
         for (int n = 2; !used.Add(unique); n++) unique = $"{name} ({n})";
         Type type;
         try { type = reader.GetFieldType(c); }
         catch (Exception ex) when (ex is InvalidCastException or NotSupportedException or IOException) { type = typeof(string); }
         table.Columns.Add(unique, type == typeof(object) ? typeof(object) : type);
      }

      // One buffer is reused for every row; Rows.Add copies the values, so overwriting it on the
      // next row is harmless.
      var values = new object[reader.FieldCount];
      while (await reader.ReadAsync(ct))
      {
         // The check runs after a row is read and before it's added, so exactly maxRows rows are
         // allowed and reading row maxRows+1 throws.
         if (table.Rows.Count >= maxRows)
         {
            // Cancelling the command stops the server streaming the rest before the reader is
            // disposed.
            cmd?.Cancel();
            throw new ReportCapException($"The query returned more than {maxRows:N0} rows, the limit set under File > Delivery Settings.");
         }
         for (int c = 0; c < values.Length; c++)
         {
            try { values[c] = reader.GetValue(c); }
            catch (Exception ex) when (ex is InvalidCastException or FileNotFoundException or NotSupportedException or IOException)
            { throw new WatchCheckException($"Column '{table.Columns[c].ColumnName}' has a type the report can't read (geography, geometry or hierarchyid). Convert it in the query, e.g. col.ToString()."); }
         }
         table.Rows.Add(values);
      }
      return table;
   }

   #endregion

   /// <summary>The shared list of saved SQL Server configurations. Read-only here; the dialog owns writes.</summary>
   public static List<NotifyMeWhen.Models.SQLServerConfiguration> LoadConfigs()
   {
      var list = new List<NotifyMeWhen.Models.SQLServerConfiguration>();
      // The local SQLite database is shared, so reads take the same lock as writes; the lock is
      // released in finally on every path.
      Helpers.dbLock.Wait();
      try
      {
         using var conn = new SqliteConnection(Settings.x.LocalDBConnString());
         conn.Open();
         var dt = SQLDataMSLite.GetDataTable(conn, "SELECT * FROM SQLServerConfigs ORDER BY ConfigName");
         foreach (DataRow row in dt.Rows)
         {
            list.Add(new NotifyMeWhen.Models.SQLServerConfiguration
            {
               Id = row["Id"]?.ToString() ?? string.Empty,
               ConfigName = row["ConfigName"]?.ToString() ?? string.Empty,
               SQLServerName = row["SQLServerName"]?.ToString() ?? string.Empty,
               AuthType = row["AuthType"]?.ToString() ?? string.Empty,
               Domain = row["Domain"]?.ToString() ?? string.Empty,
               LoginName = row["LoginName"]?.ToString() ?? string.Empty,
               Password = row["Password"]?.ToString() ?? string.Empty
            });
         }
      }
      catch (Exception ex) { Serilog.Log.Warning(ex, "Could not read the saved SQL Server configurations"); }
      finally { Helpers.dbLock.Release(); }
      // On a read failure the list is empty (or partial), not an exception; callers then see "no
      // longer exists".
      return list;
   }

   /// <summary>The configuration names, for the watch dialog's dropdown.</summary>
   public static List<string> ConfigNames() =>
      LoadConfigs().Select(c => c.ConfigName).Where(n => n.Length > 0).ToList();

   /// <summary>
   /// The 250 ms match timeout bounds the check; \z rather than $ stops a trailing newline from
   /// slipping through.
   /// </summary>
   [System.Text.RegularExpressions.GeneratedRegex(@"^[\p{L}\p{N}_ $#@.\-]{0,128}\z", System.Text.RegularExpressions.RegexOptions.None, 250)]
   private static partial System.Text.RegularExpressions.Regex DatabaseNamePattern();

   /// <summary>Whether a database name is safe to splice into a connection string.
   ///
   /// The name goes into a string, not a bind, so the only defence is the alphabet: letters, digits, space,
   /// underscore, hyphen, dollar, hash, at, and the dot SQL Server accepts in a database name. Anything else,
   /// quotes, semicolons, backslashes, is refused rather than escaped, so there's nothing to get wrong.</summary>
   public static bool IsValidDatabaseName(string? name)
   {
      // A null or empty name is accepted, meaning no database is set and the login's default is
      // used.
      if (string.IsNullOrEmpty(name)) return true;
      try { return DatabaseNamePattern().IsMatch(name); }
      catch (System.Text.RegularExpressions.RegexMatchTimeoutException) { return false; }
   }

   /// <summary>Find the saved configuration the watch points at, and turn it into a usable connection string.
   /// Both the watch's SQL and the linked server test go through here, so they connect the same way.</summary>
   private static (string ConnectionString, NotifyMeWhen.Models.SQLServerConfiguration Config, bool Windows) Prepare(string configName, string? database)
   {
      if (!IsValidDatabaseName(database))
         throw new InvalidOperationException("The database name contains characters that aren't allowed.");
      var config = LoadConfigs().FirstOrDefault(c => string.Equals(c.ConfigName, configName, StringComparison.OrdinalIgnoreCase))
         ?? throw new InvalidOperationException($"The saved SQL Server configuration '{configName}' no longer exists.");

      bool windows = config.AuthType.Equals("Windows", StringComparison.OrdinalIgnoreCase);
      var conn = new SQLServerConn
      {
         SQLServerName = config.SQLServerName,
         AuthenticationType = windows ? AuthType.Windows : AuthType.SQLServer,
         ApplicationName = "NotifyMeWhen Watch",
         ConnectionTimeOut = 10,
      };
      if (windows)
      {
         // The third value is true only when a Windows configuration names a login; with no login
         // name the connection uses the service's own identity.
         return (conn.ConnectionString(database ?? string.Empty), config, !string.IsNullOrEmpty(config.LoginName));
      }

      conn.UserName = config.LoginName;
      conn.Password = config.Password;
      return (conn.ConnectionString(database ?? string.Empty), config, false);
   }

   /// <summary>Run a watch's query. For a Windows login that names a login, connect as that login; otherwise
   /// as the service.
   /// WaitAsync is only the safety net if the query ever slips past its command timeout.</summary>
   public static async Task<DataTable> QueryAsync(string configName, string? database, string sql, CancellationToken ct)
   {
      var (connectionString, config, windows) = Prepare(configName, database);
      if (windows)
      {
         using SafeAccessTokenHandle handle = Util.ImpersonateLogin(config.Domain, config.LoginName, config.Password)
            ?? throw new InvalidOperationException($"Windows could not log in as {config.Domain}\\{config.LoginName}. Check the saved configuration.");
         // This path passes the handle to the helper instead of wrapping the call in
         // RunImpersonatedAsync.
         return await SQLData.rGetDataTableAsync(connectionString, sql, handle, CommandTimeoutSeconds).WaitAsync(ct);
      }
      return await SQLData.rGetDataTableAsync(connectionString, sql, CommandTimeoutSeconds).WaitAsync(ct);
   }

   /// <summary>Ask the watch's SQL Server whether it can reach a linked server.
   ///
   /// linkedServerName is bound as a parameter rather than spliced, so no name can turn this into something else.
   /// Returns null when the link answered, otherwise a sentence for the watch to say.
   /// Throws WatchCheckException when the SQL Server itself can't be reached, so the watch shows red.</summary>
   public static async Task<string?> TestLinkedServerAsync(string configName, string linkedServerName, int timeoutSeconds, CancellationToken ct)
   {
      // 128 matches the parameter's NVarChar length, so a longer name is refused rather than
      // truncated.
      if (string.IsNullOrWhiteSpace(linkedServerName) || linkedServerName.Length > 128)
         return "The linked server name isn't valid.";
      int timeout = Math.Clamp(timeoutSeconds, 1, 60);
      // Passing null connects without a database, since the procedure needs none.
      var (connectionString, config, windows) = Prepare(configName, null);
      if (windows)
      {
         using SafeAccessTokenHandle handle = Util.ImpersonateLogin(config.Domain, config.LoginName, config.Password)
            ?? throw new InvalidOperationException($"Windows could not log in as {config.Domain}\\{config.LoginName}. Check the saved configuration.");
         return await System.Security.Principal.WindowsIdentity.RunImpersonatedAsync(handle, () =>
            RunLinkedServerTestAsync(connectionString, linkedServerName, timeout, ct)).WaitAsync(ct);
      }
      return await RunLinkedServerTestAsync(connectionString, linkedServerName, timeout, ct).WaitAsync(ct);
   }

   private static async Task<string?> RunLinkedServerTestAsync(string connectionString, string linkedServerName, int timeoutSeconds, CancellationToken ct)
   {
      await using var conn = new SqlConnection(connectionString);
      try { await conn.OpenAsync(ct); }
      catch (SqlException ex) { throw new WatchCheckException("Couldn't connect to the SQL Server: " + WatchText.Clip(ex.Message, 160)); }

      await using var cmd = conn.CreateCommand();
      cmd.CommandType = CommandType.StoredProcedure;
      cmd.CommandText = TestLinkedServerProcedure;
      cmd.CommandTimeout = timeoutSeconds;
      cmd.Parameters.Add(new SqlParameter("@servername", SqlDbType.NVarChar, 128) { Value = linkedServerName });
      var returned = cmd.Parameters.Add(new SqlParameter("@return", SqlDbType.Int) { Direction = ParameterDirection.ReturnValue });

      // A SqlException here means the server answered but the link failed, so it becomes the
      // returned sentence rather than a red check.
      try { await cmd.ExecuteNonQueryAsync(ct); }
      catch (SqlException ex)
      {
         // The server's own message is the usable part.
         return string.IsNullOrWhiteSpace(ex.Message) ? "The linked server didn't answer." : ex.Message;
      }

      // The return value is read only after the call completes; a missing value counts as 0, i.e.
      // success.
      int code = returned.Value is int n ? n : 0;
      return code == 0 ? null : $"The linked server test returned error {code}.";
   }

   /// <summary>Read a column as text, whatever it is: a value that's no longer a string becomes its text, missing becomes empty.</summary>
   public static string Str(object? value) => value is null or DBNull ? string.Empty : Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;
}

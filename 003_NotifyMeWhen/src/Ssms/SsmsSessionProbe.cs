using Microsoft.Data.SqlClient;
using NotifyMeWhen.Services;

namespace NotifyMeWhen.Ssms;

/// <summary>
/// A live observation of the watched SSMS query window's server session.
/// </summary>
public sealed record SsmsObservation(
  DateTimeOffset At,
  bool SessionVisible,
  bool Running,
  DateTime? SessionLoginTime,
  TimeSpan? RequestElapsed);

/// <summary>
/// Opens an ADO.NET connection on the watched window's behalf and asks SQL Server, once per
/// call, whether that very session is executing a request.
/// </summary>
public sealed class SsmsSessionProbe
{
  // Scoped to the exact session, its login and SSMS's program name.
  private const string ProbeSql =
    """
    SELECT s.login_time,
           r.session_id AS active_session,
           DATEDIFF(SECOND, r.start_time, SYSDATETIME()) AS elapsed_s
    FROM sys.dm_exec_sessions AS s
    LEFT JOIN sys.dm_exec_requests AS r ON r.session_id = s.session_id
    WHERE s.session_id = @spid
      AND s.is_user_process = 1
      AND s.login_name = @login
      AND s.program_name LIKE N'Microsoft SQL Server Management Studio%';
    """;

  private readonly string _connectionString;
  private readonly int _spid;
  private readonly string _login;

  private SsmsSessionProbe(string connectionString, int spid, string login)
  {
    _connectionString = connectionString;
    _spid = spid;
    _login = login;
  }

  /// <summary>
  /// Builds a probe for the given window. SQL-authenticated windows borrow the credentials of one
  /// of the user's saved SQL configurations for that server and login — the window itself never
  /// exposes a password. Throws when no suitable saved configuration exists.
  /// </summary>
  public static async Task<SsmsSessionProbe> CreateAsync(SsmsQueryWindow window)
  {
    // ApplicationName labels the probe's own connection in server-side session views, and
    // ConnectTimeout is in seconds.
    var csb = new SqlConnectionStringBuilder
    {
      DataSource = window.Server,
      // Monitoring doesn't need validated certificates, and servers with encrypted connections
      // that aren't CA-trusted must not be a reason to give up.
      TrustServerCertificate = true,
      ConnectTimeout = 5,
      ApplicationName = "NotifyMeWhen SSMS Watch"
    };

    if (window.IsWindowsLogin)
    {
      csb.IntegratedSecurity = true;
    }
    else
    {
      var configurations = await SQLServerConfigurationService.LoadAllConfigurationsAsync();
      // Comparisons ignore case and Windows-auth configurations are skipped. When several saved
      // configurations share the server and login, the first one wins.
      var match = configurations.FirstOrDefault(c =>
        string.Equals(c.SQLServerName, window.Server, StringComparison.OrdinalIgnoreCase)
        && string.Equals(c.LoginName, window.Login, StringComparison.OrdinalIgnoreCase)
        && !c.AuthType.Equals("Windows", StringComparison.OrdinalIgnoreCase));
      // A match with an empty password is treated the same as no match.
      if (match == null || string.IsNullOrEmpty(match.Password))
      {
        throw new InvalidOperationException(
          $"This window is connected as the SQL login '{window.Login}'. Save a SQL Server configuration for " +
          $"'{window.Server}' with that login (File > Server Configuration > SQL Server) so NotifyMeWhen can check the session.");
      }
      csb.UserID = match.LoginName;
      csb.Password = match.Password;
    }

    return new SsmsSessionProbe(csb.ConnectionString, window.Spid, window.Login);
  }

  /// <summary>
  /// A fresh connection is opened and disposed on each call. ADO.NET pooling may still reuse the
  /// physical connection.
  /// </summary>
  public async Task<SsmsObservation> ProbeAsync(CancellationToken ct)
  {
    using var conn = new SqlConnection(_connectionString);
    await conn.OpenAsync(ct);
    using var cmd = conn.CreateCommand();
    cmd.CommandText = ProbeSql;
    cmd.CommandTimeout = 10;
    cmd.Parameters.AddWithValue("@spid", _spid);
    cmd.Parameters.AddWithValue("@login", _login);

    using var reader = await cmd.ExecuteReaderAsync(ct);
    // No row covers a session that is gone, now owned by another login, or not an SSMS connection,
    // and all of these are reported as not visible.
    if (!await reader.ReadAsync(ct))
    {
      return new SsmsObservation(DateTimeOffset.Now, false, false, null, null);
    }

    var loginTime = reader.GetDateTime(0);
    // The LEFT JOIN leaves active_session NULL when the session has no current request.
    var active = !reader.IsDBNull(1);
    // DATEDIFF counts second boundaries, so a start at x.9 s with now at (x+1).1 s gives 1. Any
    // negative value is clamped to zero.
    TimeSpan? elapsed = active && !reader.IsDBNull(2) ? TimeSpan.FromSeconds(Math.Max(0, reader.GetInt32(2))) : null;
    return new SsmsObservation(DateTimeOffset.Now, true, active, loginTime, elapsed);
  }
}

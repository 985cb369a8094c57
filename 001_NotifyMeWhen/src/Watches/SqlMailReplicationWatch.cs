using System.Data;
using System.Globalization;
using NotifyMeWhen.Monitoring;

namespace NotifyMeWhen.Watches;

/// <summary>
/// Watches Database Mail or SQL Server replication for failures.
///
/// Mail is read from <c>msdb.dbo.sysmail_faileditems</c>. Replication is read from
/// <c>dbo.MSrepl_errors</c>, the agents' own error log. Failures older than the moment the watch
/// is switched on are never reported.
/// </summary>
public sealed class SqlMailReplicationWatchType : IWatchType
{
    /// <summary>The two things this watch can watch, each reading a different view on the instance.</summary>
    public static readonly string[] Modes = { "Database Mail fails to send", "Replication logs errors" };

    public const string ModeMail = "Database Mail fails to send";

    public const string ModeReplication = "Replication logs errors";

    public string Type => "sql.mailrepl";

    public WatchTypeInfo GetInfo()
    {
        var type = Type;
        var name = "SQL Server: Database Mail or replication failures";
        var description = "Email when Database Mail can't send a message, or the replication agents log errors.";
        var interval = 120;
        var consecutive = 30;

        var fields = new List<WatchField>
        {
            SqlWatchFields.Server(),
            new("Mode", "Email me when", "Choice", ModeMail, Modes.ToList()),
            new("Database", "Distribution database", "Text", "distribution", null,
                "Replication only: the distribution database on the distributor (usually 'distribution'). Ignored for Database Mail."),
            new("IncludeDetails", "Include the error text in the email", "Bool", "false", null,
                "Error text can contain recipient addresses, server and table names, and leaves this PC through the SOLMEVIO email relay."),
        };

        return new WatchTypeInfo(
            type, name, description, interval, consecutive, fields,
            "Database Mail is read from msdb on the server you pick. Replication errors are read from the "
            + "distribution database, so point this at the distributor. Failures from before the watch "
            + "started are not reported.");
    }

    public string? Validate(WatchConfig config)
    {
        var s = new WatchSettings(config);
        if (s.ChoiceIndex("Mode", Modes) < 0)
        {
            return "Choose when to be emailed.";
        }

        return WatchSql.IsValidDatabaseName(s.Str("Database", "")) ? null : "The database name can only contain letters, digits, spaces and _ $ # @ . -";
    }

    public IWatchRuntime CreateRuntime(WatchConfig config) => new SqlMailReplicationRuntime(config);
}

/// <summary>The runtime kept separate, as elsewhere, so it can be tested without a database.</summary>
public sealed class SqlMailReplicationRuntime : SqlWatchRuntime
{
    /// <summary>
    /// State key holding the newest failure time already reported, stored as round-trip "O" text.
    /// </summary>
    private const string MarkKey = "mailReplMark";

    private readonly bool _mail;

    public SqlMailReplicationRuntime(WatchConfig config, Func<string, CancellationToken, Task<DataTable>>? query = null)
        : base(ForMode(config), query)
    {
        // Any mode other than the exact replication text counts as mail, matching the default.
        _mail = new WatchSettings(config).Str("Mode", SqlMailReplicationWatchType.ModeMail) != "Replication logs errors";
    }

    /// <summary>Database Mail is read from msdb by its full name, so the database setting only applies to replication.</summary>
    private static WatchConfig ForMode(WatchConfig config)
    {
        if (new WatchSettings(config).Str("Mode", "") != "Replication logs errors")
        {
            // Blanks the database on a copy of the settings, so the saved config stays unchanged.
            return config with { Settings = new Dictionary<string, string>(config.Settings) { ["Database"] = string.Empty } };
        }

        return config;
    }

    public override async Task<WatchCheckResult> CheckAsync(WatchContext ctx, DateTimeOffset now, CancellationToken ct)
    {
        // Server time, not this PC's clock, so a second PC in another timezone can't skew it.
        var serverNow = await QueryAsync("SELECT GETDATE() AS server_now", ct) is { Rows.Count: > 0 } now0 && now0.Rows[0][0] is DateTime t
            ? t
            : now.LocalDateTime;

        // The first run only sets the mark and reports nothing, so failures from before the watch
        // began are never sent. Test runs never store a mark and so always stop here.
        if (!DateTime.TryParse(ctx.State.Get(MarkKey), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var mark))
        {
            if (!ctx.IsTest)
            {
                ctx.State.Set(MarkKey, serverNow.ToString("O"));
            }

            return WatchCheckResult.Ok("Watching from now on. Earlier failures are not reported.");
        }

        // Fixed invariant format so the literal in the query parses the same whatever the culture;
        // the mark is cut to milliseconds.
        var since = mark.ToString("yyyy-MM-ddTHH:mm:ss.fff", CultureInfo.InvariantCulture);

        // At most 100 rows, oldest first; the rest come on later checks because the mark moves
        // only to the newest row read.
        var table = await QueryAsync(_mail
            ? $"SELECT TOP (100) send_request_date, last_mod_date FROM msdb.dbo.sysmail_faileditems WHERE last_mod_date > '{since}' ORDER BY last_mod_date"
            : $"SELECT TOP (100) [time], error_text FROM dbo.MSrepl_errors WHERE [time] > '{since}' ORDER BY [time]", ct);
        var rows = table.Rows.Cast<DataRow>().ToList();
        if (rows.Count == 0)
        {
            return WatchCheckResult.Ok(_mail ? "No failed mail." : "No replication errors.");
        }

        // Mark from the server's clock so a second PC in another timezone can't skew it.
        var newest = rows.Select(r => r[_mail ? 1 : 0]).OfType<DateTime>().DefaultIfEmpty(serverNow).Max();
        if (!ctx.IsTest)
        {
            ctx.State.Set(MarkKey, newest.ToString("O"));
        }

        var lines = new List<string>();
        if (IncludeDetails && !_mail)
        {
            // Only replication rows carry error text; each message is clipped to 200 characters,
            // duplicates are dropped and at most 3 are kept.
            lines.AddRange(WatchText.Capped(rows.Select(r => WatchText.Clip(WatchSql.Str(r[1]), 200)).Where(t => t.Length > 0).Distinct().ToList(), 3));
        }

        var subject = _mail ? "Database Mail could not send" : "replication logged";
        var noun = _mail ? "message(s)" : "error(s)";
        return WatchCheckResult.Alert($"{rows.Count} new failure(s)", new List<WatchEvent>
        {
            WatchText.Alert(ctx, $"{subject} {rows.Count} {noun} on {ServerConfig}", lines),
        });
    }
}

/*
 * Defines the sql.version watch type, whose only field is the server. Its runtime reads six server
 * properties into snapshot items keyed by part name. SqlSnapshotRuntime reports only changed
 * items. Report parses the old and new version to decide whether the title says patched, older
 * build or just changed.
 */
using System.Data;
using Microsoft.Data.SqlClient;

namespace NotifyMeWhen.Watches;

/// <summary>
/// Watches the SQL Server version: reports when the build changes, for example after a
/// patch went on (or was rolled back).
/// </summary>
public sealed class SqlVersionWatchType : IWatchType
{
    public string Type => "sql.version";

    public Monitoring.WatchTypeInfo GetInfo() => new(Type,
        DisplayName: "SQL Server: version or patch level changed",
        Description: "Email when a SQL Server's version, patch level or edition changes: a patch was installed, rolled back, or the server failed over to a replica with a different patch level.",
        DefaultCheckSeconds: 900, MinCheckSeconds: 60,
        Fields: [SqlWatchFields.Server()],
        Notice: "Reads the product version, level, cumulative update level and edition. The first reading is the baseline and is not reported. For 'is a newer patch available' use the SQL Server patch watch.");

    /// <summary>
    /// Has nothing to check beyond the server field, so every config passes.
    /// </summary>
    public string? Validate(Monitoring.WatchConfig config) => null;

    public IWatchRuntime CreateRuntime(Monitoring.WatchConfig config) => new SqlVersionRuntime(config);
}

public sealed class SqlVersionRuntime : SqlWatchRuntime
{
    public SqlVersionRuntime(Monitoring.WatchConfig config, Func<string, CancellationToken, Task<DataTable>>? query = null) : base(config, query)
        => _snapshot = new(ReadAsync, new(Noun: "version property", ReportAdded: false, ReportRemoved: false, ReportChanged: true,
                                          ShowLabels: true, ShowDetails: true), Report, permission: "VIEW SERVER STATE");

    private readonly SqlSnapshotRuntime _snapshot;

    /// <summary>
    /// The column order must match Parts, because ReadAsync pairs the columns with Parts by index.
    /// </summary>
    public const string VersionSql = """
        SELECT CAST(SERVERPROPERTY('ProductVersion') AS nvarchar(64)) AS product_version,
               CAST(SERVERPROPERTY('ProductLevel') AS nvarchar(64)) AS product_level,
               CAST(SERVERPROPERTY('ProductUpdateLevel') AS nvarchar(64)) AS update_level,
               CAST(SERVERPROPERTY('ProductUpdateReference') AS nvarchar(64)) AS update_reference,
               CAST(SERVERPROPERTY('Edition') AS nvarchar(128)) AS edition,
               CAST(@@VERSION AS nvarchar(512)) AS banner
        """;

    /// <summary>
    /// Also sets the order of the lines in the alert, because Report sorts changes by their index
    /// here.
    /// </summary>
    private static readonly (string Key, string Label)[] Parts =
    {
        ("version", "Version"), ("level", "Level"), ("update", "Update level"),
        ("reference", "Update reference"), ("edition", "Edition"), ("banner", "Release"),
    };

    public override Task<WatchCheckResult> CheckAsync(WatchContext ctx, DateTimeOffset now, CancellationToken ct)
        => _snapshot.CheckAsync(ctx, now, ct);

    private async Task<IReadOnlyList<SnapshotItem>> ReadAsync(CancellationToken ct)
    {
        var table = await QueryAsync(VersionSql, ct);
        if (table.Rows.Count == 0) throw new WatchCheckException("SQL Server didn't report its version.");

        var row = table.Rows[0];
        var items = new List<SnapshotItem>();
        // Bounded by both lengths, so a shorter result yields fewer items instead of an index
        // error.
        for (var i = 0; i < Parts.Length && i < table.Columns.Count; i++)
        {
            var detail = WatchSql.Str(row[i]);
            if (Parts[i].Key == "banner") detail = detail.Split('\n')[0].Trim(); // a full multi-line banner is too long for a table row
            // Details are cut to 160 characters, so a change beyond that point is not noticed.
            items.Add(new SnapshotItem(Parts[i].Key, Parts[i].Label, WatchText.Clip(detail, 160)));
        }
        return items;
    }

    private static List<WatchEvent> Report(WatchContext ctx, SnapshotDiff d)
    {
        // A diff with only additions or removals produces no alert.
        if (d.Changed.Count == 0) return [];

        // When a key did not change, FirstOrDefault returns a default tuple whose items are null,
        // and the helpers then give an empty string.
        string Old(string key) => d.Changed.FirstOrDefault(c => c.Item1.Key == key).Item2?.Detail ?? string.Empty;
        string New(string key) => d.Changed.FirstOrDefault(c => c.Item1.Key == key).Item1?.Detail ?? string.Empty;

        var serverName = ctx.Config.Settings.GetValueOrDefault("ServerConfig");
        string title;
        var oldVersion = SqlHealth.ParseVersion(Old("version"));
        var newVersion = SqlHealth.ParseVersion(New("version"));
        // For example, 15.0.4355.3 followed by 15.0.4375.4 gives the "was patched" title. Parsed
        // versions that are equal while their text differs give the plain "changed" title.
        if (oldVersion is not null && newVersion is not null)
            title = newVersion > oldVersion ? $"SQL Server on {serverName} was patched: {oldVersion} -> {newVersion}"
                  : newVersion < oldVersion ? $"SQL Server on {serverName} went to an OLDER build: {oldVersion} -> {newVersion}"
                  : "SQL Server on " + serverName + " changed";
        else
            title = "SQL Server on " + serverName + " changed its version information";

        // Each line reads old -> new, and an empty value is shown as "(none)".
        var lines = d.Changed.OrderBy(c => Array.FindIndex(Parts, p => p.Key == c.Item1.Key))
            .Select(c => $"{c.Item1.Label}: {(c.Item2.Detail.Length == 0 ? "(none)" : c.Item2.Detail)} -> {(c.Item1.Detail.Length == 0 ? "(none)" : c.Item1.Detail)}")
            .ToList();
        // Added to every alert, including upgrades.
        lines.Add("A lower build can also mean the server failed over to a replica that has not been patched yet.");

        return [WatchText.Alert(ctx, title, lines)];
    }
}

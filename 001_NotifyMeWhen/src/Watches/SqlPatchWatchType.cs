using System.Data;
using System.Text.Json;
using NotifyMeWhen.Monitoring;

namespace NotifyMeWhen.Watches;

/// <summary>
/// Is a newer patch out for this SQL Server? Reads the server's build and asks the version service
/// for the newest build of that release; emails once for each newer build.
/// </summary>
public sealed class SqlPatchWatchType : IWatchType
{
    public string Type => "sql.patch";

    public WatchTypeInfo GetInfo() => new(Type,
        DisplayName: "SQL Server: a newer patch is out",
        Description: "Email when a newer cumulative update or security patch is out for the SQL Server's release than the build it runs.",
        DefaultCheckSeconds: 86400, MinCheckSeconds: 3600,
        Fields: [SqlWatchFields.Server()],
        Notice: "Reads the product version and sends it to the version service, which answers with the newest build for that release. Each newer build is emailed once. For 'the build changed' use the SQL Server version watch.");

    public string? Validate(WatchConfig config) => null;

    public IWatchRuntime CreateRuntime(WatchConfig config) => new SqlPatchRuntime(config);
}

public sealed class SqlPatchRuntime : SqlWatchRuntime
{
    private static readonly HttpClient Http = BoundedHttp.CreateClient();
    private readonly ProblemSet _newer = new();

    public SqlPatchRuntime(WatchConfig config, QueryFunc? query = null) : base(config, query) { }

    public override async Task<WatchCheckResult> CheckAsync(WatchContext ctx, DateTimeOffset now, CancellationToken ct)
    {
        DataTable t = await QueryAsync(SqlVersionRuntime.VersionSql, ct);
        if (t.Rows.Count == 0) return WatchCheckResult.Error("SQL Server didn't report its version.");
        string build = WatchSql.Str(t.Rows[0][0]);
        Version? current = SqlHealth.ParseVersion(build);
        if (current is null) return WatchCheckResult.Error($"SQL Server reported a version that can't be read: '{WatchText.Clip(build, 64)}'.");

        string service = Settings.x.SqlVersionService_Url;
        if (service.Length == 0) return WatchCheckResult.Error("No version service is set (AppConfiguration:SqlVersionService_Url).");

        (Version Build, string Name) latest;
        try { latest = await LatestAsync(service, build, ct); }
        catch (WatchCheckException x) { return WatchCheckResult.Error(x.Message); }

        bool behind = latest.Build > current;
        string newest = (latest.Build + " " + latest.Name).TrimEnd();
        string summary = behind ? $"{current} runs; {newest} is out." : $"{current} is the newest build known.";
        // Keyed on the newest build, so each newer build is emailed once.
        ProblemSet.Change ch = _newer.Update(behind ? [latest.Build.ToString()] : []);
        if (ch.New.Count > 0)
        {
            string level = (WatchSql.Str(t.Rows[0][1]) + " " + WatchSql.Str(t.Rows[0][2])).Trim();
            return WatchCheckResult.Alert(summary, new List<WatchEvent>
            {
                WatchText.Alert(ctx, $"a newer SQL Server patch is out for {ServerConfig}: {latest.Build}",
                    level.Length == 0 ? $"Running: {current}" : $"Running: {current} ({level})", $"Newest: {newest}"),
            });
        }
        if (ch.AllClear)
            return WatchCheckResult.Ok(summary, [WatchText.Alert(ctx, $"SQL Server on {ServerConfig} is on the newest build ({current})", null)]);
        return behind ? WatchCheckResult.Alert(summary) : WatchCheckResult.Ok(summary);
    }

    /// <summary>Asks the version service for the newest build of the release that <paramref name="build"/> belongs to.
    /// The answer is JSON: <c>{"latest": "16.0.4175.1", "name": "CU18"}</c>.</summary>
    private static async Task<(Version Build, string Name)> LatestAsync(string service, string build, CancellationToken ct)
    {
        const string what = "The SQL Server version service";
        string url = service + (service.Contains('?') ? "&" : "?") + "version=" + Uri.EscapeDataString(build);
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        HttpAnswer answer = await BoundedHttp.SendAsync(Http, request, what, ct, 64 * 1024, TimeSpan.FromSeconds(20));
        if (!answer.IsSuccess) throw new WatchCheckException($"{what} answered {(int)answer.Status}.");
        using JsonDocument doc = WatchHttp.ParseJson(answer.Body, what);
        Version latest = SqlHealth.ParseVersion(WatchHttp.Str(doc.RootElement, "latest"))
            ?? throw new WatchCheckException(what + " didn't name a build.");
        return (latest, WatchHttp.Str(doc.RootElement, "name"));
    }
}

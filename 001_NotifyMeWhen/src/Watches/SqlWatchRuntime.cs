using System.Data;
using NotifyMeWhen.Monitoring;

namespace NotifyMeWhen.Watches;

/// <summary>A SQL Server watch. A subclass supplies <see cref="CheckAsync"/>.</summary>
public abstract class SqlWatchRuntime : IWatchRuntime
{
    protected readonly string ServerConfig;
    protected readonly string? Database;
    protected readonly bool IncludeDetails;

    private readonly Func<string, CancellationToken, Task<DataTable>>? _query;

    protected SqlWatchRuntime(WatchConfig config, Func<string, CancellationToken, Task<DataTable>>? query = null)
    {
        WatchSettings p = new(config);
        ServerConfig = p.Str("ServerConfig");
        string db = p.Str("Database");
        // An empty database setting becomes null rather than an empty name.
        Database = string.IsNullOrEmpty(db) ? null : db;
        IncludeDetails = p.Bool("IncludeDetails");
        _query = query;
    }

    /// <summary>
    /// Runs a query on the configured server, or through the supplied query function when one was given.
    /// </summary>
    protected Task<DataTable> QueryAsync(string sql, CancellationToken ct)
        => _query == null ? WatchSql.QueryAsync(ServerConfig, Database, sql, ct) : _query(sql, ct);

    public abstract Task<WatchCheckResult> CheckAsync(WatchContext context, DateTimeOffset now, CancellationToken ct);
}

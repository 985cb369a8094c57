using NotifyMeWhen.Monitoring;

namespace NotifyMeWhen.Watches;

/// <summary>
/// Emails when a user query has been running for longer than a limit. Backups, restores and other
/// maintenance commands are ignored: they are expected to run for a long time.
/// </summary>
public sealed class SqlLongQueryWatchType : IWatchType
{
    /// <summary>
    /// Stable identifier for this watch type. Changing it breaks any saved configuration that uses
    /// the old value.
    /// </summary>
    public string Type => "sql.longquery";

    public WatchTypeInfo GetInfo()
    {
        var fields = new List<WatchField>
        {
            SqlWatchFields.Server()
        };
        fields.Add(new WatchField("MaxMinutes", "Alert when a query has run longer than (minutes)", "Number", "15", null, null, true, 1, 100_000));
        // This defaults to on, so maintenance commands are left out unless the user turns the
        // setting off.
        fields.Add(new WatchField("IgnoreMaintenance", "Ignore backups, restores and maintenance", "Bool", "true", null,
            "Backups, restores, DBCC, index rebuilds and replication readers are expected to run long."));
        // Login, host and database names identify people and machines, so including them is
        // opt-in.
        fields.Add(SqlWatchFields.Details("login, host and database names", defaultOn: false));

        return new WatchTypeInfo(
            Type,
            "SQL Server: query running too long",
            "Email when a user query has been running for longer than a limit (a runaway report, a client that stopped reading its results).",
            DefaultCheckSeconds: 60,
            MinCheckSeconds: 15,
            Fields: fields,
            Notice: "Needs VIEW SERVER STATE. The text of the query is never read.");
    }

    public string? Validate(WatchConfig config) => null;

    public IWatchRuntime CreateRuntime(WatchConfig config) => new SqlLongQueryRuntime(config);
}

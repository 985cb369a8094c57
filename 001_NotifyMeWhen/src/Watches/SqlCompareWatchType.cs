using NotifyMeWhen.Monitoring;

namespace NotifyMeWhen.Watches;

/// <summary>
/// Asks the same read-only question on two SQL Servers and emails when the two numbers differ by
/// more than allowed. The query must be a single SELECT that returns a number.
///
/// The two answers are read one after the other rather than in one transaction, so on a busy
/// database they can legitimately differ a little. <c>Allowed difference</c> is how far apart the
/// two may be before it counts, and <c>Must differ for</c> is how many times in a row it has to be
/// seen before it is said.
/// </summary>
public sealed class SqlCompareWatchType : IWatchType
{
    public string Type => "sql.compare";

    public WatchTypeInfo GetInfo()
    {
        var type = Type;
        var name = "SQL Server: two servers disagree";
        var description = "Run the same read-only query on two SQL Servers and email when the numbers differ by more than you allow.";
        var interval = 300;
        var consecutive = 30;

        var fields = new List<WatchField>
        {
            new("ServerConfig", "First SQL Server", "Choice", "", WatchSql.ConfigNames(), "Pick a server saved under File > Server Configuration > SQL Server. Use a read-only login.", true),
            new("ServerConfigB", "Second SQL Server", "Choice", "", WatchSql.ConfigNames(), null, true),
            new("Database", "Database on the first server", "Text"),
            new("DatabaseB", "Database on the second server", "Text", Hint: "Empty means the same name as the first."),
            new("Query", "Query", "MultiLine", "", null, "One SELECT that returns a number as its first value, e.g. SELECT COUNT(*) FROM Orders.", true),
            new("Tolerance", "Allowed difference", "Number", "0", Min: 0, Max: 2_000_000_000, Hint: "Rows that may differ before it counts, since two live copies are rarely identical to the row."),
            new("ConsecutiveChecks", "Must differ for (checks in a row)", "Number", "3", Min: 1, Max: 100),
            new("IncludeDetails", "Include the two numbers in the email", "Bool", "false", Hint: "Business counts leave this PC through the SOLMEVIO email relay."),
        };

        return new WatchTypeInfo(
            type, name, description, interval, consecutive, fields,
            "Only a single read-only SELECT is accepted. The two numbers are read one after the other, so "
            + "allow a little tolerance on a busy table.");
    }

    public string? Validate(WatchConfig config)
    {
        var s = new WatchSettings(config);
        // Both database names must pass the same check.
        if (!WatchSql.IsValidDatabaseName(s.Str("Database", "")) || !WatchSql.IsValidDatabaseName(s.Str("DatabaseB", "")))
        {
            return "A database name can only contain letters, digits, spaces and _ $ # @ . -";
        }

        // An empty DatabaseB takes the first database's name, so the same server with an empty
        // second database is rejected as a self-compare.
        if (string.Equals(s.Str("ServerConfig", ""), s.Str("ServerConfigB", ""), StringComparison.OrdinalIgnoreCase)
            && s.Str("Database", "") == s.Str("DatabaseB", s.Str("Database", "")))
        {
            return "Pick two different servers (or two different databases).";
        }

        // A null result means the query passes; any other value is the message shown.
        return SqlReadOnlyGuard.Check(s.Str("Query", ""));
    }

    public IWatchRuntime CreateRuntime(WatchConfig config) => new SqlCompareRuntime(config);
}

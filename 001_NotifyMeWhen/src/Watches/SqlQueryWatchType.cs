/*
 * Runs a user's read-only query on a schedule and alerts on one of five conditions about its
 * result. The watch type checks the database name, passes the query to SqlReadOnlyGuard, and makes
 * sure greater, less and equals have a value, which must be numeric for greater and less. In
 * "changes" mode the runtime keeps the first value of the first row in memory and emails whenever
 * it differs from the last value seen. For the other conditions it computes a true or false result
 * and passes it to an AlertLatch. Only the latch's Raised and Cleared changes send email. Other
 * checks report a status without an event.
 */
using System.Data;
using System.Globalization;
using NotifyMeWhen.Monitoring;

namespace NotifyMeWhen.Watches;

/// <summary>Run your own read-only query and email when the result meets a condition.</summary>
public sealed class SqlQueryWatchType : IWatchType
{
    public const string CondRows = "The query returns any rows";
    public const string CondGreater = "The first value is greater than";
    public const string CondLess = "The first value is less than";
    public const string CondEquals = "The first value equals";
    public const string CondChanges = "The first value changes";
    public static readonly string[] Conditions = { CondRows, CondGreater, CondLess, CondEquals, CondChanges };

    public string Type => "sql";

    public WatchTypeInfo GetInfo()
    {
        var fields = new List<WatchField>
        {
            SqlWatchFields.Server(),
            SqlWatchFields.Database(),
            new("Query", "Query", "MultiLine", "", null,
                "One SELECT. For a number, return it as the first column of the first row, e.g. SELECT COUNT(*) FROM Orders WHERE Status = 'Failed'.",
                Required: true),
            new("Condition", "Email me when", "Choice", CondRows, Conditions.ToList()),
            new("Value", "Value", "Text", "", null, "The number or text to compare with (for greater / less / equals)."),
            new("ConsecutiveChecks", "Must be true for (checks in a row)", "Number", "1", null,
                "Alerts once when it has been true this many checks in a row, and once when it stops.", false, 1, 100),
            SqlWatchFields.Details("the first value", false),
        };
        return new WatchTypeInfo(
            Type, "SQL Server: your own query", "Run a read-only query on a schedule and email when its result meets a condition.",
            60, 15, fields,
            "Only a single read-only SELECT is accepted. Use a login that only has read permission.");
    }

    public string? Validate(WatchConfig config)
    {
        WatchSettings p = new(config);
        if (!WatchSql.IsValidDatabaseName(p.Str("Database"))) return "The database name can only contain letters, digits, spaces and _ $ # @ . -";
        string? err = SqlReadOnlyGuard.Check(p.Str("Query"));
        if (err != null) return err;
        int c = p.ChoiceIndex("Condition", Conditions);
        if (c < 0) return "Choose when to be emailed.";
        string cond = Conditions[c];
        // Equals needs a value but accepts text. The "any rows" and "changes" conditions ignore
        // Value.
        if (cond is CondGreater or CondLess or CondEquals && p.Str("Value").Length == 0)
            return "Enter the value to compare with.";
        if ((cond == CondGreater || cond == CondLess) &&
            !decimal.TryParse(p.Str("Value"), NumberStyles.Number, CultureInfo.InvariantCulture, out _))
            return "For greater / less the value must be a number.";
        return null;
    }

    public IWatchRuntime CreateRuntime(WatchConfig config) => new SqlQueryRuntime(config);
}

public sealed class SqlQueryRuntime : SqlWatchRuntime
{
    private readonly string _query;
    private readonly string _condition;
    private readonly string _value;

    private readonly AlertLatch _latch;
    /// <summary>
    /// The baseline lives only in this runtime instance. A new runtime starts a fresh baseline and
    /// sends nothing on its first check.
    /// </summary>
    private string? _baseline;
    /// <summary>
    /// This flag tells the first check apart from a stored baseline that is an empty string.
    /// </summary>
    private bool _baselined;

    public SqlQueryRuntime(WatchConfig config) : base(config)
    {
        WatchSettings p = new(config);
        _query = p.Str("Query");
        _condition = p.Str("Condition", SqlQueryWatchType.CondRows);
        _value = p.Str("Value");
        // Math.Max keeps the required run of true checks at 1 or more, even if a stored value is 0
        // or negative.
        _latch = new(Math.Max(1, p.Int("ConsecutiveChecks", 1)), 1);
    }

    public override async Task<WatchCheckResult> CheckAsync(WatchContext ctx, DateTimeOffset now, CancellationToken ct)
    {
        DataTable t = await QueryAsync(_query, ct);
        int rows = t.Rows.Count;
        // first is null when the query returns no rows or no columns. Conditions other than "any
        // rows" treat that as not met.
        string? first = rows > 0 && t.Columns.Count > 0 ? WatchSql.Str(t.Rows[0][0]) : null;
        string summary = first == null ? "0 rows" : $"{rows} row(s); first value: {WatchText.Clip(first, 80)}";

        if (_condition == SqlQueryWatchType.CondChanges)
        {
            // No rows is treated as an empty string, so a change between no rows and an empty
            // first value is not seen.
            string v = first ?? string.Empty;
            if (!_baselined)
            {
                // the first run sets the baseline and sends nothing
                _baseline = v;
                _baselined = true;
                return WatchCheckResult.Ok(summary);
            }
            // This is an exact string comparison, so "1" and "1.0" count as a change here, unlike
            // ValuesEqual.
            if (v == _baseline)
                return WatchCheckResult.Ok(summary);
            string old = _baseline!;
            _baseline = v;
            List<string> changeLines = new();
            if (IncludeDetails) changeLines.Add("Was: " + WatchText.Clip(old, 100) + "  Now: " + WatchText.Clip(v, 100));
            // A change sends its event with an OK status and does not use the latch.
            return WatchCheckResult.Ok(summary,
                new List<WatchEvent> { WatchText.Alert(ctx, "the query result changed", changeLines) });
        }

        // The default arm covers equals and any other condition string. decimal.Parse on _value
        // relies on Validate having required a number for greater and less.
        bool met = _condition switch
        {
            SqlQueryWatchType.CondRows => rows > 0,
            SqlQueryWatchType.CondGreater or SqlQueryWatchType.CondLess =>
                first != null && decimal.TryParse(first, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal n)
                && (_condition == SqlQueryWatchType.CondGreater
                    ? n > decimal.Parse(_value, NumberStyles.Number, CultureInfo.InvariantCulture)
                    : n < decimal.Parse(_value, NumberStyles.Number, CultureInfo.InvariantCulture)),
            _ => first != null && ValuesEqual(first, _value),
        };
        // This error is returned before the latch is updated, so a missing or non-numeric result
        // neither raises nor clears an active alert.
        if ((_condition == SqlQueryWatchType.CondGreater || _condition == SqlQueryWatchType.CondLess)
            && (first == null || !decimal.TryParse(first, NumberStyles.Number, CultureInfo.InvariantCulture, out _)))
            return WatchCheckResult.Error(first == null ? "The query returned no rows, so there is no value to compare." : "The first value isn't a number: " + WatchText.Clip(first, 60));

        string[]? lines = IncludeDetails && first != null ? new[] { "Value: " + WatchText.Clip(first, 100) } : null;
        switch (_latch.Update(met))
        {
            case LatchChange.Raised:
                return WatchCheckResult.Alert(summary, new List<WatchEvent>
                {
                    WatchText.Alert(ctx,
                        "condition met: " + _condition.ToLowerInvariant()
                        + (_value.Length > 0 && _condition != SqlQueryWatchType.CondRows ? " " + WatchText.Clip(_value, 40) : string.Empty),
                        lines),
                });
            case LatchChange.Cleared:
                return WatchCheckResult.Ok(summary,
                    new List<WatchEvent> { WatchText.Alert(ctx, "condition cleared", lines) });
            default:
                // When the latch has not changed state, the status follows whether it is still
                // raised, and no email is sent.
                return _latch.Active ? WatchCheckResult.Alert(summary) : WatchCheckResult.Ok(summary);
        }
    }

    /// <summary>Numeric when both parse, so 1 equals 1.0.</summary>
    internal static bool ValuesEqual(string a, string b)
        => decimal.TryParse(a, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal x)
        && decimal.TryParse(b, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal y)
            ? x == y
            : string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
}

using System.Data;
using System.Globalization;
using System.Text.RegularExpressions;

namespace NotifyMeWhen.Watches;

/// <summary>
/// A named value a report query uses: <c>@Start  date = today - 7</c>.
/// This is the one place report text becomes a bound SQL parameter.
/// </summary>
/// <param name="RawValue">
/// The parameter's text as the user wrote it; <see cref="ReportParameters.Resolve(ReportParameterDefinition,DateOnly,DayOfWeek,out string)"/> turns it into
/// a typed value when the report runs.
/// </param>
public sealed record ReportParameterDefinition(string Name, string? TypeName, string RawValue, int Line);

/// <summary>One parameter, with its value already typed and its SqlDbType known — what a report runs with.</summary>
public sealed record ReportParameter(string Name, SqlDbType DbType, object? Value, string Display);

public static partial class ReportParameters
{
    /// <summary>The most parameters one report may have.</summary>
    public const int MaxParameters = 50;
    /// <summary>
    /// This bounds a value's text at parse time. It is also the fixed NVarChar size used when
    /// binding.
    /// </summary>
    public const int MaxValueLength = 4_000;

    public static readonly IReadOnlyDictionary<string, SqlDbType> Types = new Dictionary<string, SqlDbType>(StringComparer.OrdinalIgnoreCase)
    {
        ["int"] = SqlDbType.Int,
        ["bigint"] = SqlDbType.BigInt,
        ["bit"] = SqlDbType.Bit,
        ["decimal"] = SqlDbType.Decimal,
        ["float"] = SqlDbType.Float,
        ["date"] = SqlDbType.Date,
        ["datetime"] = SqlDbType.DateTime,
        ["datetime2"] = SqlDbType.DateTime2,
        ["varchar"] = SqlDbType.VarChar,
        ["nvarchar"] = SqlDbType.NVarChar,
    };

    [GeneratedRegex(@"^(@[A-Za-z_][A-Za-z0-9_]{0,126})(?:\s+([A-Za-z0-9]+))?\s*=\s*(.*)$", RegexOptions.CultureInvariant, 250)]
    private static partial Regex LinePattern();

    /// <summary>Reads one parameter per line — <c>@Start  date = today - 7</c>, or <c>@LoanID = '8f3a…'</c> — a
    /// blank line or one starting <c>--</c> or <c>#</c> is skipped, and a value in single quotes is always
    /// text. A line that doesn't fit puts the number of the first wrong one in <paramref name="error"/>.</summary>
    public static List<ReportParameterDefinition> Parse(string? text, out string? error)
    {
        error = null;
        var result = new List<ReportParameterDefinition>();
        if (string.IsNullOrWhiteSpace(text))
        {
            return result;
        }
        // Line endings are normalised first, so the line numbers in errors count CRLF, CR and LF
        // the same way.
        var lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        for (var i = 0; i < lines.Length; i++)
        {
            var line = lines[i].Trim();
            if (line.Length == 0 || line.StartsWith("--", StringComparison.Ordinal) || line.StartsWith('#'))
            {
                continue;
            }
            Match match;
            try
            {
                match = LinePattern().Match(line);
            }
            catch (RegexMatchTimeoutException)
            {
                // A timeout counts as a line that doesn't fit and is reported like one.
                match = Match.Empty;
            }
            if (!match.Success)
            {
                error = $"Parameter line {i + 1} should look like '@Name = value' (or '@Name type = value').";
                // Every error returns an empty list, so a caller never gets a partial set of
                // parameters.
                return [];
            }
            var name = match.Groups[1].Value;
            var type = match.Groups[2].Success ? match.Groups[2].Value : null;
            var value = match.Groups[3].Value.Trim();
            if (type is not null && !Types.ContainsKey(type))
            {
                error = $"Parameter {name}: unknown type '{type}'. Use one of: {string.Join(", ", Types.Keys)}.";
                return [];
            }
            if (value.Length > MaxValueLength)
            {
                error = $"Parameter {name}: the value is too long.";
                return [];
            }
            // Names that differ only in case count as the same parameter.
            if (result.Any(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)))
            {
                error = $"Parameter {name} is given twice.";
                return [];
            }
            result.Add(new(name, type, value, i + 1));
            // The count is checked after adding, so the error appears on the 51st parameter.
            if (result.Count > MaxParameters)
            {
                error = $"No more than {MaxParameters} parameters.";
                return [];
            }
        }
        return result;
    }

    /// <summary>The values a report run binds — relative dates worked out for <paramref name="today"/>. Anything
    /// that doesn't fit its type is a <see cref="WatchCheckException"/>: the report can't run at all.</summary>
    public static List<ReportParameter> Resolve(IEnumerable<ReportParameterDefinition> definitions, DateOnly today, DayOfWeek weekStart)
    {
        return definitions.Select(d => Resolve(d, today, weekStart, out var error) ?? throw new WatchCheckException(error!)).ToList();
    }

    public static ReportParameter? Resolve(ReportParameterDefinition d, DateOnly today, DayOfWeek weekStart, out string? error)
    {
        error = null;
        var raw = d.RawValue;
        // Either quote style counts, but only with a matching pair. A lone "'" is one character
        // and stays unquoted.
        var quoted = raw.Length >= 2 && ((raw[0] == '\'' && raw[^1] == '\'') || (raw[0] == '"' && raw[^1] == '"'));
        var text = quoted ? raw[1..^1] : raw;
        if (d.TypeName is null)
        {
            // No type given: work it out from what was written. First a relative date ("today", "7 days ago"),
            // then a literal — date, whole number, number — and only then text.
            if (quoted)
            {
                return Text(d.Name, SqlDbType.NVarChar, text);
            }
            // Only a bare null is NULL. A quoted 'null' stays the four-letter text.
            if (text.Equals("null", StringComparison.OrdinalIgnoreCase))
            {
                return new(d.Name, SqlDbType.NVarChar, DBNull.Value, "NULL");
            }
            // Order matters. Relative dates are tried before ISO dates and numbers, so "today"
            // never ends up as text, and an integer is tried before a decimal.
            if (RelativeDate.TryResolve(text, today, weekStart, out var relative))
            {
                return Date(d.Name, SqlDbType.Date, relative.ToDateTime(TimeOnly.MinValue));
            }
            if (TryIsoDate(text, out var absolute))
            {
                // The value is Date only when written as exactly yyyy-MM-dd. "2024-01-05 00:00" is
                // 16 characters long, so it binds as DateTime2 even though its time is midnight.
                return Date(d.Name, absolute.TimeOfDay == TimeSpan.Zero && text.Length == 10 ? SqlDbType.Date : SqlDbType.DateTime2, absolute);
            }
            if (long.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var whole))
            {
                // An integer outside the Int range widens to BigInt rather than failing.
                return whole is < int.MinValue or > int.MaxValue
                    ? new(d.Name, SqlDbType.BigInt, whole, whole.ToString(CultureInfo.InvariantCulture))
                    : new(d.Name, SqlDbType.Int, (int)whole, whole.ToString(CultureInfo.InvariantCulture));
            }
            // A '.' is required, so text without one that isn't an integer is treated as text.
            if (text.Contains('.') && decimal.TryParse(text, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var fraction))
            {
                return new(d.Name, SqlDbType.Decimal, fraction, fraction.ToString(CultureInfo.InvariantCulture));
            }
            return Text(d.Name, SqlDbType.NVarChar, text);
        }
        // Parse only accepts names present in Types, and the lookup ignores case.
        var type = Types[d.TypeName];
        // As in the untyped case, a quoted 'null' is a literal string and not NULL.
        if (!quoted && text.Equals("null", StringComparison.OrdinalIgnoreCase))
        {
            return new(d.Name, type, DBNull.Value, "NULL");
        }
        switch (type)
        {
            case SqlDbType.NVarChar or SqlDbType.VarChar:
                return Text(d.Name, type, text);
            case SqlDbType.Int:
                if (int.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var whole))
                {
                    return new(d.Name, type, whole, whole.ToString(CultureInfo.InvariantCulture));
                }
                break;
            case SqlDbType.BigInt:
                if (long.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var big))
                {
                    return new(d.Name, type, big, big.ToString(CultureInfo.InvariantCulture));
                }
                break;
            case SqlDbType.Decimal:
                if (decimal.TryParse(text, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var dec))
                {
                    return new(d.Name, type, dec, dec.ToString(CultureInfo.InvariantCulture));
                }
                break;
            case SqlDbType.Float:
                // Values that are not finite are refused; "R" keeps a display that parses back to
                // the same double.
                if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var flt) && double.IsFinite(flt))
                {
                    return new(d.Name, type, flt, flt.ToString("R", CultureInfo.InvariantCulture));
                }
                break;
            case SqlDbType.Bit:
                if (text is "1" || text.Equals("true", StringComparison.OrdinalIgnoreCase) || text.Equals("yes", StringComparison.OrdinalIgnoreCase))
                {
                    return new(d.Name, type, true, "1");
                }
                if (text is "0" || text.Equals("false", StringComparison.OrdinalIgnoreCase) || text.Equals("no", StringComparison.OrdinalIgnoreCase))
                {
                    return new(d.Name, type, false, "0");
                }
                break;
            case SqlDbType.Date or SqlDbType.DateTime or SqlDbType.DateTime2:
                if (RelativeDate.TryResolve(text, today, weekStart, out var day))
                {
                    return Date(d.Name, type, day.ToDateTime(TimeOnly.MinValue));
                }
                if (TryIsoDate(text, out var when))
                {
                    // SQL Server's datetime cannot hold dates before 1753. Date and DateTime2
                    // accept any year that DateTime parses.
                    if (type != SqlDbType.DateTime || when.Year >= 1753)
                    {
                        // A Date parameter drops any time that was written.
                        return Date(d.Name, type, type == SqlDbType.Date ? when.Date : when);
                    }
                }
                break;
        }
        // The bad value is clipped to 40 characters so a long entry can't swamp the message.
        error = $"Parameter {d.Name}: '{WatchText.Clip(text, 40)}' isn't a valid {d.TypeName.ToLowerInvariant()}.";
        return null;
    }

    private static ReportParameter Text(string name, SqlDbType type, string value)
    {
        return new(name, type, value, "'" + WatchText.Clip(value, 60) + "'");
    }

    private static ReportParameter Date(string name, SqlDbType type, DateTime value)
    {
        return new(name, type, value, value.TimeOfDay == TimeSpan.Zero ? value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : value.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Only these exact layouts are accepted. There are no offsets, fractions or culture-specific
    /// forms, so parsing doesn't depend on the server's locale.
    /// </summary>
    private static readonly string[] DateFormats = ["yyyy-MM-dd", "yyyy-MM-dd HH:mm", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-ddTHH:mm", "yyyy-MM-ddTHH:mm:ss"];

    private static bool TryIsoDate(string text, out DateTime value)
    {
        return DateTime.TryParseExact(text, DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out value);
    }

    /// <summary>VarChar/NVarChar parameters get a fixed size, so SQL Server doesn't take a fresh plan for every
    /// different-length value; only a value longer than that size is sent as MAX (−1).</summary>
    public static Microsoft.Data.SqlClient.SqlParameter ToSqlParameter(ReportParameter p)
    {
        var parameter = new Microsoft.Data.SqlClient.SqlParameter(p.Name, p.DbType) { Value = p.Value, Direction = ParameterDirection.Input };
        switch (p.DbType)
        {
            case SqlDbType.NVarChar:
                // Values up to 4 000 characters share one declared size. A longer value, possible
                // when a parameter was built directly, is sent as MAX.
                parameter.Size = p.Value is string { Length: > MaxValueLength } ? -1 : MaxValueLength;
                break;
            case SqlDbType.VarChar:
                parameter.Size = p.Value is string { Length: > 8_000 } ? -1 : 8_000;
                break;
            case SqlDbType.Decimal:
                // A scale of 0 would make SQL Server coerce the value — 3.14 arrives as 3 and
                // WHERE col > 3.14 silently returns different rows. Derive the scale from the value.
                parameter.Precision = 38;
                // A decimal keeps its scale in bits 16–23 of the flags word, so 3.14 gives 2. The
                // scale is capped at 18.
                parameter.Scale = p.Value is decimal d ? (byte)Math.Min(18, (decimal.GetBits(d)[3] >> 16) & 0xFF) : (byte)0;
                break;
        }
        return parameter;
    }

    public static void Bind(Microsoft.Data.SqlClient.SqlCommand command, IEnumerable<ReportParameter> parameters)
    {
        foreach (var parameter in parameters)
        {
            command.Parameters.Add(ToSqlParameter(parameter));
        }
    }

    [GeneratedRegex(@"(?<![@A-Za-z0-9_#$])@[A-Za-z_][A-Za-z0-9_#$@]*", RegexOptions.CultureInvariant, 1_000)]
    private static partial Regex UsedNamePattern();

    /// <summary>The <c>@names</c> a query mentions, once each, after <see cref="SqlReadOnlyGuard.StripNoise"/>.
    /// Names starting <c>@@</c> (such as <c>@@ERROR</c>) are skipped; if the regex times out the list is empty.</summary>
    public static List<string> UsedNames(string query)
    {
        // Stripping first keeps @names inside comments or string literals out of the list,
        // provided StripNoise removes those.
        var stripped = SqlReadOnlyGuard.StripNoise(query);
        try
        {
            // Names differing only in case are listed once, keeping the first spelling seen.
            return UsedNamePattern().Matches(stripped).Select(m => m.Value).Where(n => !n.StartsWith("@@", StringComparison.Ordinal)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }
        catch (RegexMatchTimeoutException)
        {
            // An empty list here cannot be told apart from a query that uses no parameters.
            return [];
        }
    }
}

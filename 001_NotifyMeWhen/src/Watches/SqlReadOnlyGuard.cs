using System.Text;

namespace NotifyMeWhen.Watches;

/// <summary>
/// The first line of defence for the queries operators type: one SELECT (or WITH ... SELECT) and
/// nothing that writes, changes the schema or runs code. Comments and string literals are taken
/// out first, so a word inside them neither passes nor fails a query.
/// </summary>
public static class SqlReadOnlyGuard
{
    private static readonly HashSet<string> Forbidden = new(StringComparer.OrdinalIgnoreCase)
    {
        "INSERT", "UPDATE", "DELETE", "MERGE", "TRUNCATE", "DROP", "ALTER", "CREATE", "GRANT", "REVOKE", "DENY",
        "EXEC", "EXECUTE", "INTO", "BACKUP", "RESTORE", "DBCC", "SHUTDOWN", "KILL", "BULK", "OPENROWSET",
        "OPENQUERY", "OPENDATASOURCE", "RECONFIGURE", "USE", "WAITFOR", "BEGIN", "COMMIT", "ROLLBACK", "SET",
    };

    /// <summary>Null when the query only reads, otherwise what the operator should change.</summary>
    public static string? Check(string? query)
    {
        var text = StripNoise(query ?? string.Empty).Trim();
        if (text.Length == 0) return "Enter the query.";
        var semicolon = text.IndexOf(';');
        if (semicolon >= 0 && text[(semicolon + 1)..].Trim().Trim(';').Trim().Length > 0)
            return "Only one statement is allowed: remove everything after the ';'.";
        var words = Words(text).ToList();
        if (!words[0].Equals("SELECT", StringComparison.OrdinalIgnoreCase) && !words[0].Equals("WITH", StringComparison.OrdinalIgnoreCase))
            return "The query must be one SELECT (or WITH ... SELECT).";
        var bad = words.FirstOrDefault(Forbidden.Contains);
        return bad is null ? null : $"The query may only read data: '{bad.ToUpperInvariant()}' isn't allowed.";
    }

    /// <summary>The query with its comments and string literals replaced by a space.</summary>
    public static string StripNoise(string query)
    {
        var result = new StringBuilder(query.Length);
        for (var i = 0; i < query.Length; i++)
        {
            var c = query[i];
            var next = i + 1 < query.Length ? query[i + 1] : '\0';
            if (c == '-' && next == '-')
            {
                while (i < query.Length && query[i] != '\n') i++;
                result.Append(' ');
            }
            else if (c == '/' && next == '*')
            {
                var end = query.IndexOf("*/", i + 2, StringComparison.Ordinal);
                i = end < 0 ? query.Length : end + 1;
                result.Append(' ');
            }
            else if (c == '\'')
            {
                // '' inside a literal is an escaped quote, not its end.
                for (i++; i < query.Length; i++)
                {
                    if (query[i] != '\'') continue;
                    if (i + 1 < query.Length && query[i + 1] == '\'') { i++; continue; }
                    break;
                }
                result.Append(' ');
            }
            else
            {
                result.Append(c);
            }
        }
        return result.ToString();
    }

    /// <summary>The bare words of the text; [bracketed] and "quoted" names are names, not keywords.</summary>
    private static IEnumerable<string> Words(string text)
    {
        var word = new StringBuilder();
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (c is '[' or '"')
            {
                var close = text.IndexOf(c == '[' ? ']' : '"', i + 1);
                i = close < 0 ? text.Length : close;
                continue;
            }
            if (char.IsLetterOrDigit(c) || c is '_' or '@' or '#' or '$') { word.Append(c); continue; }
            if (word.Length > 0) { yield return word.ToString(); word.Clear(); }
        }
        if (word.Length > 0) yield return word.ToString();
    }
}

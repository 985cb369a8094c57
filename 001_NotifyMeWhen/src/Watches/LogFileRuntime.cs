using System.Text.RegularExpressions;
using NotifyMeWhen.Monitoring;

namespace NotifyMeWhen.Watches;

/// <summary>
/// Alerts each time a line matching <c>Match</c> is appended to the file. Only text added since
/// the last check is read. <c>IncludeDetails</c> appends the matching lines to the alert.
/// </summary>
public sealed partial class LogFileRuntime : IWatchRuntime
{
    private const string OffsetKey = "logOffset";
    /// <summary>
    /// Upper bound on how much newly appended text one check reads, 5 MiB.
    /// </summary>
    private const int MaxBytesPerCheck = 5 * 1024 * 1024;

    private static readonly TimeSpan MaxMatchingTime = TimeSpan.FromSeconds(20);

    private readonly string _path;
    private readonly string _text;
    private readonly Regex? _regex;
    private readonly StringComparison _comparison;
    private readonly bool _details;

    public LogFileRuntime(WatchConfig config)
    {
        var s = new WatchSettings(config);
        _path = s.Str("Path", "");
        _text = s.Str("Match", "");
        var ignoreCase = s.Bool("IgnoreCase", true);
        _comparison = ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        _details = s.Bool("IncludeDetails", false);
        // Any other MatchMode value, including an empty one, falls back to plain substring
        // matching.
        if (s.Str("MatchMode", "") == "Matches the regular expression")
        {
            // Each regex match is capped at one second, so a pattern that backtracks badly can't
            // stall a check.
            _regex = new Regex(_text, RegexOptions.CultureInvariant | (ignoreCase ? RegexOptions.IgnoreCase : 0),
                TimeSpan.FromSeconds(1));
        }
    }

    private bool IsMatch(string line)
    {
        if (_regex is null)
        {
            return line.Contains(_text, _comparison);
        }
        try
        {
            return _regex.IsMatch(line);
        }
        catch (RegexMatchTimeoutException)
        {
            // A line whose match times out is treated as not matching, and the check goes on.
            return false;
        }
    }
}

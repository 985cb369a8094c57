/*
 * Strips text that changes on every load, such as dates, times, relative ages, view counters, long
 * numbers and cache-busting tokens, from page lines so that only real changes remain. Create joins
 * the built-in patterns with the user's custom lines and quietly drops any custom line that is too
 * long or isn't a valid regex. CheckPatterns applies the same limits but reports the first problem
 * as a message instead. Apply runs every pattern over each line, then tidies the spacing.
 */
using System.Text.RegularExpressions;
namespace NotifyMeWhen.Watches;
public sealed partial class NoiseFilter
{
    public const int MaxPatterns = 30;
    public const int MaxPatternLength = 300;
    /// <summary>
    /// Matches a month abbreviation plus up to six more letters and an optional dot, so "sept." and
    /// "September" ("sep" plus six letters) both match.
    /// </summary>
    private const string Months = "(?:jan|feb|mar|apr|may|jun|jul|aug|sep|sept|oct|nov|dec)[a-z]{0,6}\\.?";
    public static IReadOnlyList<Regex> BuiltIns { get; } = new Regex[]
    {
        IsoDate(), NumericDate(), DayMonthDate(), MonthDayDate(), MonthYear(),
        Time(), Ago(), Counter(), LongNumber(), Token()
    };
    /// <summary>
    /// Has no patterns, so Apply only collapses whitespace and drops blank lines.
    /// </summary>
    public static NoiseFilter None { get; } = new([]);
    private readonly IReadOnlyList<Regex> _patterns;
    [GeneratedRegex(@"\b\d{4}-\d{1,2}-\d{1,2}(?:[T ]\d{1,2}:\d{2}(?::\d{2})?(?:\.\d{1,9})?)?(?:Z|[+-]\d{2}:?\d{2})?\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, 2000)]
    private static partial Regex IsoDate();
    [GeneratedRegex(@"\b\d{1,2}[/.\-]\d{1,2}[/.\-]\d{2,4}\b", RegexOptions.CultureInvariant, 2000)]
    private static partial Regex NumericDate();
    [GeneratedRegex(@"\b\d{1,2}(?:st|nd|rd|th)?\s+" + Months + @",?(?:\s+\d{4})?\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, 2000)]
    private static partial Regex DayMonthDate();
    [GeneratedRegex(@"\b" + Months + @"\s+\d{1,2}(?:st|nd|rd|th)?(?:,?\s+\d{4})?\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, 2000)]
    private static partial Regex MonthDayDate();
    [GeneratedRegex(@"\b" + Months + @"\s+\d{4}\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, 2000)]
    private static partial Regex MonthYear();
    [GeneratedRegex(@"\b\d{1,2}:\d{2}(?::\d{2})?(?:\s?[ap]\.?m\.?)?(?:\s?(?:utc|gmt))?\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, 2000)]
    private static partial Regex Time();
    [GeneratedRegex(@"\b(?:\d+|an?|one|a few)\s+(?:sec(?:ond)?|min(?:ute)?|hr|hour|day|week|month|year)s?\s+ago\b|\bjust now\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, 2000)]
    private static partial Regex Ago();
    [GeneratedRegex(@"\b\d[\d,.]{0,12}[km]?\+?\s+(?:views?|visits?|visitors?|viewers?|watching|online|downloads?|likes?|comments?|shares?|followers?|subscribers?|reads?|plays?)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, 2000)]
    private static partial Regex Counter();
    [GeneratedRegex(@"\b\d{7,}\b", RegexOptions.CultureInvariant, 2000)]
    private static partial Regex LongNumber();
    /// <summary>
    /// In the last branch, the two lookaheads require at least one digit and at least one letter
    /// within the run of 20 or more characters, so a long plain word or a long number alone isn't
    /// caught by it.
    /// </summary>
    [GeneratedRegex(@"[?&](?:v|ver|version|cb|_|t|ts|cache|cachebust|nonce|rev|hash)=[\w.\-]{1,100}|\b[0-9a-f]{16,}\b|\b(?=[A-Za-z_\-]{0,200}\d)(?=[\d_\-]{0,200}[A-Za-z])[A-Za-z0-9_\-]{20,}\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, 2000)]
    private static partial Regex Token();
    [GeneratedRegex(@"\s{2,}", RegexOptions.None, 2000)]
    private static partial Regex Spaces();
    private NoiseFilter(IReadOnlyList<Regex> patterns) => _patterns = patterns;
    public static NoiseFilter Create(bool builtIns, string? customPatterns)
    {
        var patterns = new List<Regex>();
        if (builtIns) patterns.AddRange(BuiltIns);
        // Only the first MaxPatterns non-empty lines are considered, and a line skipped below for
        // length or bad syntax still uses up one of those places.
        foreach (var line in SplitPatterns(customPatterns).Take(MaxPatterns))
        {
            if (line.Length > MaxPatternLength) continue;
            try { patterns.Add(new Regex(line, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1))); }
            catch (ArgumentException) { }
        }
        return new NoiseFilter(patterns);
    }
    /// <summary>
    /// Trimming '\r' lets Windows line endings split cleanly, and blank lines are dropped; null
    /// gives an empty list.
    /// </summary>
    public static List<string> SplitPatterns(string? text) =>
        (text ?? string.Empty).Split('\n').Select(l => l.Trim(['\r', ' ', '\t'])).Where(l => l.Length > 0).ToList();
    /// <summary>
    /// Returns null when every line passes, otherwise only the first problem found, checked against
    /// the same limits Create applies.
    /// </summary>
    public static string? CheckPatterns(string? text)
    {
        var lines = SplitPatterns(text);
        if (lines.Count > MaxPatterns) return $"Up to {MaxPatterns} ignore patterns.";
        foreach (var line in lines)
        {
            if (line.Length > MaxPatternLength) return $"An ignore pattern is too long (up to {MaxPatternLength} characters).";
            try { _ = new Regex(line, RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1)); }
            catch (ArgumentException e) { return $"'{WatchText.Clip(line, 60)}' isn't a valid regular expression: {e.Message}"; }
        }
        return null;
    }
    public List<string> Apply(IEnumerable<string> lines)
    {
        var output = new List<string>();
        foreach (var line in lines)
        {
            var cleaned = line;
            // Patterns run in list order, with built-ins first, each on the previous result;
            // replacing with a space keeps neighbouring words apart, e.g. "Updated 3 min ago by
            // Ann" becomes "Updated   by Ann", then "Updated by Ann" after the next line.
            foreach (var pattern in _patterns) cleaned = pattern.Replace(cleaned, " ");
            cleaned = Spaces().Replace(cleaned, " ").Trim();
            // A line made up entirely of noise is dropped, so the output can have fewer lines than
            // the input.
            if (cleaned.Length > 0) output.Add(cleaned);
        }
        return output;
    }
}

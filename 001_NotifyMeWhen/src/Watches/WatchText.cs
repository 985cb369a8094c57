using System.Net;

namespace NotifyMeWhen.Watches;

/// <summary>Shared text formatting for the check variants.</summary>
public static class WatchText
{
    private const int MaxSubject = 200;

    public static string Enc(string? value) => WebUtility.HtmlEncode(value);

    /// <summary>How long a condition has been true, in the operator's own words.</summary>
    public static string Duration(TimeSpan d) => d.TotalDays >= 1
        ? $"{(int)d.TotalDays}d {d.Hours}h"
        : d.TotalHours >= 1
            ? $"{(int)d.TotalHours}h {d.Minutes}m"
            : d.TotalMinutes >= 1
                ? $"{(int)d.TotalMinutes}m {d.Seconds}s"
                : $"{Math.Max(0, (int)d.TotalSeconds)}s";

    /// <summary>Caps a list in a notice - itemize the first N, then "...and K more".</summary>
    public static IEnumerable<string> Capped(IReadOnlyList<string> items, int max = 10)
    {
        foreach (var item in items.Take(max))
        {
            yield return item;
        }
        if (items.Count > max)
        {
            // With 13 items and max 10 this gives ten lines and then "...and 3 more".
            yield return $"...and {items.Count - max} more";
        }
    }

    /// <summary>
    /// Scripts write these values, so before they go into a notice their line breaks are
    /// flattened and they are cut to a readable length.
    /// </summary>
    public static string Clip(string? value, int max = 300)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }
        var flat = value.Replace('\r', ' ').Replace('\n', ' ').Trim();
        // The "..." goes after the cut, so the result can be up to three characters over max.
        return flat.Length <= max ? flat : flat[..max] + "...";
    }
}

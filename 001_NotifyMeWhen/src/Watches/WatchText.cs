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

    /// <summary>
    /// One email for this watch: the subject names the watch and what happened, the body says
    /// where and carries the lines (HTML-encoded, one per line; none for a plain notice).
    /// </summary>
    public static WatchEvent Alert(WatchContext ctx, string what, params IEnumerable<string>? lines)
    {
        var subject = Clip($"{ctx.Config.Name}: {what}", MaxSubject);
        var html = new System.Text.StringBuilder()
            .Append("<p><b>").Append(Enc(ctx.Config.Name)).Append("</b> on ").Append(Enc(ctx.MachineName))
            .Append(": ").Append(Enc(what)).Append("</p>");
        var body = (lines ?? []).Where(l => !string.IsNullOrEmpty(l)).Select(Enc).ToList();
        if (body.Count > 0) html.Append("<p>").Append(string.Join("<br>", body)).Append("</p>");
        return new WatchEvent(subject, html.ToString());
    }

    /// <summary>One email per name, its subject the prefix and the name; line gives its body line.</summary>
    public static IEnumerable<WatchEvent> Reports(WatchContext ctx, string prefix, IEnumerable<string> names, Func<string, string>? line = null) =>
        names.Select(name => Alert(ctx, prefix + name, line is null ? null : [line(name)])).ToList();

    /// <summary>A number as the operator writes it, with its unit: 1,024 MB, 2.5 GB.</summary>
    public static string NumberWithUnit(double value, string unit) =>
        value.ToString("#,0.##", System.Globalization.CultureInfo.InvariantCulture) + " " + unit;

    /// <summary>A socket failure in words, rather than its error code.</summary>
    public static string FriendlySocket(System.Net.Sockets.SocketException ex) => ex.SocketErrorCode switch
    {
        System.Net.Sockets.SocketError.ConnectionRefused => "Connection refused (nothing is listening on that port)",
        System.Net.Sockets.SocketError.HostNotFound or System.Net.Sockets.SocketError.NoData => "The host name couldn't be found",
        System.Net.Sockets.SocketError.TimedOut => "No answer in time",
        System.Net.Sockets.SocketError.HostUnreachable or System.Net.Sockets.SocketError.NetworkUnreachable => "The host can't be reached from here",
        System.Net.Sockets.SocketError.ConnectionReset => "The connection was closed by the other side",
        _ => Clip(ex.Message, 160),
    };
}

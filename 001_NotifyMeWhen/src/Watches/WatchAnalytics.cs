using System.Globalization;

namespace NotifyMeWhen.Watches;

/// <summary>
/// A history of readings kept in a watch's <see cref="WatchData"/>, and a verdict on which way it
/// is going over a window: the trend behind the leak watch.
/// </summary>
public static class WatchAnalytics
{
    /// <summary>A reading is written to the history at most this often.</summary>
    public const int DefaultWriteEverySeconds = 300;

    /// <summary>A reading below this share of the last kept one means the program started again.</summary>
    private const double RestartShare = 0.5;

    /// <summary>A fitted change smaller than this share of the average reading counts as flat.</summary>
    private const double FlatShare = 0.01;

    public enum Lost { None, Restarted }

    public enum Kind { Learning, Flat, Upward, Downward }

    public sealed record Point(DateTimeOffset At, double Value);

    /// <param name="Value">This run's reading.</param>
    /// <param name="History">The kept readings, oldest first.</param>
    /// <param name="Lost">Restarted when this reading began a new history.</param>
    public sealed record Reading(double Value, IReadOnlyList<Point> History, Lost Lost);

    public sealed record Verdict(Kind Kind, string Label, string Text);

    /// <summary>
    /// Adds this run's reading to the history under <paramref name="key"/> (at most once per
    /// <paramref name="betweenWrites"/>), dropping readings older than <paramref name="keep"/>. A
    /// reading that fell below half the last kept one starts the history again, and the data
    /// under <paramref name="loseState"/> is dropped with it.
    /// </summary>
    public static Reading Sample(WatchData data, string key, DateTimeOffset now, double value,
        string[] loseState, TimeSpan betweenWrites, TimeSpan? keep = null)
    {
        var history = Parse(data.Get(key));
        // Readings from the future (the clock went back) and past the kept span are dropped.
        history.RemoveAll(p => p.At > now || (keep is { } k && p.At < now - k));

        var lost = Lost.None;
        if (history.Count > 0 && value < history[^1].Value * RestartShare)
        {
            history.Clear();
            lost = Lost.Restarted;
            foreach (var stateKey in loseState) data.Remove(stateKey);
        }

        if (history.Count == 0 || now - history[^1].At >= betweenWrites) history.Add(new Point(now, value));
        data.Set(key, string.Join(";", history.Select(p =>
            p.At.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture) + "=" + p.Value.ToString("R", CultureInfo.InvariantCulture))));
        return new Reading(value, history, lost);
    }

    /// <summary>
    /// Which way the readings in the window go, by a least-squares line through them. Until they
    /// span half the window the verdict is Learning. <paramref name="direction"/> 'u' or 'd' names
    /// the way that is wrong; a first step up by more than <paramref name="startupScreamForPercent"/>
    /// percent is taken as the program starting and left out.
    /// </summary>
    public static Verdict Judge(IReadOnlyList<Point> history, DateTimeOffset now, TimeSpan window, char direction,
        double startupScreamForPercent, Action<string, string>? setState = null)
    {
        var points = history.Where(p => p.At >= now - window && p.At <= now).ToList();
        if (points.Count > 2 && points[0].Value > 0
            && (points[1].Value - points[0].Value) / points[0].Value * 100 > startupScreamForPercent)
        {
            points.RemoveAt(0);
        }

        var span = points.Count > 1 ? points[^1].At - points[0].At : TimeSpan.Zero;
        setState?.Invoke("TrendReadings", $"{points.Count} over {span.TotalHours:0.#} h");
        if (span < window / 2)
        {
            return new Verdict(Kind.Learning, "learning",
                $"Still collecting readings: {span.TotalHours:0.#} of the {window.TotalHours / 2:0.#} hours needed.");
        }

        // Least squares over hours since the first reading.
        var xs = points.Select(p => (p.At - points[0].At).TotalHours).ToList();
        var meanX = xs.Average();
        var meanY = points.Average(p => p.Value);
        var sxx = xs.Sum(x => (x - meanX) * (x - meanX));
        var slope = sxx == 0 ? 0 : xs.Zip(points, (x, p) => (x - meanX) * (p.Value - meanY)).Sum() / sxx;
        var rise = slope * span.TotalHours;

        var kind = Math.Abs(rise) <= FlatShare * Math.Abs(meanY) ? Kind.Flat : rise > 0 ? Kind.Upward : Kind.Downward;
        var wrong = kind == (direction == 'd' ? Kind.Downward : Kind.Upward);
        var label = kind switch { Kind.Upward => "rising", Kind.Downward => "falling", _ => "steady" };
        return new Verdict(kind, label,
            $"Trend: {label} by {Math.Abs(slope):0.##} an hour over {span.TotalHours:0.#} hours{(wrong ? ", the wrong way" : "")}.");
    }

    private static List<Point> Parse(string? text)
    {
        var points = new List<Point>();
        foreach (var part in (text ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            var pair = part.Split('=');
            // A damaged entry is skipped; the rest of the history stays.
            if (pair.Length == 2
                && long.TryParse(pair[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var seconds)
                && double.TryParse(pair[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
            {
                points.Add(new Point(DateTimeOffset.FromUnixTimeSeconds(seconds), value));
            }
        }
        return points;
    }
}

using System.Globalization;
using NotifyMeWhen.Monitoring;

namespace NotifyMeWhen.Watches;

/// <summary>
/// Projects from the recent free-space readings how long until the drive is full, over the
/// window and days-left threshold configured in <see cref="DiskForecastWatchType"/>.
/// </summary>
public sealed class DiskForecastRuntime : IWatchRuntime
{
    /// <summary>
    /// Shrink rates below 1,000,000 bytes a day never alert, whatever the days-left forecast says.
    /// </summary>
    private const double IgnoreBelowBytesPerDay = 1_000_000; // idle / trivially shrinking drives do not alert
    private readonly string _drive;
    private readonly int _days;
    private readonly TimeSpan _window;
    private readonly Func<string, (long Free, long Total)> _read;  // returns free, then total bytes
    /// <summary>
    /// One latch for the whole drive, held in memory, so its counts start over whenever the runtime
    /// is recreated.
    /// </summary>
    private readonly AlertLatch _latch = new(2, 3);

    /// <summary>
    /// <paramref name="read"/> is injectable so a unit test can feed its own free-space values;
    /// by default the drive is read through <see cref="ReadDrive"/>.
    /// </summary>
    public DiskForecastRuntime(WatchConfig config, Func<string, (long Free, long Total)>? read = null)
    {
        var w = new WatchSettings(config);
        _drive = w.Str("Drive", @"C:\");
        _days = Math.Clamp(w.Int("DaysLeft", 14), 1, 3650);
        // The window is clamped to 2–720 hours, so the trend always spans at least two hours of
        // readings.
        _window = TimeSpan.FromHours(Math.Clamp(w.Int("WindowHours", 24), 2, 720));
        _read = read ?? ReadDrive;
    }

    /// <summary>At most this many readings are kept; closer ones are merged into the newest.</summary>
    private const int MaxReadings = 500;

    public Task<WatchCheckResult> CheckAsync(WatchContext context, DateTimeOffset now, CancellationToken ct)
    {
        var (free, total) = _read(_drive);
        var readings = ParseTrend(context.State.Get(DiskForecastWatchType.TrendKey))
            .Where(r => r.At >= now - _window && r.At <= now).ToList();
        // A reading closer to the one before than window/MaxReadings replaces the newest, so the series stays short.
        if (readings.Count >= 2 && now - readings[^2].At < _window / MaxReadings) readings.RemoveAt(readings.Count - 1);
        readings.Add((now, free));
        context.State.Set(DiskForecastWatchType.TrendKey,
            string.Join(";", readings.Select(r => r.At.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture) + ":" + r.Free.ToString(CultureInfo.InvariantCulture))));

        var freeText = WatchText.NumberWithUnit(free / 1_073_741_824.0, "GB") + " free of " + WatchText.NumberWithUnit(total / 1_073_741_824.0, "GB");
        // The trend needs readings over half the window (at most two hours) before it says anything.
        var needed = TimeSpan.FromTicks(Math.Min(_window.Ticks / 2, TimeSpan.FromHours(2).Ticks));
        if (now - readings[0].At < needed)
        {
            return Task.FromResult(WatchCheckResult.Ok(freeText + "; collecting readings for the trend"));
        }

        var shrinkPerDay = -SlopePerDay(readings);
        double? daysLeft = shrinkPerDay >= IgnoreBelowBytesPerDay ? free / shrinkPerDay : null;
        var detail = freeText + (daysLeft is { } d ? $"; full in about {FormatDays(d)} at the current rate" : "; not filling up");
        switch (_latch.Update(daysLeft is { } left && left <= _days))
        {
            case LatchChange.Raised:
                return Task.FromResult(WatchCheckResult.Alert(detail, [WatchText.Alert(context,
                    $"drive {_drive} will be full in about {FormatDays(daysLeft!.Value)}",
                    [freeText, $"Shrinking by {WatchText.NumberWithUnit(shrinkPerDay / 1_073_741_824.0, "GB")} a day over the last {WatchText.Duration(now - readings[0].At)}."])]));
            case LatchChange.Cleared:
                return Task.FromResult(WatchCheckResult.Ok(detail, [WatchText.Alert(context, $"drive {_drive} is no longer filling up", [freeText])]));
        }
        return Task.FromResult(_latch.Active ? WatchCheckResult.Alert(detail) : WatchCheckResult.Ok(detail));
    }

    /// <summary>The least-squares slope of free bytes over time, in bytes a day.</summary>
    internal static double SlopePerDay(IReadOnlyList<(DateTimeOffset At, long Free)> readings)
    {
        var t0 = readings[0].At;
        var xs = readings.Select(r => (r.At - t0).TotalDays).ToList();
        var xMean = xs.Average();
        var yMean = readings.Average(r => (double)r.Free);
        double num = 0, den = 0;
        for (var i = 0; i < readings.Count; i++)
        {
            num += (xs[i] - xMean) * (readings[i].Free - yMean);
            den += (xs[i] - xMean) * (xs[i] - xMean);
        }
        return den == 0 ? 0 : num / den;
    }

    private static List<(DateTimeOffset At, long Free)> ParseTrend(string? text)
    {
        var list = new List<(DateTimeOffset, long)>();
        foreach (var pair in (text ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = pair.Split(':');
            if (parts.Length == 2 && long.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var at)
                && long.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var free))
            {
                list.Add((DateTimeOffset.FromUnixTimeSeconds(at), free));
            }
        }
        return list;
    }

    private static (long Free, long Total) ReadDrive(string path)
    {
        // A folder path is reduced to its root, e.g. D:\Data becomes D:\, because DriveInfo
        // describes a whole volume.
        var info = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path)) ?? path);
        if (!info.IsReady)
        {
            throw new WatchCheckException("Drive " + info.Name + " is not ready.");
        }

        // AvailableFreeSpace is the space this account may use, which can be below the volume's
        // total free space under quotas.
        return (info.AvailableFreeSpace, info.TotalSize);
    }

    internal static string FormatDays(double days) =>
        days >= 100 ? $"{days:N0} days" : days >= 1 ? $"{days:N1} days" : $"{days * 24:N0} hours";
}

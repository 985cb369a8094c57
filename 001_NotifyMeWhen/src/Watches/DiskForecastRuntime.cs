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

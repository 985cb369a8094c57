using NotifyMeWhen.Monitoring;

namespace NotifyMeWhen.Watches;

/// <summary>
/// Fires before a drive fills up: it extrapolates the free space over the recent trend. The logic
/// lives in <see cref="DiskForecastRuntime"/>; the trend series is kept in the watch's state
/// under <see cref="TrendKey"/>.
/// </summary>
public sealed class DiskForecastWatchType : IWatchType
{
    public const string TrendKey = "diskTrend";

    public string Type => "disk.forecast";

    public WatchTypeInfo GetInfo() => new(
        Type,
        "Disk will fill up (forecast)",
        "Email when a drive is shrinking fast enough to be full within a number of days.",
        900,
        60,
        new List<WatchField>
        {
            new("Drive", "Drive or folder", "Path", @"C:\", Required: true,
                Hint: "A drive letter or any folder on the volume, like D:\\ . Network (UNC) paths aren't supported."),
            new("DaysLeft", "Alert when it would be full within (days)", "Number", "14", Required: true, Min: 1, Max: 3650),
            new("WindowHours", "Look at the last (hours)", "Number", "24", Required: true, Min: 2, Max: 720,
                Hint: "How far back to measure the trend. A longer window ignores one-off spikes (a big copy) better."),
        },
        "The forecast needs a few hours of readings before it can say anything, and it starts over when the " +
        "watch is edited. A drive that is simply shrinking slowly never alerts.");

    public string? Validate(WatchConfig config)
    {
        var path = new WatchSettings(config).Str("Drive", "");
        // Only fully qualified paths that are not UNC pass; "C:" alone or a relative folder is
        // rejected because it is not fully qualified.
        return Path.IsPathFullyQualified(path) && !path.StartsWith(@"\\", StringComparison.Ordinal)
            ? null
            : "Drive must be a local path like C:\\ or D:\\Data (network paths aren't supported).";
    }

    public IWatchRuntime CreateRuntime(WatchConfig config) => new DiskForecastRuntime(config);
}

using System.IO;
using NotifyMeWhen.Monitoring;

namespace NotifyMeWhen.Watches;

/// <summary>
/// Emails when a drive is running low on free space.
///
/// A full disk is the oldest way a database stops: SQL Server will happily carry on until the next write can't be logged and
/// then it stops, and by then there is no more space in which to be told. The single event (alert once when free space drops
/// below the limit) fires too late for this one, so it raises and clears on a range like the other latching watches - but the
/// readings themselves are not noisy the way a webpage is, so there is no two-in-a-row requirement on top.
/// </summary>
public sealed class DiskSpaceWatchType : IWatchType
{
    public string Type => "disk";

    public const string MeasurePercent = "Percent free";
    public const string MeasureGb = "GB free";

    public static readonly string[] Measures = [MeasurePercent, MeasureGb];

    public WatchTypeInfo GetInfo() => new(
        Type,
        "Disk space",
        "Email when free space on a drive falls below a limit.",
        DefaultCheckSeconds: 300, MinCheckSeconds: WatchTypeInfo.MinimumIntervalSeconds,
        
        Fields:
        [
            new WatchField("Drive", "Drive or folder", "Path", Default: @"C:\", Required: true,
                Hint: "A drive letter or any folder on the volume, like D:\\ or E:\\Backups. Network (UNC) paths aren't supported."),
            new WatchField("Measure", "Measure", "Choice", Default: MeasurePercent, Choices: Measures.ToList()),
            new WatchField("Threshold", "Alert when free space is below", "Number", Default: "10", Required: true, Min: 1, Max: 1000000,
                Hint: "A percentage (1-100) or a number of GB, depending on the measure. Recovery needs about 5% more headroom, "
                      + "so it won't flap around the limit."),
        ]);

    public string? Validate(WatchConfig config)
    {
        var s = new WatchSettings(config);
        var drive = s.Str("Drive", "");
        // A path, not a name: the runtime resolves it to its volume root, so both a bare letter and any folder on
        // the volume are accepted.
        if (!Path.IsPathFullyQualified(drive) || drive.StartsWith(@"\\", StringComparison.Ordinal))
            return @"Drive must be a local path like C:\ or D:\Data (network paths aren't supported).";
        if (s.ChoiceIndex("Measure", Measures) < 0) return "Choose percent or GB.";
        // The percent cap is checked only when the percent measure is chosen. A GB threshold can
        // go up to the field maximum.
        if (s.Str("Measure", "") == MeasurePercent && s.Int("Threshold", 10) > 100) return "A percentage can't be more than 100.";
        return null;
    }

    public IWatchRuntime CreateRuntime(WatchConfig config) => new DiskSpaceRuntime(config);
}

public sealed class DiskSpaceRuntime : IWatchRuntime
{
    private const double GB = 1024d * 1024 * 1024;

    private readonly string _drive;
    private readonly bool _percent;
    private readonly double _threshold;
    private readonly AlertLatch _latch = new(1, 1);

    public DiskSpaceRuntime(WatchConfig config)
    {
        var s = new WatchSettings(config);
        _drive = s.Str("Drive", @"C:\");
        // Any measure other than GB counts as percent, so an unknown value falls back to the
        // default.
        _percent = s.Str("Measure", DiskSpaceWatchType.MeasurePercent) != DiskSpaceWatchType.MeasureGb;
        _threshold = s.Int("Threshold", 10);
    }

    public Task<WatchCheckResult> CheckAsync(WatchContext ctx, DateTimeOffset now, CancellationToken ct)
    {
        long freeBytes, totalBytes;
        try
        {
            // Only the volume root is handed to DriveInfo - the volume is what the limit is about,
            // and any path on it answers the same question.
            var root = Path.GetPathRoot(Path.GetFullPath(_drive)) ?? _drive;
            var info = new DriveInfo(root);
            // A drive that isn't ready, such as removable media with nothing inserted, is reported
            // as an error. It never counts as low space.
            if (!info.IsReady) return Task.FromResult(WatchCheckResult.Error($"Drive {root} is not ready."));
            // AvailableFreeSpace is the figure that matters: it's what the account this runs as can actually write, which
            // is what bites. TotalFreeSpace can differ under quotas, but "how full is it" is about usable space.
            freeBytes = info.AvailableFreeSpace;
            totalBytes = info.TotalSize;
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException)
        {
            return Task.FromResult(WatchCheckResult.Error($"Can't read {_drive}: {ex.Message}"));
        }

        // A volume reporting a total size of zero reads as 0% free, which alerts when measuring
        // percent, rather than dividing by zero.
        double freeGb = freeBytes / (double)GB, freePct = totalBytes == 0 ? 0 : freeBytes * 100.0 / totalBytes;
        double value = _percent ? freePct : freeGb;

        // Recover slightly above the limit, so a drive sitting exactly on it doesn't alert every other interval.
        double bar = _latch.Active ? _threshold * 1.05 : _threshold;

        var line = $"{freeGb:N1} GB free of {totalBytes / (double)GB:N1} GB ({freePct:N1}%)";
        // Free space below the bar raises the alert at once and recovery clears it, because the
        // latch is built with (1, 1). There is no run of readings required.
        return _latch.Update(value < bar) switch
        {
            LatchChange.Raised => Task.FromResult(WatchCheckResult.Alert(line, [WatchText.Alert(ctx,
                $"drive {_drive} is low on space",
                [line, $"Alert limit: below {_threshold:0.##}{(_percent ? "%" : " GB")} free"])])),
            LatchChange.Cleared => Task.FromResult(WatchCheckResult.Ok(line,
                [WatchText.Alert(ctx, $"drive {_drive} has enough free space again", [line])])),
            _ => Task.FromResult(_latch.Active ? WatchCheckResult.Alert(line) : WatchCheckResult.Ok(line)),
        };
    }
}

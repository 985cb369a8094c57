using NotifyMeWhen.Monitoring;

namespace NotifyMeWhen.Watches;

/// <summary>
/// Emails when a disk is slow or its queue is long.
///
/// The usual complaint "the server is slow" very often turns out to be the disk: a SQL Server waiting on its
/// data, a file share, a backup drive. Windows keeps per-disk counters (PhysicalDisk) that measure exactly that,
/// and reading them changes nothing.
///
/// On an idle disk the latency is legitimately 0 (there were no reads), so 0 is a true idle reading and is never
/// turned into an error, while a genuine failure to read is reported as one.
///
/// One reading is only a pair of snapshots apart. A disk is allowed to burst: a backup writing hard for a
/// second should not email anyone, but a disk that is slow for minutes is a problem.
/// </summary>
public sealed partial class DiskLatencyWatchType : IWatchType
{
    public string Type => "disklatency";

    public const string ReadLatency = "Average read time (ms)";
    public const string WriteLatency = "Average write time (ms)";
    public const string QueueLength = "Queue length (requests waiting)";

    public static readonly string[] Measures =
        [ReadLatency, WriteLatency, QueueLength];

    public WatchTypeInfo GetInfo() => new(
        Type,
        "Disk latency or queue",
        "Email when a disk is slow to answer or has a long queue. Slow storage is the usual cause of a SQL "
        + "Server or file server that 'feels slow'.",
        DefaultCheckSeconds: 30, MinCheckSeconds: WatchTypeInfo.MinimumIntervalSeconds,
        
        Fields:
        [
            new WatchField("Instance", "Disk", "Text", Default: "_Total", Required: true,
                Hint: "_Total for all disks together, or one disk as Windows names it, e.g. \"1 C:\" (disk number, a space, then "
                      + "the drive letter)."),
            new WatchField("Measure", "Watch", "Choice", Default: ReadLatency, Choices: Measures.ToList()),
            new WatchField("Limit", "Alert when above", "Number", Default: "30", Required: true, Min: 1, Max: 100000,
                Hint: "Milliseconds for the first two (20-30 ms is slow for a database disk; spinning disks are slower than SSDs), or "
                      + "requests for the queue."),
            new WatchField("ConsecutiveChecks", "Must be true for (checks in a row)", "Number", Default: "4",
                Min: 1, Max: 100,
                Hint: "A burst of slow reads during a backup shouldn't alert; sustained slowness should."),
        ],
        Notice: "Reads Windows' own disk counters; nothing is written to the disk. An idle disk reads as 0 ms.");

    public string? Validate(WatchConfig config)
    {
        var s = new WatchSettings(config);
        if (s.ChoiceIndex("Measure", Measures) < 0) return "Choose what to watch.";
        try
        {
            return InstancePattern().IsMatch(s.Str("Instance", "")) ? null
                : "The disk name can only contain letters, digits, spaces, ':' and '_'.";
        }
        catch (System.Text.RegularExpressions.RegexMatchTimeoutException) { return "The disk name isn't valid."; }
    }

    public IWatchRuntime CreateRuntime(WatchConfig config) => new DiskLatencyRuntime(config);

    /// <summary>PerfDisk instance names are the disk number, a space, and the drive letter - "1 C:" - which is why a normal identifier check would reject the very thing a user types.</summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"^[A-Za-z0-9_: \-]{1,60}\z", System.Text.RegularExpressions.RegexOptions.None, 250)]
    private static partial System.Text.RegularExpressions.Regex InstancePattern();
}

public sealed class DiskLatencyRuntime : IWatchRuntime
{
    private readonly string _instance, _measure;
    private readonly double _limit;
    private readonly AlertLatch _latch;
    private readonly Func<string, DiskRaw> _read;

    /// <summary>The counters are raw, not rates, so the previous sample is kept here and the difference is taken in this process. That also means the first check has nothing to compare with and can only say so.</summary>
    private DiskRaw? _previous;

    public DiskLatencyRuntime(WatchConfig config, Func<string, DiskRaw>? read = null)
    {
        var s = new WatchSettings(config);
        _instance = s.Str("Instance", "_Total");
        _measure = s.Str("Measure", DiskLatencyWatchType.ReadLatency);
        // Limit is at least 1, so a zero or negative setting can't alert on every reading of an
        // idle disk.
        _limit = Math.Max(1, s.Int("Limit", 30));
        // ConsecutiveChecks is at least 1. A run of that many readings over the limit raises the
        // alert.
        _latch = new AlertLatch(Math.Max(1, s.Int("ConsecutiveChecks", 4)), 3);
        _read = read ?? ReadDisk;
    }

    public static DiskRaw ReadDisk(string instance)
    {
        var rows = Wmi.Query(@"root\cimv2",
            "SELECT AvgDisksecPerRead, AvgDisksecPerRead_Base, AvgDisksecPerWrite, AvgDisksecPerWrite_Base, " +
            "Frequency_PerfTime, CurrentDiskQueueLength FROM Win32_PerfRawData_PerfDisk_PhysicalDisk WHERE Name = '" +
            instance.Replace("'", "''") + "'",
            ["AvgDisksecPerRead", "AvgDisksecPerRead_Base", "AvgDisksecPerWrite", "AvgDisksecPerWrite_Base",
                "Frequency_PerfTime", "CurrentDiskQueueLength"]);
        if (rows.Count == 0)
            throw new WatchCheckException($"Windows has no disk called '{instance}'. Use _Total, or a name like '1 C:'.");

        var row = rows[0];
        return new DiskRaw(
            AsUlong(row["AvgDisksecPerRead"]), AsUlong(row["AvgDisksecPerRead_Base"]),
            AsUlong(row["AvgDisksecPerWrite"]), AsUlong(row["AvgDisksecPerWrite_Base"]),
            Math.Max(1UL, AsUlong(row["Frequency_PerfTime"])),
            (long)AsUlong(row["CurrentDiskQueueLength"]));
    }

    /// <summary>
    /// Seconds per operation from two raw samples: time in the disk over operations completed. The difference is guarded against the counter going backwards,
    /// so that a wrap doesn't turn into a false alert.
    /// </summary>
    public static double AverageMs(ulong ticksNow, ulong ticksBefore, ulong opsNow, ulong opsBefore, ulong frequency)
    {
        var ops = Delta(opsNow, opsBefore);
        // With no completed operations there is no average. The disk was idle, which reads as 0 ms
        // rather than an error.
        if (ops == 0) return 0;  // an idle disk; not an error
        // Ticks divided by the counter frequency give seconds, divided by operations give seconds
        // per operation, times 1000 gives ms. Example: 2,000,000 ticks at 10,000,000 per second
        // over 10 reads is 0.2 s / 10 = 20 ms.
        return Delta(ticksNow, ticksBefore) / (double)frequency / ops * 1000;
    }

    /// <summary>
    /// A counter that went backwards is read as a 32-bit wrap only when the old value fits in 32
    /// bits. Example: before 4,294,967,290 and now 5 gives 5 + 4,294,967,296 - 4,294,967,290 = 11.
    /// </summary>
    private static ulong Delta(ulong now, ulong before) =>
        now >= before ? now - before
        : before > uint.MaxValue ? 0                       // 64-bit counter: still counting
        : now + (ulong)uint.MaxValue + 1 - before;         // 32-bit counter rolled over past 2^32

    public Task<WatchCheckResult> CheckAsync(WatchContext ctx, DateTimeOffset now, CancellationToken ct)
    {
        DiskRaw raw;
        try { raw = _read(_instance); }
        catch (WatchCheckException ex) { return Task.FromResult(WatchCheckResult.Error(ex.Message)); }
        catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException or FormatException
                                   or InvalidCastException or OverflowException)
        {
            return Task.FromResult(WatchCheckResult.Error("Couldn't read the disk counters: " + WatchText.Clip(ex.Message, 160)));
        }

        // The new sample is stored before the measure is computed, so every check measures the
        // interval since the last successful read. A failed read above leaves the older sample in
        // place.
        var previous = _previous;
        _previous = raw;
        // Latency needs two samples to form a difference, so the first check only stores one.
        // Queue length is an instantaneous count and can be judged from a single sample.
        if (previous is null && _measure != DiskLatencyWatchType.QueueLength)
            return Task.FromResult(WatchCheckResult.Ok("Measuring... (the first reading is only a starting point)"));

        double value = _measure switch
        {
            DiskLatencyWatchType.ReadLatency => AverageMs(raw.ReadTicks, previous!.ReadTicks, raw.ReadOps, previous.ReadOps, raw.Frequency),
            DiskLatencyWatchType.WriteLatency => AverageMs(raw.WriteTicks, previous!.WriteTicks, raw.WriteOps, previous.WriteOps, raw.Frequency),
            _ => raw.QueueLength,
        };

        var unit = _measure == DiskLatencyWatchType.QueueLength ? "requests waiting" : "ms";
        var line = $"{_instance}: {value:0.#} {unit} (limit {_limit:0})";

        // Once raised, the alert holds until the value drops below 80% of the limit. With a limit
        // of 30 ms it clears only under 24 ms, so a disk hovering near 30 doesn't flap.
        return _latch.Update(value > (_latch.Active ? _limit * 0.8 : _limit)) switch
        {
            LatchChange.Raised => Task.FromResult(WatchCheckResult.Alert(line, [WatchText.Alert(ctx,
                $"disk {_instance} is slow: {_measure.ToLowerInvariant()} is {value:0.#}",
                [line, "Sustained slowness; a single spike would not have alerted."])])),
            LatchChange.Cleared => Task.FromResult(WatchCheckResult.Ok(line,
                [WatchText.Alert(ctx, $"disk {_instance} is back to normal", [line])])),
            _ => Task.FromResult(_latch.Active ? WatchCheckResult.Alert(line) : WatchCheckResult.Ok(line)),
        };
    }

    internal static ulong AsUlong(object? v) => v switch
    {
        int i => (uint)i,
        uint u => u,
        long l => (ulong)l,
        ulong ul => ul,
        string s => ulong.Parse(s, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture),
        _ => Convert.ToUInt64(v, System.Globalization.CultureInfo.InvariantCulture),
    };
}

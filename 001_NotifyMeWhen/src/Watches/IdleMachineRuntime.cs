using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text.Json;
using NotifyMeWhen.Monitoring;

namespace NotifyMeWhen.Watches;

/// <summary>One reading of the machine's activity. CpuBusy and CpuTotal accumulate since start-up, so two readings
/// give the proportion of the time in between:
/// Busy / Total is what was spent working. Bytes accumulate the same way, pooled across every network adapter and,
/// separately, across every physical disk. <see cref="DiskBytes"/> is null when the disk counters could not be
/// read, which makes disk activity untestable rather than zero.</summary>
public sealed record IdleSample(ulong CpuBusy, ulong CpuTotal, ulong NetBytes, ulong? DiskBytes, int Sessions);

/// <summary>The "Idle machine (zombie)" watch type. A machine counts as being used when somebody is signed in, or when
/// it is working for more than a trickle. It raises one email when it has been still for longer than the number of
/// days chosen, counted from the first reading the watch takes, and one more when the machine is used again, which
/// closes the record of how long it sat there.</summary>
public sealed class IdleMachineWatchType : IWatchType
{
    public string Type => "zombie";

    public WatchTypeInfo GetInfo() => new(
        Type,
        DisplayName: "Idle machine (nobody is using it)",
        Description: "Email when this PC or server has done nothing for days: nobody signed in, almost no CPU, network or disk use. Finds forgotten machines.",
        DefaultCheckSeconds: 300, MinCheckSeconds: 60,
        Fields:
        [
            new WatchField("IdleDays", "Email when it has been idle for (days)", "Number",
                Default: "14", Required: true, Min: 1, Max: 365),
            new WatchField("CpuPercent", "Busy when CPU use is at or above (%)", "Number",
                Default: "3", Min: 1, Max: 50,
                Hint: "The average since the previous check, so a short spike inside five minutes only counts as much as it adds up to."),
            new WatchField("NetKBps", "Busy when network traffic is at or above (KB/s)", "Number",
                Default: "20", Min: 1, Max: 1_000_000,
                Hint: "All adapters together, in and out."),
            new WatchField("DiskKBps", "Busy when disk traffic is at or above (KB/s)", "Number",
                Default: "100", Min: 1, Max: 1_000_000,
                Hint: "Windows' own background work reads and writes a little, so this is not set to zero."),
        ],
        Notice: "Any signed-in session (including a disconnected Remote Desktop one) counts as use. The idle clock starts at the "
            + "first reading: the watch cannot know what happened before it started, so a machine that was busy yesterday is "
            + "reported 'idle' only after the full number of days from now. After the email, one more is sent when the PC "
            + "is used again. Reads Windows' own counters; nothing is changed.");

    public string? Validate(WatchConfig config) => null;

    public IWatchRuntime CreateRuntime(WatchConfig config) => new IdleMachineRuntime(config);
}

public sealed class IdleMachineRuntime : IWatchRuntime
{
    /// <summary>The state key for this watch.</summary>
    public const string StateKey = "zombie";

    /// <summary>
    /// One reading on each side flips it: the first idle-enough reading raises and the first busy
    /// one clears, so each spell gives exactly one email each way.
    /// </summary>
    private readonly AlertLatch _latch = new(raiseAfter: 1, clearAfter: 1);
    private readonly TimeSpan _idleFor;
    private readonly int _days, _cpu, _net, _disk;
    private readonly Func<IdleSample> _read;
    private bool _restored;

    public IdleMachineRuntime(WatchConfig config, Func<IdleSample>? read = null)
    {
        var s = new WatchSettings(config);
        _days = Math.Clamp(s.Int("IdleDays", 14), 1, 365);
        _idleFor = TimeSpan.FromDays(_days);
        _cpu = Math.Clamp(s.Int("CpuPercent", 3), 1, 50);
        _net = Math.Clamp(s.Int("NetKBps", 20), 1, 1_000_000);
        _disk = Math.Clamp(s.Int("DiskKBps", 100), 1, 1_000_000);
        _read = read ?? IdleCounters.Read;
    }

    public sealed class IdleState
    {
        /// <summary>When the idle clock started: the first reading. Pulled back only when the clock moved
        /// backwards.</summary>
        public long Start { get; set; }

        /// <summary>The last reading at which the machine was in use, or null if that moment is not known: it has not
        /// been seen in use since this rule started, so the idle clock runs from when the watch began.</summary>
        public long? BusyAt { get; set; }
        public long At { get; set; }
        public ulong CpuBusy { get; set; }
        public ulong CpuTotal { get; set; }
        public ulong Net { get; set; }
        public ulong? Disk { get; set; }
        public bool Alerted { get; set; }
    }

    private static IdleState? Load(string json)
    {
        if (string.IsNullOrEmpty(json)) return null;
        try { return JsonSerializer.Deserialize<IdleState>(json); } catch (JsonException) { return null; }
    }

    public async Task<WatchCheckResult> CheckAsync(WatchContext ctx, DateTimeOffset now, CancellationToken ct)
    {
        IdleSample sample;
        try { sample = await Task.Run(_read, ct); }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or COMException)
        {
            return WatchCheckResult.Error("Couldn't read the machine's activity: " + WatchText.Clip(ex.Message, 160));
        }

        var nowSec = now.ToUnixTimeSeconds();
        var before = Load(ctx.State.Get(StateKey));
        // The latch lives only in memory, so on the first check after a restart it is set again
        // from the saved Alerted flag; without this a machine still idle would email a second
        // time.
        if (!_restored) { _restored = true; if (before?.Alerted == true) _latch.Update(true); }

        // No saved state, or state that would not parse: only the baseline counters are stored,
        // because a rate needs two readings.
        if (before == null)
        {
            var first = new IdleState
            {
                Start = nowSec,
                BusyAt = sample.Sessions > 0 ? nowSec : null,
                At = nowSec, CpuBusy = sample.CpuBusy, CpuTotal = sample.CpuTotal,
                Net = sample.NetBytes, Disk = sample.DiskBytes,
            };
            Save(first);
            return WatchCheckResult.Ok($"Watching. The idle clock starts now ({sample.Sessions} signed-in session(s)); the watch can't know what the PC did before this. Alert after {_days} day(s) idle.");
        }

        // When the clock has moved back, the window between readings cannot be trusted, so no rate
        // is worked out from it this time.
        var back = nowSec < before.At;
        if (back)
        {
            // The clock went backwards: it comes forwards to this reading and nothing is counted over the gap.
            before.At = nowSec;
            before.Start = Math.Min(before.Start, nowSec);
            if (before.BusyAt is { } clamped && clamped > nowSec) before.BusyAt = nowSec;
        }
        // Never negative, so a rate cannot come out below zero.
        var seconds = Math.Max(0L, nowSec - before.At);
        var busy = new List<string>();
        var readings = new List<string>();

        if (sample.Sessions > 0) busy.Add($"{sample.Sessions} signed-in session(s)");

        double cpu = -1;
        // Both totals must have grown; a counter that fell, as after a restart, would make the
        // subtraction wrap around.
        if (!back && sample.CpuTotal > before.CpuTotal && sample.CpuBusy >= before.CpuBusy)
        {
            // For example, 30 busy ticks out of 1000 elapsed gives 3%, which is busy at the
            // default limit of 3.
            cpu = (sample.CpuBusy - before.CpuBusy) * 100.0 / (sample.CpuTotal - before.CpuTotal);
            readings.Add($"CPU {cpu:0}%");
            if (cpu >= _cpu) busy.Add($"CPU {cpu:0}% (limit {_cpu}%)");
        }
        else readings.Add("CPU: no rate this time");

        // A window under five seconds is too short to turn bytes into a rate.
        double net = -1;
        if (!back && seconds >= 5 && sample.NetBytes >= before.Net)
        {
            // For example, 6,144,000 bytes over 300 seconds is 20 KB/s, which is busy at the
            // default limit.
            net = (sample.NetBytes - before.Net) / 1024.0 / seconds;
            readings.Add($"network {net:0} KB/s");
            if (net >= _net) busy.Add($"network {net:0} KB/s (limit {_net})");
        }
        else readings.Add("network: no rate this time");

        double disk = -1;
        if (sample.DiskBytes is { } db)
        {
            // With no previous disk reading there is nothing to subtract from, so this reading
            // only becomes the baseline.
            if (!back && seconds >= 5 && before.Disk is { } bd && db >= bd)
            {
                disk = (db - bd) / 1024.0 / seconds;
                readings.Add($"disk {disk:0} KB/s");
                if (disk >= _disk) busy.Add($"disk {disk:0} KB/s (limit {_disk})");
            }
            else readings.Add("disk: no rate this time");
        }
        else readings.Add("disk activity can't be read on this PC (not part of the test)");
        readings.Add($"{sample.Sessions} signed-in session(s)");

        // Any one signal is enough to count as use, and it restarts the idle clock at this
        // reading.
        if (busy.Count > 0) before.BusyAt = nowSec;
        var since = before.BusyAt ?? before.Start;
        // Kept at zero when the start point lies ahead of now.
        var idle = now > DateTimeOffset.FromUnixTimeSeconds(since) ? now - DateTimeOffset.FromUnixTimeSeconds(since) : TimeSpan.Zero;

        // Alerted is taken from the latch after the update, so what is saved matches the email
        // just raised or cleared.
        var change = _latch.Update(idle >= _idleFor);
        before.At = nowSec; before.CpuBusy = sample.CpuBusy; before.CpuTotal = sample.CpuTotal;
        before.Net = sample.NetBytes; before.Disk = sample.DiskBytes; before.Alerted = _latch.Active;
        Save(before);

        var text = $"Idle for {WatchText.Duration(idle)} of {_days} day(s). " + string.Join(", ", readings)
                   + (busy.Count > 0 ? ". Busy now: " + string.Join(", ", busy) : string.Empty);

        switch (change)
        {
            case LatchChange.Raised:
            {
                var context = new List<string> {
                    $"Idle since {DateTimeOffset.FromUnixTimeSeconds(since).ToLocalTime():yyyy-MM-dd HH:mm}: nobody signed in, CPU under {_cpu}%, network under {_net} KB/s, disk under {_disk} KB/s." };
                context.Add(before.BusyAt is null
                    ? "The watch has not seen it busy since it started, so the idle time counts from when the watch began."
                    : "Last busy reading at that time.");
                return WatchCheckResult.Alert(text, [WatchText.Alert(ctx, $"this PC has been idle for {WatchText.Duration(idle)}", context)]);
            }
            case LatchChange.Cleared:
                return WatchCheckResult.Ok(text, [WatchText.Alert(ctx, "this PC is being used again", busy)]);
            default:
                // While the alert holds, every later check still reports as an alert, but with no
                // email attached.
                return _latch.Active ? WatchCheckResult.Alert(text) : WatchCheckResult.Ok(text);
        }

        void Save(IdleState s)
        {
            // A test run reads and reports but never moves the saved state, so a real check
            // afterwards carries on from where it was.
            if (!ctx.IsTest) ctx.State.Set(StateKey, JsonSerializer.Serialize(s));
        }
    }
}

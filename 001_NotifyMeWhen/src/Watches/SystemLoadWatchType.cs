using NotifyMeWhen.Monitoring;

namespace NotifyMeWhen.Watches;

/// <summary>
/// Whole-PC load that stays high for a while. The measure covers CPU
/// pressure and memory state. Either can
/// sit spiky but ordinary (CPU between clicks, caches and commit during
/// work), so the alert fires only after the load holds at or above the
/// limit for a set time, then reports when it recovers.
/// </summary>
public sealed class SystemLoadWatchType : IWatchType
{
    public const string MeasureCpu = "CPU use";
    public const string MeasureMemory = "Memory use";
    public static readonly string[] Measures = [MeasureCpu, MeasureMemory];

    public string Type => "load";

    public WatchTypeInfo GetInfo() => new(
        Type,
        "PC load (CPU or memory)",
        "Email when the whole PC's CPU or memory use stays above a limit for several minutes.",
        DefaultCheckSeconds: 60 * 30,
        MinCheckSeconds: 60 * 5,
        Fields:
        [
            new("Measure", "Watch", "Choice", MeasureCpu, [.. Measures]),
            new("Threshold", "Alert when above (%)", "Number", "90", null,
                "Recovery is reported once it is 5 points below this.", true, 1, 100),
            new("ForMinutes", "...for at least (minutes)", "Number", "5", null,
                "A short spike never alerts; the load has to stay above the limit this long.",
                true, 1, 1440),
            new("NameProcesses", "Name the busiest programs in the email", "Bool", "true",
                Hint: "Program names only. Turn off if program names are sensitive."),
        ]);

    public string? Validate(WatchConfig config)
    {
        var s = new WatchSettings(config);
        return s.ChoiceIndex("Measure", Measures) >= 0 ? null : "Choose CPU or memory.";
    }

    public IWatchRuntime CreateRuntime(WatchConfig config) => new SystemLoadRuntime(config);
}

/// <summary>
/// Samples CPU and memory use, latched with an AlertLatch: enough
/// consecutive busy checks to cover the required time raise the alert, and
/// up to three consecutive ok checks clear it.
/// A check with no CPU reading yet reports that it is still measuring
/// without disturbing the latch.
/// </summary>
public sealed class SystemLoadRuntime : IWatchRuntime
{
    private readonly ISystemLoadSampler _sampler;
    private readonly bool _cpu;
    private readonly double _threshold;
    private readonly TimeSpan _for;
    private readonly bool _name;
    private readonly AlertLatch _latch;
    private DateTimeOffset? _since;

    public SystemLoadRuntime(WatchConfig config, ISystemLoadSampler? sampler = null)
    {
        var s = new WatchSettings(config);
        _sampler = sampler ?? new SystemLoadSampler();
        // Any value other than the memory choice, including a missing one, measures CPU.
        _cpu = s.Str("Measure", SystemLoadWatchType.MeasureCpu) != SystemLoadWatchType.MeasureMemory;
        _threshold = Math.Clamp(s.Int("Threshold", 90), 1, 100);
        _for = TimeSpan.FromMinutes(Math.Clamp(s.Int("ForMinutes", 5), 1, 1440));
        _name = s.Bool("NameProcesses", true);
        // The required time, counted in checks.
        var latchFor = Math.Max(1, config.CheckSeconds);
        // Rounds up, so the busy stretch is never shorter than asked. For example, 7 minutes with
        // 300-second checks gives 420/300 = 1.4, rounded up to 2 checks. With 60-second checks it
        // gives 7 checks.
        var onChecks = Math.Max(1, (int)Math.Ceiling(_for.TotalSeconds / latchFor));
        // Clearing needs at most three ok checks, and never more than raising needs.
        _latch = new AlertLatch(onChecks, Math.Min(3, onChecks));
    }

    public async Task<WatchCheckResult> CheckAsync(WatchContext ctx, DateTimeOffset now, CancellationToken ct)
    {
        double value;
        if (_cpu)
        {
            var cpu = _sampler.CpuPercent();
            // A first CPU read can return null until the sampler has a previous reading to compare
            // against. A test check waits one second and reads again, so it gets a number.
            if (cpu is null && ctx.IsTest)
            {
                await Task.Delay(1000, ct); // the sampler's priming read
                cpu = _sampler.CpuPercent();
            }
            // Returns before the latch is updated, so a check with no reading neither counts as
            // busy nor as ok.
            if (cpu is null) return WatchCheckResult.Ok("Measuring CPU use...");
            value = cpu.Value;
        }
        else
        {
            value = _sampler.MemoryPercent();
        }

        var what = _cpu ? "CPU" : "memory";
        var detail = $"{what} {value:0}% (limit {_threshold:0}% for {WatchText.Duration(_for)})";
        // While alerting, load stays bad until it falls 5 points under the limit. For example, a
        // limit of 90 clears only below 85. This stops a value hovering near the limit from
        // flapping.
        var bad = value >= (_latch.Active ? _threshold - 5 : _threshold);
        if (bad) _since ??= now;
        else _since = null;

        switch (_latch.Update(bad))
        {
            case LatchChange.Raised:
                var lines = new List<string> { $"{what} use is {value:0}%; limit {_threshold:0}% for {WatchText.Duration(_for)}" };
                if (_name)
                {
                    try
                    {
                        // Failing to name processes never blocks the alert; only cancellation
                        // escapes.
                        var top = await _sampler.TopProcessesAsync(_cpu, ct);
                        if (top.Count > 0) lines.Add("Busiest: " + string.Join(", ", top));
                    }
                    catch (Exception e) when (e is not OperationCanceledException) { }
                }
                return WatchCheckResult.Alert(detail, [WatchText.Alert(
                    ctx, $"{what} use has been above {_threshold:0}% for at least {WatchText.Duration(_for)}", lines)]);
            case LatchChange.Cleared:
                return WatchCheckResult.Ok(detail, [WatchText.Alert(ctx, $"{what} use is back to normal ({value:0}%)")]);
            default:
                // With no latch change, the status repeats the current state without sending
                // another email.
                return _latch.Active ? WatchCheckResult.Alert(detail) : WatchCheckResult.Ok(detail);
        }
    }
}

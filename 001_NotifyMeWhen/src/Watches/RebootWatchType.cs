using NotifyMeWhen.Monitoring;

namespace NotifyMeWhen.Watches;

/// <summary>
/// "Watch reboots": did this PC restart, and did it wake from sleep.
///
/// Detection: the start time (now minus uptime) and the uptime are saved in watch state. A start time
/// that moved by more than a few minutes, or an uptime lower than the saved one, means a restart.
///
/// Wake-from-sleep is a best-effort: while the machine sleeps, this service is suspended too, so the
/// sleep shows up as a gap between checks. The gap alert fires on the first check after the PC wakes.
/// The first check after the service starts doesn't gap-alert (no earlier check to compare with).
/// </summary>
public sealed class RebootWatchType : IWatchType
{
    /// <summary>
    /// These strings are both the UI choices and the stored Mode values, and the constructor
    /// compares against them exactly, so editing one changes how saved configs are read.
    /// </summary>
    public const string Restart = "It restarts";
    public const string Resume = "It wakes from sleep";
    public const string Both = "It restarts or wakes from sleep";
    public static readonly string[] Modes = [Restart, Resume, Both];

    public string Type => "reboot";

    public WatchTypeInfo GetInfo() => new(
        Type: Type,
        DisplayName: "PC restarted",
        Description: "Email when this PC restarts, or wakes from sleep.",
        DefaultCheckSeconds: 60, MinCheckSeconds: WatchTypeInfo.MinimumIntervalSeconds,
        DefaultTimeoutSeconds: 10,
        Fields:
        [
            new WatchField("Mode", "Email me when", "Choice", Both, [.. Modes]),
        ],
        Notice: "A restart is noticed the next time the service checks after boot. On desktops, Windows " +
              "'Fast Startup' can make a shutdown look like a continued session; servers are not affected. " +
              "Wake-from-sleep is detected as a gap in the checks.");

    public string? Validate(WatchConfig config) =>
        new WatchSettings(config).ChoiceIndex("Mode", Modes) >= 0
            ? null
            : "Choose when to be emailed.";

    public IWatchRuntime CreateRuntime(WatchConfig config) => new RebootRuntime(config);
}

public sealed class RebootRuntime : IWatchRuntime
{
    private const string BootKey = "bootTimeUtc";
    private const string TickKey = "uptimeTicks";
    /// <summary>Start times wander a few seconds with clock adjustments; never call a small difference a new boot.</summary>
    private static readonly TimeSpan BootTolerance = TimeSpan.FromMinutes(3);

    private readonly bool _watchRestart, _watchResume;
    private readonly TimeSpan _gap;
    private DateTimeOffset? _lastCheck;
    private readonly Func<long> _ticks;

    public RebootRuntime(WatchConfig config, Func<long>? ticks = null)
    {
        var s = new WatchSettings(config);
        var mode = s.Str("Mode", RebootWatchType.Both);
        // Any value other than the two single modes, including an unknown one, watches both.
        _watchRestart = mode != RebootWatchType.Resume;
        _watchResume = mode != RebootWatchType.Restart;
        // The gap threshold is three intervals plus 30 s, and never less than 60 s. Example: a 60
        // s interval gives 210 s.
        _gap = TimeSpan.FromSeconds(Math.Max(60, config.CheckSeconds * 3 + 30));
        // Uptime is injectable so tests can simulate a reboot; by default it is milliseconds since
        // boot.
        _ticks = ticks ?? (() => Environment.TickCount64);
    }

    public Task<WatchCheckResult> CheckAsync(WatchContext ctx, DateTimeOffset now, CancellationToken ct)
    {
        var ticks = _ticks();
        // This is an estimated boot time; it moves if the wall clock is adjusted, which is why
        // BootTolerance exists.
        var bootUtc = now.UtcDateTime - TimeSpan.FromMilliseconds(ticks);

        var events = new List<WatchEvent>();

        // a restart: the current boot is different from the last known one - or the machine has been up
        // SHORTER than the saved uptime.
        var hadBoot = DateTime.TryParse(ctx.State.Get(BootKey), System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.RoundtripKind,
            out var previousBoot);
        var hadTicks = long.TryParse(ctx.State.Get(TickKey), System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out var previousTicks);
        // A restart needs a saved boot time, so the first check ever only records state. A falling
        // uptime catches a reboot even when the estimated boot time stays within tolerance.
        if (hadBoot
            && ((hadTicks && ticks < previousTicks) || (bootUtc - previousBoot).Duration() > BootTolerance)
            && _watchRestart)
        {
            events.Add(WatchText.Alert(ctx, "the PC restarted", new[]
            {
                $"Started up at: {bootUtc.ToLocalTime():yyyy-MM-dd HH:mm:ss}",
                $"Previous start: {previousBoot.ToLocalTime():yyyy-MM-dd HH:mm:ss}",
            }));
        }
        // The state is saved even when restart alerts are off, so switching modes later does not
        // report an old reboot.
        ctx.State.Set(BootKey, bootUtc.ToString("O"));
        // remember both clocks together so a steady uptime reads as continued, never as a fresh boot
        ctx.State.Set(TickKey, ticks.ToString(System.Globalization.CultureInfo.InvariantCulture));

        // a very long silence since the last check = the machine slept or hibernated.
        if (_watchResume && _lastCheck is { } last)
        {
            var gap = now - last;
            if (gap > _gap)
            {
                events.Add(WatchText.Alert(ctx, "the PC woke up", new[]
                {
                    "No checks for " + WatchText.Duration(gap) + " (sleep, hibernate, or the PC was suspended).",
                }));
            }
        }
        // _lastCheck lives only in memory, so a service restart resets the gap detection.
        _lastCheck = now;

        return Task.FromResult(WatchCheckResult.Ok($"Up since {bootUtc.ToLocalTime():yyyy-MM-dd HH:mm}", events));
    }
}

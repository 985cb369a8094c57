/*
 * Runs up to four optional hardware checks through the probe, feeding each reading into one shared
 * ConditionSet under its own key so that only a change of state produces an alert event. Readings
 * become notes for the status text, while a reader that throws adds to problems instead. The
 * battery start time and the record of BitLocker-protected drives live in fields between calls, so
 * the same instance has to be reused from one check to the next. The result is an error only when
 * readers failed with nothing active and no events; otherwise it is ALERT while any condition
 * holds, else OK.
 */
using NotifyMeWhen.Monitoring;

namespace NotifyMeWhen.Watches;

/// <summary>Reads the machine's physical health: disk SMART, power, temperature, BitLocker.</summary>
public sealed class HardwareRuntime : IWatchRuntime
{
    private readonly IHardwareProbe _probe;
    /// <summary>
    /// These flags pick which of the four readers run; a disabled check never calls the probe, so
    /// its condition key is never updated.
    /// </summary>
    private readonly bool _smart, _battery, _temp, _bitlocker;
    private readonly TimeSpan _onBatteryFor;
    private readonly double _maxTemp;
    /// <summary>
    /// Set by the first battery reading, kept through later battery readings and reset to null by a
    /// mains reading; a null probe result leaves it unchanged.
    /// </summary>
    private DateTimeOffset? _onBatterySince;
    private readonly ConditionSet _conditions = new(raiseAfter: 1, clearAfter: 1);
    /// <summary>
    /// Drives that have been seen protected at least once, with case-insensitive keys; entries are
    /// never removed.
    /// </summary>
    private readonly Dictionary<string, bool> _bitlockerWasOn = new(StringComparer.OrdinalIgnoreCase);

    // probe is injectable so the checks are testable without a real battery or BitLocker
    public HardwareRuntime(WatchConfig config, IHardwareProbe? probe = null)
    {
        var s = new WatchSettings(config);
        _probe = probe ?? new SystemHardwareProbe();
        _smart = s.Bool("CheckSmart", true);
        _battery = s.Bool("CheckBattery", true);
        _temp = s.Bool("CheckTemp", false);
        _bitlocker = s.Bool("CheckBitLocker", false);
        // Negative settings clamp to zero, which makes the battery condition hold on the very
        // first battery reading.
        _onBatteryFor = TimeSpan.FromMinutes(Math.Max(0, s.Int("BatteryMinutes", 2)));
        // The limit is never below 30 °C, so the clear point five degrees lower is never below 25
        // °C.
        _maxTemp = Math.Max(30, s.Int("MaxTempC", 85));
    }

    public Task<WatchCheckResult> CheckAsync(WatchContext ctx, DateTimeOffset now, CancellationToken ct)
    {
        var events = new List<WatchEvent>();
        var notes = new List<string>();     // what each reading was
        var problems = new List<string>();  // a reader that threw — shown, but doesn't itself alert

        // Turn a condition's change into an alert: one when it starts to hold, one when it stops
        void Step(string key, bool holds, string raised, IEnumerable<string> lines, string cleared)
        {
            // raiseAfter and clearAfter of 1 mean a single reading raises or clears the condition.
            switch (_conditions.Update(key, holds))
            {
                case LatchChange.Raised: events.Add(WatchText.Alert(ctx, raised, lines)); break;
                case LatchChange.Cleared: events.Add(WatchText.Alert(ctx, cleared, null)); break;
            }
        }

        if (_smart)
        {
            try
            {
                var failing = _probe.DisksPredictingFailure();
                notes.Add(failing.Count == 0 ? "disks healthy" : $"{failing.Count} disk(s) predicting failure");
                Step("smart", failing.Count > 0, "a disk reports that it is about to fail",
                    WatchText.Capped(failing.ToList(), 10), "no disk predicts failure any more");
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                problems.Add("disk health: " + WatchText.Clip(ex.Message, 120));
            }
        }

        if (_battery)
        {
            try
            {
                var power = _probe.Battery();
                if (power is null)
                {
                    notes.Add("no battery or UPS seen");
                }
                else
                {
                    // Remember when mains power went: an alert is "on battery for N minutes", which is what separates a blip from a cut
                    _onBatterySince = power.OnBattery ? _onBatterySince ?? now : null;
                    // For example, mains went at 10:00 and this check runs at 10:03: since is
                    // three minutes, which meets the default two-minute setting, so the condition
                    // holds.
                    var since = _onBatterySince is { } b ? now - b : TimeSpan.Zero;

                    notes.Add(!power.OnBattery
                        ? "on mains power"
                        : $"on battery for {WatchText.Duration(since)}" + (power.Percent is { } p ? $", {p}% left" : ""));

                    Step("battery",
                        power.OnBattery && since >= _onBatteryFor,
                        "the PC is running on battery power (mains power may have failed)",
                        ["On battery for " + WatchText.Duration(since) + ".",
                         power.Percent is { } pct ? $"Charge left: {pct}%." : "",
                         power.MinutesLeft is { } m and > 0 and < 71_582 ? $"Estimated time left: {m} min." : ""],
                        "mains power is back");
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                problems.Add("battery: " + WatchText.Clip(ex.Message, 120));
            }
        }

        if (_temp)
        {
            try
            {
                var temp = _probe.TemperatureC();
                if (temp is null)
                {
                    notes.Add("no temperature sensor reported");
                }
                else
                {
                    notes.Add($"{temp:0} °C");
                    // Trip at the limit, clear 5°C below, so it doesn't flap around it
                    Step("temp",
                        temp >= (_conditions.IsActive("temp") ? _maxTemp - 5 : _maxTemp),
                        $"the PC is running hot ({temp:0} °C)", [$"Limit: {_maxTemp:0} °C"],
                        "the PC has cooled down");
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                problems.Add("temperature: " + WatchText.Clip(ex.Message, 120));
            }
        }

        if (_bitlocker)
        {
            try
            {
                var off = new List<string>();
                foreach (var (drive, isOn) in _probe.BitLocker())
                {
                    if (isOn) { _bitlockerWasOn[drive] = true; continue; }   // a drive we've never seen protected is not an alert
                    // A protected drive that is now off is listed on every check while it stays
                    // off, but Step only adds an event when the condition first raises.
                    if (_bitlockerWasOn.GetValueOrDefault(drive)) off.Add(drive);
                }
                notes.Add(off.Count == 0 ? "BitLocker as before" : "BitLocker off on " + string.Join(", ", off));
                Step("bitlocker", off.Count > 0, "BitLocker protection was switched off",
                    off.Select(d => "Drive " + d), "BitLocker protection is back on");
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                problems.Add("BitLocker: " + WatchText.Clip(ex.Message, 120));
            }
        }

        var status = string.Join("; ", notes);
        // A failed reader on its own is not an alert: the whole check becomes an error only when
        // nothing else is active and no event was raised or cleared; otherwise the failures are
        // appended to the status.
        if (problems.Count > 0 && !_conditions.AnyActive && events.Count == 0)
            return Task.FromResult(WatchCheckResult.Error("Couldn't read: " + string.Join("; ", problems)));
        if (problems.Count > 0) status += " (couldn't read: " + string.Join("; ", problems) + ")";

        // The state follows every active condition, including ones raised on earlier checks, not
        // just this check's events.
        return Task.FromResult(new WatchCheckResult(_conditions.AnyActive ? "ALERT" : "OK", status, events));
    }
}

using System.Globalization;
using NotifyMeWhen.Monitoring;

namespace NotifyMeWhen.Watches;

/// <summary>
/// Watches the battery: whether the machine has lost mains power and is running on battery, how low
/// the charge is, and how much capacity the battery has lost. The obvious use is a laptop, but it
/// works for a desktop or a server on a UPS too - Windows presents those as a battery as well.
///
/// Three things are being watched. On/off battery is the useful one: a power cut on a machine that
/// is plugged into a UPS is a "something is wrong" event. Charge is how low it has got, which on a
/// laptop means the machine is about to die. Wear is how much of the design capacity the battery
/// has lost - a machine that comes off the mains and then dies in ten minutes instead of two hours
/// usually needs a new battery.
/// </summary>
public sealed class BatteryWatchType : IWatchType
{
    public string Type => "battery";

    public WatchTypeInfo GetInfo()
    {
        return new WatchTypeInfo(
            Type: Type,
            DisplayName: "Battery / power",
            Description:
                "Email when this PC is running on battery or a UPS (mains power lost), when the " +
                "charge gets low, or when the battery has lost too much of its capacity.",
            DefaultCheckSeconds: 30,
            MinCheckSeconds: 10,
            Fields: new List<WatchField>
            {
                new("OnBattery", "Running on battery (mains lost)", "Bool", "true",
                    Hint: "Works for a PC or server on a USB UPS that Windows presents as a battery."),
                new("LowPercent", "Charge is below (%)", "Number", "30",
                    Hint: "0 turns this off. Not reported while the battery is charging; recovery is " +
                          "reported 5 points above the limit.", Min: 0, Max: 99),
                new("WearPercent", "Battery has lost more than (% of its capacity)", "Number", "0",
                    Hint: "0 turns this off. 40 is a sensible limit for a laptop battery. Not every " +
                          "battery reports its capacity.", Min: 0, Max: 95),
                new("ConsecutiveChecks", "Must be true for (checks in a row)", "Number", "2",
                    Hint: "A flicker of the mains is not reported.", Min: 1, Max: 100),
            },
            Notice:
                "A desktop without a battery or UPS shows OK with 'No battery or UPS is visible to " +
                "Windows'; that is not a fault. The Hardware watch has a similar 'on battery for N " +
                "minutes' check: use one or the other to avoid two emails.");
    }

    public string? Validate(WatchConfig config)
    {
        var set = new WatchSettings(config);

        // These defaults must match the ones the runtime constructor uses. Otherwise a config
        // could pass validation and then watch nothing.
        if (set.Bool("OnBattery", true) || set.Int("LowPercent", 30) != 0 || set.Int("WearPercent", 0) != 0)
            return null;

        return "Turn on at least one of the three checks.";
    }

    public IWatchRuntime CreateRuntime(WatchConfig config) => new BatteryRuntime(config);
}

/// <summary>
/// The useful Win32_Battery values. Status uses the documented codes; anything the win32 code
/// reports that this code does not know about counts as "not on battery", because charging or
/// fault states are never a reason to email.
/// </summary>
public sealed class BatteryRuntime : IWatchRuntime
{
    /// <summary>
    /// Any EstimatedRunTime at or above this value becomes null, as does a negative one. Only 0 up
    /// to just below it is kept as minutes.
    /// </summary>
    private const int UnknownRunTime = 0x4444444;

    private readonly bool _onBattery;
    private readonly int _low;
    private readonly int _wear;
    private readonly Func<bool, PowerReading> _read;
    private readonly ConditionSet _conditions;

    public BatteryRuntime(WatchConfig config, Func<bool, PowerReading>? read = null)
    {
        var set = new WatchSettings(config);

        _onBattery = set.Bool("OnBattery", true);
        // The clamps repeat the field ranges, so a stored value outside them still gives a usable
        // limit.
        _low = Math.Clamp(set.Int("LowPercent", 30), 0, 99);
        _wear = Math.Clamp(set.Int("WearPercent", 0), 0, 95);
        _conditions = new ConditionSet(Math.Clamp(set.Int("ConsecutiveChecks", 2), 1, 100), 2);

        _read = read ?? ReadPower;
    }

    private static int? ToInt(object? value)
    {
        try
        {
            // Unreadable values become null, meaning "not reported", rather than 0. A real 0%
            // charge stays distinguishable.
            return value is null ? null : Convert.ToInt32(value, System.Globalization.CultureInfo.InvariantCulture);
        }
        catch (Exception error) when (error is FormatException or InvalidCastException or OverflowException)
        {
            return null;
        }
    }

    private static long ToLong(object? value)
    {
        try
        {
            // Returns 0 rather than null. WorstWear treats 0 as "not reported".
            return value is null ? 0 : Convert.ToInt64(value, System.Globalization.CultureInfo.InvariantCulture);
        }
        catch (Exception error) when (error is FormatException or InvalidCastException or OverflowException)
        {
            return 0;
        }
    }

    /// <summary>
    /// The percentage the weakest battery has lost of its capacity. Null when nothing reported
    /// both a design and a full-charge capacity.
    /// </summary>
    public static double? WorstWear(IEnumerable<(long Design, long Full)> pairs)
    {
        double? worst = null;

        foreach (var (design, full) in pairs)
        {
            // A missing or unreadable capacity comes through as 0 from ToLong. It is skipped here,
            // which also avoids dividing by zero.
            if (design <= 0 || full <= 0) continue;

            // For example, design 50000 and full 30000 gives (1 - 0.6) * 100 = 40%. A full
            // capacity above design would go negative, so the clamp holds it at 0.
            var lost = Math.Clamp((1 - (double)full / design) * 100, 0, 100);

            if (worst is null || lost > worst) worst = lost;
        }

        return worst;
    }

    private static PowerReading ReadPower(bool wantWear)
    {
        var batteries = Wmi.Query("root\\cimv2",
                "SELECT Name, BatteryStatus, EstimatedChargeRemaining, EstimatedRunTime FROM Win32_Battery",
                "Name", "BatteryStatus", "EstimatedChargeRemaining", "EstimatedRunTime")
            .Select(r =>
            {
                var runTime = ToInt(r["EstimatedRunTime"]);

                return new BatteryCell(
                    Name: r["Name"] as string ?? "Battery",
                    Status: ToInt(r["BatteryStatus"]) ?? 2,   // 2 = unknown
                    ChargePercent: ToInt(r["EstimatedChargeRemaining"]),
                    RunMinutes: runTime is >= 0 and < UnknownRunTime ? runTime : null);
            })
            .ToList();

        double? wear = null;

        // The wear reading lives in a second namespace that may be missing on some machines;
        // a missing namespace must not hide the charge information.
        if (wantWear && batteries.Count > 0)
        {
            try
            {
                var design = Wmi.Query("root\\wmi", "SELECT DesignedCapacity FROM BatteryStaticData", "DesignedCapacity");
                var full = Wmi.Query("root\\wmi", "SELECT FullChargedCapacity FROM BatteryFullChargedCapacity", "FullChargedCapacity");

                // Zip pairs the two queries by row position, so it relies on both returning
                // batteries in the same order. Rows beyond the shorter list are dropped.
                wear = WorstWear(design.Zip(full, (d, f) => (Design: ToLong(d["DesignedCapacity"]), Full: ToLong(f["FullChargedCapacity"]))));
            }
            catch (Exception error) when (error is System.Runtime.InteropServices.COMException
                                               or Wmi.NamespaceMissingException
                                               or InvalidOperationException)
            {
                // Not a hard error: the other rows still mean something.
            }
        }

        return new PowerReading(batteries, wear);
    }

    public async Task<WatchCheckResult> CheckAsync(WatchContext ctx, DateTimeOffset now, CancellationToken ct)
    {
        PowerReading reading;

        try
        {
            // The read blocks, so it runs off the calling thread. The token only stops it before
            // it starts. The wear queries run only when a wear limit is set.
            reading = await Task.Run(() => _read(_wear > 0), ct);
        }
        catch (Exception error) when (error is System.Runtime.InteropServices.COMException
                                           or Wmi.NamespaceMissingException
                                           or InvalidOperationException)
        {
            return WatchCheckResult.Error("Couldn't read the battery: " + WatchText.Clip(error.Message, 160));
        }

        // With no batteries, Report is never called, so any latched condition keeps its state
        // until batteries are visible again.
        if (reading.Batteries.Count == 0)
            return WatchCheckResult.Ok("No battery or UPS is visible to Windows");

        var events = new List<WatchEvent>();

        // Only a change of latch state adds an event. A condition that keeps holding sends one
        // email, not one per check.
        void Report(string key, bool holds, string raised, IEnumerable<string> lines, string cleared)
        {
            switch (_conditions.Update(key, holds))
            {
                case LatchChange.Raised:
                    events.Add(WatchText.Alert(ctx, raised, lines));
                    return;
                case LatchChange.Cleared:
                    events.Add(WatchText.Alert(ctx, cleared, null));
                    return;
            }
        }

        // A single discharging battery is enough to count the whole machine as on battery.
        var onBattery = reading.Batteries.Any(b => b.Status is 1 or 4 or 5);   // discharging / low / critical
        // Statuses 6 to 9 count as charging. Any of them suppresses the low-charge alert for every
        // battery.
        var charging = reading.Batteries.Any(b => b.Status is >= 6 and <= 9);

        // The lowest charge among the batteries that report one.
        var lowest = reading.Batteries
            .Where(b => b.ChargePercent is >= 0 and <= 100)
            .Select(b => b.ChargePercent!.Value)
            .DefaultIfEmpty(-1)
            .Min();

        // The shortest estimate among the batteries that report one (-1: none)
        var minutes = reading.Batteries
            .Where(b => b.RunMinutes is > 0)
            .Select(b => b.RunMinutes!.Value)
            .DefaultIfEmpty(-1)
            .Min();

        // Distinct keeps two rows with the same name from being listed twice in the email.
        var batteries = string.Join(", ", reading.Batteries.Select(b => WatchText.Clip(b.Name, 60)).Distinct());

        var parts = new List<string> { onBattery ? "on battery" : (charging ? "on mains, charging" : "on mains") };
        if (lowest >= 0) parts.Add($"{lowest}% charge");
        // A run-time estimate while on mains is left out of the headline.
        if (onBattery && minutes >= 0) parts.Add($"about {minutes} min left");

        var detail = lowest < 0
            ? "Windows doesn't report the charge"
            : $"Charge {lowest}%" + (minutes >= 0 && onBattery ? $", about {minutes} minute(s) left (Windows' estimate)" : string.Empty);

        if (_onBattery)
        {
            Report(
                "battery",
                onBattery,
                raised: "the PC lost mains power and is running on battery",
                lines: new[] { detail, "Battery: " + batteries },
                cleared: "mains power is back");
        }

        if (_low > 0)
        {
            // A few points of hysteresis, and never while charging: empty toward full is normal.
            var limit = _conditions.IsActive("low") ? _low + 5 : _low;

            Report(
                "low",
                lowest >= 0 && lowest < limit && !charging,
                raised: $"the battery is low ({lowest}%)",
                lines: new[] { detail, $"Limit: below {_low}%", "Battery: " + batteries },
                cleared: $"the battery charge is back above {_low}%");
        }

        // When wear can't be read this check, the "wear" condition is not updated at all. It
        // neither raises nor clears.
        if (_wear > 0 && reading.WearPercent is { } wear)
        {
            parts.Add($"battery wear {wear:0}%");

            Report(
                "wear",
                wear > _wear,
                raised: $"the battery has lost {wear:0}% of its capacity",
                lines: new[]
                {
                    $"Limit: {_wear}%",
                    "A worn battery gives less run time and may need replacing.",
                    "Battery: " + batteries,
                },
                cleared: "the battery wear reading is back under the limit");
        }
        else if (_wear > 0)
        {
            parts.Add("this battery doesn't report its wear");
        }

        // parts always starts with a non-empty status phrase, so indexing its first character is
        // safe.
        var headline = char.ToUpperInvariant(parts[0][0]) + string.Join(", ", parts).Substring(1);

        // ALERT reflects every condition still latched, not just the events raised on this check.
        return new WatchCheckResult(_conditions.AnyActive ? "ALERT" : "OK", headline, events);
    }
}

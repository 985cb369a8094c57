using NotifyMeWhen.Monitoring;

namespace NotifyMeWhen.Watches;

/// <summary>
/// Watches the hardware itself: a disk predicting its own failure (SMART), the PC running on
/// battery or a UPS, the temperature, and BitLocker being switched off. Reads what Windows
/// already knows.
/// </summary>
public sealed class HardwareWatchType : IWatchType
{
    public string Type => "hardware";

    /// <summary>
    /// Bool and Number defaults are strings here, parsed the same way WatchSettings parses the
    /// stored values.
    /// </summary>
    public WatchTypeInfo GetInfo() => new(
        Type: Type,
        DisplayName: "Hardware and power health",
        Description: "Email when a disk predicts its own failure, the PC runs on battery or a UPS, it overheats, or BitLocker is switched off.",
        DefaultCheckSeconds: 120,
        MinCheckSeconds: 15,
        Fields:
        [
            new("CheckSmart", "A disk predicts failure (SMART)", "Bool", "true"),
            new("CheckBattery", "Running on battery or a UPS", "Bool", "true"),
            new("BatteryMinutes", "...for more than (minutes)", "Number", "2", null,
                "A brief flicker doesn't alert; 0 alerts at once.", Min: 0, Max: 1_440),
            new("CheckTemp", "Too hot", "Bool", "false", null,
                "Many PCs don't report a temperature to Windows; the Test button shows whether this one does."),
            new("MaxTempC", "...hotter than (°C)", "Number", "85", null, null, Min: 30, Max: 150),
            new("CheckBitLocker", "BitLocker protection switched off", "Bool", "false", null,
                "Only reports a drive that WAS protected and no longer is.")
        ],
        Notice: "Reads what Windows already knows about the hardware; nothing is changed. A USB-connected UPS shows up as a battery only if its software exposes it to Windows.");

    /// <summary>
    /// The defaults here must match the ones HardwareRuntime reads, or a watch could pass this
    /// check and then run with every check off.
    /// </summary>
    public string? Validate(WatchConfig config)
    {
        var s = new WatchSettings(config);
        // Rejects a watch that would never read anything: SMART and battery default to on,
        // temperature and BitLocker to off.
        if (!s.Bool("CheckSmart", true) && !s.Bool("CheckBattery", true) && !s.Bool("CheckTemp", false) && !s.Bool("CheckBitLocker", false))
            return "Turn on at least one check.";
        return null;
    }

    public IWatchRuntime CreateRuntime(WatchConfig config) => new HardwareRuntime(config);
}

/// <summary>The power state Windows reports. Percent and remaining minutes are null when unknown (a UPS).</summary>
public sealed record BatteryReading(bool OnBattery, int? Percent, int? MinutesLeft);

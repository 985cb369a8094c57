using NotifyMeWhen.Monitoring;

namespace NotifyMeWhen.Watches;

/// <summary>
/// "New device on the local network": reads this PC's neighbour table (and, when asked, pings
/// the local subnets first) and reports devices that weren't there before. The work is in
/// <see cref="LanScanRuntime"/>.
/// </summary>
public sealed class LanScanWatchType : IWatchType
{
    public string Type => "lanscan";

    public WatchTypeInfo GetInfo() => new(
        Type,
        "New device on the local network",
        "Email when a device this PC has not seen before shows up on the local network, and optionally when a known one has not been seen for some days.",
        DefaultCheckSeconds: 900,
        MinCheckSeconds: 300,
        Fields:
        [
            new("ActivelyLook", "Ping every address of the local network first", "Bool", "false",
                Hint: "Off: only the devices this PC has talked to lately are seen. On: each check pings the local subnets (up to 1,024 addresses each), which finds quiet devices too."),
            new("LookUpNames", "Look up the names of new devices", "Bool", "false",
                Hint: "Asks DNS for the name of each new device (up to 20 per check)."),
            new("ReportGone", "Also tell me when a device has not been seen for a while", "Bool", "false"),
            new("GoneDays", "Not seen for (days)", "Number", "7", Min: 1, Max: 365),
            new("IncludeDetails", "Include the addresses in the email", "Bool", "true",
                Hint: "MAC and IP addresses and names leave this PC through the SOLMEVIO email relay. Off: the email gives only the number of devices."),
        ],
        Notice: "The first check records the devices already there and reports nothing. Devices are told apart by their MAC address, " +
                "so only this PC's own network segment is seen (nothing behind a router).");

    /// <summary>Every setting is a Bool or a number clamped by the runtime, so there is nothing to reject.</summary>
    public string? Validate(WatchConfig config) => null;

    public IWatchRuntime CreateRuntime(WatchConfig config) => new LanScanRuntime(config);
}

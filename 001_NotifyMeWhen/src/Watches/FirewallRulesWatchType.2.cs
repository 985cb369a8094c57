/*
 * Sets up the firewallrules watch. Any config passes validation. Each runtime reads AllRules once
 * and captures it in a closure that calls FirewallRulesProbe.Read on every snapshot. Because the
 * probe keys each rule by a digest of its content, an edited rule shows up as one removed and one
 * added.
 */
using NotifyMeWhen.Monitoring;

namespace NotifyMeWhen.Watches;

/// <summary>
/// The set of Windows Firewall rules, read from the firewall policy (see
/// FirewallRulesProbe). By default only enabled rules that allow inbound
/// traffic are reported; with AllRules every rule is.
/// </summary>
public sealed class FirewallRulesWatchType : IWatchType
{
    public string Type => "firewallrules";

    public WatchTypeInfo GetInfo() => new(
        Type,
        "Windows Firewall rules changed",
        "Email when a Windows Firewall rule becomes enabled or disabled, or is added or removed.",
        WatchTypeInfo.MinimumIntervalSeconds,
        15,
        [
            new("AllRules", "Report all enabled rules, allowing traffic in and blocking traffic out too", "Bool", "false", null,
                "Off reports only rules that allow traffic in or block traffic out, which is everyone's meaningful audit surface; vendor update and diagnostics traffic are left out this way, as are rule groups that close access as a feature (BITS, Work Folders) and rules whose allow is conditioned on the network being a domain."),
        ],
        "Reads the New Outbound Rule wizard, Windows Defender Firewall with Advanced Security and netsh advfirewall share; rule names leave this PC through the SOLMEVIO email relay. Rules already in place when the watch starts are not reported.");

    /// <summary>
    /// Nothing can be invalid here: the only setting is a Bool with a default.
    /// </summary>
    public string? Validate(WatchConfig config) => null;

    public IWatchRuntime CreateRuntime(WatchConfig config)
    {
        var settings = new WatchSettings(config);
        // Defaults to false, so only enabled inbound allow rules are read unless the operator opts
        // in.
        var allRules = settings.Bool("AllRules", false);
        return new SnapshotRuntime(() => FirewallRulesProbe.Read(allRules),
            new SnapshotOptions("firewall rule", true, true, false, true, true), null);
    }
}

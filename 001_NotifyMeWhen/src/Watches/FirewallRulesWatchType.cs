/*
 * Describes a watch that reports Windows Firewall rules being added, and optionally removed.
 * GetInfo presents its settings and timing to the user. CreateRuntime reads those settings and
 * gives a SnapshotRuntime a delegate that lists rules through FirewallRulesProbe on each check.
 */
using NotifyMeWhen.Monitoring;

namespace NotifyMeWhen.Watches;

/// <summary>
/// Email when a Windows Firewall rule is added.
/// </summary>
public sealed class FirewallRulesWatchType : IWatchType
{
    public string Type => "firewall";

    /// <summary>
    /// The default strings here ("false", "false", "true") match the fallbacks passed to
    /// settings.Bool in CreateRuntime, so change both together.
    /// </summary>
    public WatchTypeInfo GetInfo() => new(
        Type,
        "New firewall rule",
        "Email when a rule is added to the Windows Firewall that lets traffic in.",
        Interval: 300, MaxGapMinutes: 30,
        Fields:
        [
            new WatchField("AllRules",
                "Watch every rule, not only enabled inbound 'allow' rules", "Bool", "false", null,
                "Off: only rules that open the door. On: outbound and block rules too, which changes much more often."),
            new WatchField("ReportRemoved", "Also tell me when a rule is removed", "Bool", "false"),
            new WatchField("IncludeDetails", "Include the rule names in the email", "Bool", "true",
                Hint: "Rule names leave this PC through the SOLMEVIO email relay."),
        ],
        CheckingNote: "A rule that is edited counts as one removed and one added. Rules already there when the watch starts are not reported.");

    /// <summary>
    /// Returns null for every configuration, so this type adds no validation of its own.
    /// </summary>
    public string? Validate(WatchConfig config) => null;

    public IWatchRuntime CreateRuntime(WatchConfig config)
    {
        var settings = new WatchSettings(config);
        // Read once here, so the lambda below keeps this value for the whole life of the runtime.
        var all = settings.Bool("AllRules", false);
        return new SnapshotRuntime(() => FirewallRulesProbe.Read(all),
            new SnapshotOptions("firewall rule", true, settings.Bool("ReportRemoved", false),
                BaselineWhenEmpty: false, IncludeDetails: settings.Bool("IncludeDetails", true),
                Countable: true));
    }
}

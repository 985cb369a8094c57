/*
 * Defines the watch that alerts on new TCP listening ports. GetInfo describes its settings to the
 * user, and CreateRuntime turns a saved config into a SnapshotRuntime that calls
 * ListeningPortsProbe.Read on each check and compares the result with the stored set.
 */
using NotifyMeWhen.Monitoring;

namespace NotifyMeWhen.Watches;

/// <summary>
/// Emails when something starts listening on a TCP port it wasn't listening on before.
/// </summary>
public sealed class ListeningPortsWatchType : IWatchType
{
    public string Type => "ports";

    /// <summary>
    /// The default strings here ("true", "false") must match the fallbacks passed to s.Bool in
    /// CreateRuntime, or the form and the runtime will disagree.
    /// </summary>
    public WatchTypeInfo GetInfo() => new(
        Type: Type, DisplayName: "New listening network port",
        Description: "Email when a program starts accepting connections on a TCP port it wasn't listening on before.",
        DefaultCheckSeconds: 120, MinCheckSeconds: 15,
        Fields:
        [
            new WatchField("NetworkOnly", "Only ports other computers can reach", "Bool", "true",
                Hint: "Ignores programs that listen on this PC only (127.0.0.1)."),
            new WatchField("IgnoreHigh", "Ignore ports from 49152 up", "Bool", "true",
                Hint: "That range is used for short-lived connections and would be noisy."),
            new WatchField("ReportClosed", "Also tell me when a port stops listening", "Bool", "false"),
            new WatchField("IncludeDetails", "Include the program names in the email", "Bool", "true",
                Hint: "Program names leave this PC through the SOLMEVIO email relay."),
        ],
        Notice: "TCP listeners only. A port that changes owner (a different program takes it over) is reported as changed. "
            + "Ports already open when the watch starts are not reported.");

    /// <summary>
    /// Returns null for every config, so no config is rejected.
    /// </summary>
    public string? Validate(WatchConfig config) => null;

    public IWatchRuntime CreateRuntime(WatchConfig config)
    {
        var s = new WatchSettings(config);
        // Both filters are read once and captured by the probe lambda, so a config change takes
        // effect only in a newly created runtime.
        bool networkOnly = s.Bool("NetworkOnly", true), ignoreHigh = s.Bool("IgnoreHigh", true);
        // ShowLabels is fixed on, so port names are always listed. IncludeDetails controls only
        // the detail text, and ReportChanged flags a kept key whose Detail differs.
        return new SnapshotRuntime(() => ListeningPortsProbe.Read(networkOnly, ignoreHigh), new SnapshotOptions(
            Noun: "listening port", ReportAdded: true, ReportRemoved: s.Bool("ReportClosed", false),
            ReportChanged: true, ShowLabels: true, ShowDetails: s.Bool("IncludeDetails", true)));
    }
}

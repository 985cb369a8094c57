using NotifyMeWhen.Monitoring;

namespace NotifyMeWhen.Watches;

/// <summary>
/// Emails when a program is added to what starts automatically with Windows: a Run / RunOnce
/// registry entry (machine, wow6432 on 64-bit, and every user hive already loaded) or a file in
/// one of the Startup folders (all users, every profile). Services and scheduled tasks are
/// separate watch types.
/// </summary>
public sealed class StartupItemsWatchType : IWatchType
{
    public string Type => "startup";

    public WatchTypeInfo GetInfo() => new(
        Type: Type, DisplayName: "New program in startup",
        Description: "Email when a program is added to what starts automatically with Windows (the Run keys and the Startup folders).",
        DefaultCheckSeconds: 300, MinCheckSeconds: 30,
        Fields:
        [
            new WatchField("ReportRemoved", "Also tell me when one is removed", "Bool", "false"),
            new WatchField("IncludeDetails", "Include the names in the email", "Bool", "true",
                Hint: "Startup entry names leave this PC through the SOLMEVIO email relay."),
            new WatchField("IncludeCommands", "Include the command lines", "Bool", "false",
                Hint: "Command lines can contain user names and paths, and leave this PC through the SOLMEVIO email relay."),
        ],
        Notice: "Covers the Run and RunOnce registry keys (machine, and every signed-in user) and the Startup folders. "
            + "Services and scheduled tasks are separate: use the Start / Stop and Scheduled task watches. "
            + "Entries already there when the watch starts are not reported.");

    public string? Validate(WatchConfig config) => null;

    /// <summary>
    /// Added and changed entries are always reported. Removal is opt-in, and names and command
    /// lines each have their own privacy switch.
    /// </summary>
    public IWatchRuntime CreateRuntime(WatchConfig config)
    {
        var s = new WatchSettings(config);
        // The probe runs fresh on every check; the runtime keeps no state except through
        // ctx.State.
        return new SnapshotRuntime(StartupItemsProbe.Read, new SnapshotOptions(
            Noun: "startup entry", ReportAdded: true,
            ReportRemoved: s.Bool("ReportRemoved", false), ReportChanged: true,
            ShowLabels: s.Bool("IncludeDetails", true), ShowDetails: s.Bool("IncludeCommands", false)));
    }
}

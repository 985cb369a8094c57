/*
 * Defines a watch that emails when scheduled tasks appear or change, by comparing successive
 * snapshots of all tasks. GetInfo describes the settings form. Create turns those settings into a
 * SnapshotRuntime with three parts: a reader that takes the task list, options that say which
 * differences count, and a reporter that turns a diff into emails. The ReportRemoved and
 * IncludeDetails flags each feed both the options and the reporter, so the two stay in step.
 */
using NotifyMeWhen.Monitoring;

namespace NotifyMeWhen.Watches;

public sealed class ScheduledTasksChangedWatchType : IWatchType
{
    public string Type => "schedtasks";

    public WatchTypeInfo GetInfo()
    {
        // onCreate: a scheduled task planted to run something later is a classic place for malware to hide. Microsoft's own tasks are left out by default; IncludeWindowsTasks opts back in.
        var fields = new List<WatchField>
        {
            new("IncludeWindowsTasks", "Also watch Microsoft's own tasks (\\Microsoft\\Windows)", "Bool", "false",
                Hint: "Off: Windows maintains these tasks itself and they change with updates. Task names leave this PC through the SOLMEVIO email relay."),
            new("ReportRemoved", "Also tell me when a task is deleted", "Bool", "false"),
            new("IncludeDetails", "Include the task names in the email", "Bool", "true",
                Hint: "Task names can contain user names, and leave this PC through the SOLMEVIO email relay."),
            new("IncludeAuthors", "Include who created each task", "Bool", "false",
                Hint: "Author names are personal data and leave this PC through the SOLMEVIO email relay."),
        };
        return new WatchTypeInfo(Type, "New scheduled task created or changed",
            "Email when a scheduled task is created or edited. Any edit counts, because a fingerprint of the whole task definition is compared.",
            300, 30, fields,
            Notice: "Tasks planted to run something later are a common way for malware to stay on a PC. Tasks already there when the watch starts are not reported. To watch one task that must keep running, use the Scheduled task watch instead.");
    }

    /// <summary>
    /// Every configuration is accepted, since each setting is a Bool with a default.
    /// </summary>
    public string Validate(WatchConfig config) => null;

    /// <summary>
    /// Passing null for the reader makes Create fall back to the live ScheduledTasksProbe read.
    /// </summary>
    public IWatchRuntime CreateRuntime(WatchConfig config) => Create(config, null);

    /// <summary>
    /// The read parameter replaces the live probe when it is not null, so a runtime can be built
    /// over a fixed task list.
    /// </summary>
    public IWatchRuntime Create(WatchConfig config, Func<IReadOnlyList<SnapshotItem>> read)
    {
        var s = new WatchSettings(config);
        var windows = s.Bool("IncludeWindowsTasks");
        var removed = s.Bool("ReportRemoved");
        // The fallback of true matches the "true" default shown for IncludeDetails in GetInfo.
        var names = s.Bool("IncludeDetails", fallback: true);
        var authors = s.Bool("IncludeAuthors");
        // The lambdas capture the flag values read here, so a runtime keeps the settings it was
        // built with.
        return new SnapshotRuntime(
            read ?? (() => ScheduledTasksProbe.Read(windows)),
            new SnapshotOptions("scheduled task", ReportAdded: true, ReportRemoved: removed, ReportChanged: true,
                ShowLabels: names, ShowDetails: names),
            (ctx, diff) => ScheduledTasksProbe.Report(ctx, diff, removed, names, authors));
    }
}

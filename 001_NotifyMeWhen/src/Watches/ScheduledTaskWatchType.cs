/*
 * Describes the scheduled-task watch to the settings form and checks its settings. GetInfo lists
 * three fields: the task path, the mode and the stale-hours limit. Validate rejects an overlong or
 * badly formed task name and any mode outside Modes, and CreateRuntime hands the config to
 * ScheduledTaskRuntime.
 */
using NotifyMeWhen.Monitoring;

namespace NotifyMeWhen.Watches;

/// <summary>
/// Watch a Windows scheduled task: its own success/failure result and (optionally) last-run time recency.
/// </summary>
public sealed class ScheduledTaskWatchType : IWatchType
{
    /// <summary>
    /// These texts are shown as the choices and also looked up by Validate through ChoiceIndex, so
    /// editing one changes which stored Mode values are accepted.
    /// </summary>
    public const string ModeFails = "A run fails";
    public const string ModeStale = "It hasn't run for a while";
    public static readonly string[] Modes = { ModeFails, ModeStale };

    public string Type => "task";

    public WatchTypeInfo GetInfo()
    {
        string type = Type;
        string title = "Scheduled task";
        string description = "Email when a Windows scheduled task fails, or stops running on schedule.";
        // By default a check runs every 60 seconds, and never more often than every 10.
        int defaultIntervalSeconds = 60;
        int minIntervalSeconds = 10;

        var fields = new List<WatchField>
        {
            new("TaskName", "Task", "Text", "",
                Hint: "The task's full path as shown in Task Scheduler, e.g. \\NightlyBackup  or  \\Microsoft\\Windows\\Defrag\\ScheduledDefrag."),
            new("Mode", "Email me when", "Choice", ModeFails,
                Choices: Modes.ToList(), Required: false),
            new("StaleHours", "No run for (hours)", "Number", "25",
                Hint: "Used by 'It hasn't run for a while'.", Required: false, Min: 1, Max: 8760),
        };

        return new WatchTypeInfo(type, title, description, defaultIntervalSeconds, minIntervalSeconds, fields);
    }

    /// <summary>What is wrong with the settings, or null if nothing; the Add and Save buttons stay off while there is anything.</summary>
    public string? Validate(WatchConfig config)
    {
        var settings = new WatchSettings(config);
        string taskName = settings.Str("TaskName", "");
        // Refuses names longer than 260 characters or containing any of < > | " * ?.
        if (taskName.Length > 260 || taskName.IndexOfAny(new[] { '<', '>', '|', '"', '*', '?' }) >= 0) { return "That doesn't look like a task name."; }
        // ChoiceIndex gives a negative index when the stored Mode is none of the Modes.
        return settings.ChoiceIndex("Mode", Modes) >= 0 ? null : "Choose when to be emailed.";
    }

    public IWatchRuntime CreateRuntime(WatchConfig config) => new ScheduledTaskRuntime(config);
}

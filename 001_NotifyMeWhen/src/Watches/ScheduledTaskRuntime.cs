using System.Runtime.InteropServices;
using NotifyMeWhen.Monitoring;

namespace NotifyMeWhen.Watches;

/// <summary>
/// "Watch a scheduled task": looks the task up in the Windows Task Scheduler (through its long-standing
/// COM API, late-bound so no extra assemblies are needed) and alerts when its last run failed, or - in
/// "It hasn't run for a while" mode - when it hasn't run in N hours.
/// To check a task in a subfolder, point TaskName at its full path, e.g. "\Folder\Backup Documents".
/// </summary>
public sealed class ScheduledTaskRuntime : IWatchRuntime
{
    /// <summary>"Never run" is reported as a very old date; treat anything that old as never run.</summary>
    private static readonly DateTime NeverRun = new(2000, 1, 1);

    /// <summary>HRESULT_FROM_WIN32(ERROR_FILE_NOT_FOUND) - what Task Scheduler throws for a task that doesn't exist.</summary>
    private const int HResultFileNotFound = unchecked((int)0x80070002);

    private readonly string _name;
    private readonly bool _stale;
    private readonly TimeSpan _staleAfter;
    private readonly AlertLatch _latch = new(1, 1);
    private DateTime? _handledRun;

    public ScheduledTaskRuntime(WatchConfig config)
    {
        var s = new WatchSettings(config);
        var name = s.Str("TaskName");
        // Task Scheduler paths are rooted at "\", so a bare name like "Backup" becomes "\Backup"
        // before it is looked up from the root folder.
        _name = name.StartsWith('\\') ? name : "\\" + name;
        _stale = s.Str("Mode") == "It hasn't run for a while";
        // Defaults to 25 hours, so a daily task that starts a little late is not reported as
        // stale.
        _staleAfter = TimeSpan.FromHours(s.Int("StaleHours", 25));
    }

    /// <summary>
    /// Last-run result codes that are NOT failures: 0, 267008 (ready), 267009 (running), 267011 (never run).
    /// Every other code is treated as a failure.
    /// </summary>
    internal static bool IsFailure(int result) =>
        result is not 0 && (uint)(result - 267008) > 1 && result != 267011;

    /// <summary>One snapshot of the task's scheduler state.</summary>
    private (DateTime LastRunTime, int LastTaskResult, bool Enabled) Read()
    {
        // Late-bound through the ProgID, so no interop assembly is referenced; a missing
        // registration throws here instead of returning null.
        var scheduler = Type.GetTypeFromProgID("Schedule.Service")
            ?? throw new InvalidOperationException("Task Scheduler isn't available on this PC.");
        object? service = null, folder = null, task = null;
        try
        {
            service = Activator.CreateInstance(scheduler);
            dynamic svc = service!;
            svc.Connect();
            // Every object is stored in an outer variable as soon as it is created, so the finally
            // block can release whatever was obtained before a failure.
            dynamic fld = folder = svc.GetFolder("\\");
            dynamic tsk = task = fld.GetTask(_name);
            return ((DateTime)tsk.LastRunTime, (int)tsk.LastTaskResult, (bool)tsk.Enabled);
        }
        finally
        {
            // Released child-first (task, folder, then service); each one may still be null if an
            // earlier step threw.
            foreach (var o in new[] { task, folder, service })
                if (o is not null && Marshal.IsComObject(o)) Marshal.ReleaseComObject(o);
        }
    }

    public async Task<WatchCheckResult> CheckAsync(WatchContext ctx, DateTimeOffset now, CancellationToken ct)
    {
        DateTime last;
        int result;
        bool enabled;
        try
        {
            (last, result, enabled) = await Task.Run(Read, ct);
        }
        catch (COMException e) when (e.ErrorCode == HResultFileNotFound)
        {
            throw new TaskMissingException($"the task '{_name}'", $"'{_name}', but there is no such task. Check the spelling - it is case-insensitive, and tasks in the root folder are written like \\My Task");
        }

        // Dates at or before the sentinel collapse to DateTime.MinValue, and every check below
        // compares against that single value.
        var lastRun = last <= NeverRun ? DateTime.MinValue : last;
        var events = new List<WatchEvent>();

        if (_stale)
        {
            // A disabled task, or one that has never run, counts as stale as well. Example:
            // StaleHours 25 with a last run 26 hours ago is stale.
            var stale = !enabled || lastRun == DateTime.MinValue || now.LocalDateTime - lastRun > _staleAfter;
            var change = _latch.Update(stale);
            var summary = !enabled ? "disabled"
                : lastRun == DateTime.MinValue ? "hasn't run yet"
                : "last run " + WatchText.Duration(now.LocalDateTime - lastRun) + " ago";
            if (change == LatchChange.Raised)
                events.Add(WatchText.Alert(ctx, $"task '{_name}' hasn't run for {WatchText.Duration(_staleAfter)}", [summary]));
            else if (change == LatchChange.Cleared)
                events.Add(WatchText.Alert(ctx, $"task '{_name}' is OK", [summary]));
            return _latch.Active
                ? WatchCheckResult.Alert($"Stale, {summary}", events)
                : WatchCheckResult.Ok($"Scheduled, {summary}", events);
        }

        // Last-run-result watch.
        var stamp = lastRun == DateTime.MinValue ? "never" : lastRun.ToString("yyyy-MM-dd HH:mm");
        if (!enabled)
        {
            // A disabled task raises the shared latch, so re-enabling it with a good result later
            // produces the "OK again" email.
            if (_latch.Update(true) == LatchChange.Raised)
                events.Add(WatchText.Alert(ctx, $"task '{_name}' is disabled", [$"It last ran: {stamp}"]));
            return WatchCheckResult.Alert("Disabled", events);
        }

        // False on the first check, because _handledRun starts as null; a failure that already
        // exists at startup is emailed only through the latch's Raised change.
        var newRun = _handledRun is not null && _handledRun != lastRun;
        _handledRun = lastRun;
        var failed = IsFailure(result);
        var runChange = _latch.Update(failed);
        // When the latch is already raised, each new failed run still sends its own email; a
        // repeat check of the same failed run does not.
        if (failed && (runChange == LatchChange.Raised || newRun))
            events.Add(WatchText.Alert(ctx, $"task '{_name}' failed with result {result} (0x{result:X8}) on its last run", [$"The task last ran at {stamp}."]));
        else if (runChange == LatchChange.Cleared)
            events.Add(WatchText.Alert(ctx, $"task '{_name}' is OK again", [$"It last ran at {stamp}."]));
        return _latch.Active
            ? WatchCheckResult.Alert($"Failed, result {result}", events)
            : WatchCheckResult.Ok($"Last ran {stamp}", events);
    }
}

/// <summary>The scheduled task the watch names isn't on this PC; the check reports it as its error.</summary>
public sealed class TaskMissingException(string what, string detail)
    : Exception($"Can't check {what}: the watch names {detail}.");

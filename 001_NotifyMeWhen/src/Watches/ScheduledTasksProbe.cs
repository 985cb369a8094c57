using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
namespace NotifyMeWhen.Watches;
/// <summary>The Windows Task Scheduler, over its COM interface. The definitions are
/// read as plain XML, never executed, and a task's action is never followed.</summary>
public static class ScheduledTasksProbe
{
    /// <summary>Enough that a normal machine is far under it, while a tree that
    /// keeps growing cannot pin the service.</summary>
    private const int MaxTasks = 5000;
    /// <summary>Real trees are a few levels deep; a tree with every folder a copy of
    /// its parent would otherwise be walked for ever.</summary>
    private const int MaxDepth = 8;
    private const string WindowsTree = @"\Microsoft\Windows";
    /// <summary>What the Task Scheduler puts under its own tree: Windows's upkeep.
    /// The view it shows by default, and a folder that changes on its own, so off
    /// everyone's list until someone asks for it.</summary>
    public static bool IsWindowsTask(string path) =>
        path.Equals(WindowsTree, StringComparison.OrdinalIgnoreCase)
        || path.StartsWith(WindowsTree + @"\", StringComparison.OrdinalIgnoreCase);
    public static IReadOnlyList<SnapshotItem> Summarize(
        IEnumerable<TaskInfo> tasks, bool includeWindowsTasks)
    {
        var items = new Dictionary<string, SnapshotItem>(StringComparer.Ordinal);
        foreach (var task in tasks)
        {
            // A task without a path has no key to be tracked by, so it is dropped.
            if (task.Path.Length == 0) continue;
            if (!includeWindowsTasks && IsWindowsTask(task.Path)) continue;
            // The key is lower-cased because Task Scheduler paths ignore case. A task whose name
            // only changes case keeps the same key, so it does not show up as one removal plus one
            // addition. If two tasks share a key, the last one wins.
            var key = "task:" + task.Path.ToLowerInvariant();
            items[key] = new SnapshotItem(key, task.Path,
                $"{(task.Enabled ? "on" : "off")}\t{task.DefinitionHash}\t{task.Author}",
                null, false, task.Unreadable);
        }
        return items.Values.ToList();
    }
    /// <summary>A fingerprint of everything in a task's definition. It is what notices
    /// a task being rewritten to do something else while it keeps its name and its
    /// switch.</summary>
    public static string Fingerprint(string xml) => SecurityLines.Hash(xml);
    /// <summary>
    /// The author is capped at 200 characters and stops at the first '&lt;'. The timeout bounds the
    /// time spent on a large definition.
    /// </summary>
    private static readonly Regex AuthorPattern = new(
        "<Author>(?<a>[^<]{0,200})</Author>", RegexOptions.IgnoreCase,
        TimeSpan.FromMilliseconds(100));
    private static (bool On, string Hash, string Author) Parts(string detail)
    {
        // Detail is "on|off, hash, author" joined by tabs. Missing fields come back empty, and
        // anything but "on" reads as off. For example, "on\tab12" gives (true, "ab12", "").
        var parts = detail.Split('\t');
        return (parts.ElementAtOrDefault(0) == "on",
            parts.ElementAtOrDefault(1) ?? string.Empty,
            parts.ElementAtOrDefault(2) ?? string.Empty);
    }
    /// <summary>The author a task's definition declares, taken with a bounded pattern
    /// rather than by parsing the XML.</summary>
    public static string AuthorOf(string xml)
    {
        // If there is no match, the group value is empty. A timeout also gives an empty author
        // rather than failing the task.
        try { return AuthorPattern.Match(xml).Groups["a"].Value.Trim(); }
        catch (RegexMatchTimeoutException) { return string.Empty; }
    }
    public static List<WatchEvent> Report(
        WatchContext ctx, SnapshotDiff d, bool reportRemoved, bool names, bool authors)
    {
        var raised = new List<WatchEvent>();
        if (d.Added.Count > 0)
        {
            var added = d.Added
                .Select(a => {
                    var p = Parts(a.Detail);
                    // The author is shown only when asked for and known. Disabled tasks are tagged
                    // so that a new task that cannot run yet stands out.
                    return a.Label + (authors && p.Author.Length > 0
                        ? " (created by " + p.Author + ")" : string.Empty)
                        + (p.On ? string.Empty : " [disabled]");
                }).ToList();
            raised.Add(WatchText.Alert(ctx,
                SecurityLines.Plural(d.Added.Count, "new scheduled task", "new scheduled tasks")
                + " created", SecurityLines.Names(added, names,
                    "Turn on 'Include the task names' to see which.")));
        }
        if (d.Changed.Count > 0)
        {
            var edited = 0;
            var switched = 0;
            var which = new List<string>();
            foreach (var (current, previous) in d.Changed)
            {
                var was = Parts(previous.Detail);
                var now = Parts(current.Detail);
                // A changed hash takes precedence in the label. Only when the hash matches does
                // the on/off state name the change.
                var what = was.Hash != now.Hash ? "definition edited"
                    : now.On ? "switched on" : "switched off";
                // A task that is both edited and switched is counted in both totals, so edited
                // plus switched can exceed Changed.Count.
                if (was.Hash != now.Hash) edited++;
                if (was.On != now.On) switched++;
                which.Add($"{current.Label}: {what}");
            }
            raised.Add(WatchText.Alert(ctx,
                $"{SecurityLines.Plural(d.Changed.Count, "scheduled task", "scheduled tasks")} changed"
                + $" ({edited} edited, {switched} switched on or off)",
                SecurityLines.Names(which, names,
                    "Turn on 'Include the task names' to see which.")));
        }
        // Deletions are reported only when asked for, while additions and changes always are.
        if (reportRemoved && d.Removed.Count > 0)
            raised.Add(WatchText.Alert(ctx,
                SecurityLines.Plural(d.Removed.Count, "scheduled task", "scheduled tasks") + " deleted",
                SecurityLines.Names(
                    d.Removed.Select(r => r.Label).ToList(), names,
                    "Turn on 'Include the task names' to see which.")));
        return raised;
    }
    /// <summary>One scheduled task as the Task Scheduler reports it.</summary>
    public sealed record TaskInfo(string Path, bool Enabled, string DefinitionHash,
        string Author, bool Unreadable = false);
    /// <summary>Reads every task over the Task Scheduler's COM interface. The COM
    /// surface is late-bound: this is Windows-only code by design.</summary>
    public static IReadOnlyList<SnapshotItem> Read(bool includeWindowsTasks)
    {
        var type = Type.GetTypeFromProgID("Schedule.Service")
            ?? throw new InvalidOperationException(
                "The Task Scheduler isn't available on this PC.");
        object? service = null;
        var infos = new List<TaskInfo>();
        try
        {
            service = Activator.CreateInstance(type);    // Schedule.Service
            dynamic scheduler = service!;
            scheduler.Connect();
            dynamic root = scheduler.GetFolder(@"\");
            // The root folder is released even when the walk throws, including on the
            // too-many-tasks error.
            try { Walk(root, 0, includeWindowsTasks, infos); }
            finally { Marshal.ReleaseComObject(root); }
        }
        catch (UnauthorizedAccessException)
        { throw new WatchCheckException("The Task Scheduler refused access: this needs administrator rights."); }
        finally { if (service != null && Marshal.IsComObject(service)) Marshal.ReleaseComObject(service); }
        // The filter is applied again here, which also catches a task whose own path is under the
        // Windows tree while its folder's path is not.
        return Summarize(infos, includeWindowsTasks);
    }
    private static void Walk(dynamic folder, int depth, bool includeWindowsTasks,
        List<TaskInfo> into)
    {
        string path = (string)folder.Path;
        // The Windows tree is cut off before its tasks are listed, so when it is excluded its
        // tasks never count toward MaxTasks.
        if (!includeWindowsTasks && IsWindowsTask(path)) return;
        object? tasks = null;
        object? subfolders = null;
        try
        {
            // Flag 1 asks for hidden tasks as well, which the default listing leaves out.
            tasks = folder.GetTasks(1);    // include hidden tasks
            foreach (dynamic entry in (System.Collections.IEnumerable)tasks)
            {
                if (entry == null) continue;
                try
                {
                    // The check runs before each add. Exactly MaxTasks tasks are kept, and the
                    // next readable or unreadable one throws.
                    if (into.Count >= MaxTasks)
                    {
                        // Says out loud rather than stopping quietly: a watch this
                        // hasn't read every task of is not saying nothing has changed.
                        throw new WatchCheckException(
                            $"More than {MaxTasks:N0} scheduled tasks: too many to watch.");
                    }
                    string taskPath = (string)entry.Path;
                    try
                    {
                        // Reading Enabled or Xml can be refused per task, so the task's path is
                        // read first and outside this try, letting the task still be listed.
                        bool enabled = (bool)entry.Enabled;
                        string xml = (string)entry.Xml;
                        into.Add(new TaskInfo(taskPath, enabled, Fingerprint(xml),
                            AuthorOf(xml)));
                    }
                    catch (Exception ex) when (ex is COMException
                        or UnauthorizedAccessException)
                    {
                        // A task it can't read is still listed, marked unreadable,
                        // so that it vanishing is noticed too.
                        into.Add(new TaskInfo(taskPath, true, string.Empty, string.Empty,
                            Unreadable: true));
                    }
                }
                finally { Marshal.ReleaseComObject(entry); }
            }
            // The root folder is depth 0. A folder at depth MaxDepth still has its own tasks read,
            // but its subfolders are not opened.
            if (depth >= MaxDepth) return;
            subfolders = folder.GetFolders(0);
            foreach (var sub in (System.Collections.IEnumerable)subfolders)
            {
                if (sub == null) continue;
                // Each subfolder is released once its whole subtree has been walked, even if the
                // walk throws.
                try { Walk(sub, depth + 1, includeWindowsTasks, into); }
                finally { Marshal.ReleaseComObject(sub); }
            }
        }
        finally
        {
            if (tasks != null && Marshal.IsComObject(tasks)) Marshal.ReleaseComObject(tasks);
            if (subfolders != null && Marshal.IsComObject(subfolders))
                Marshal.ReleaseComObject(subfolders);
        }
    }
}

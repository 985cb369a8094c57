/*
 * Turns installed Windows services into snapshot items and diffs of them into alert emails. Read
 * queries WMI and fails when no rows come back. Summarize drops per-user instances and packs the
 * account, start mode and program path of each remaining service into one tab-separated detail
 * string. Report unpacks that string with Parts, so the field order in Summarize and in Parts must
 * stay the same.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace NotifyMeWhen.Watches;

/// <summary>
/// Reads the installed Windows services through WMI (Win32_Service). <see cref="Summarize"/> turns them into snapshot items. It skips per-user service instances, whose names end in an underscore and a hex suffix, when their base service is listed or when at least three services share that suffix.
/// </summary>
public static class ServicesProbe
{
    /// <summary>
    /// The greedy base group keeps every underscore but the last, so "A_B_1f2e" has base "A_B". The
    /// suffix is 4 to 8 hex characters, and the 100 ms timeout limits how long one match can run.
    /// </summary>
    private static readonly Regex PerUserSuffix = new(@"^(?<base>.+)_[0-9a-f]{4,8}$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));

    /// <summary>
    /// The suffix of a possibly per-user service name: what follows its last underscore, or null when the name has no such suffix.
    /// </summary>
    private static string SuffixOf(string name)
    {
        var match = PerUserSuffix.Match(name);
        // The regex's final underscore is always the last one in the name, because hex digits
        // contain no underscore, so LastIndexOf finds the same suffix the regex matched.
        return match.Success ? name[(name.LastIndexOf('_') + 1)..] : null;
    }

    public static IReadOnlyList<SnapshotItem> Read()
    {
        const string Fields = "SELECT Name, DisplayName, StartName, StartMode, PathName FROM Win32_Service";
        var rows = Wmi.Query("root\\cimv2", Fields, "Name", "DisplayName", "StartName", "StartMode", "PathName");
        if (rows.Count == 0)
        {
            // Throwing here, instead of returning an empty list, keeps an empty result from being
            // diffed as every service removed.
            throw new WatchCheckException("Windows returned no services (WMI may be unavailable).");
        }
        return Summarize(rows.Select(r => new ServiceInfo(
            Field(r, "Name"),
            Field(r, "DisplayName"),
            Field(r, "StartName"),
            Field(r, "StartMode"),
            Field(r, "PathName")
        )));
    }

    public static IReadOnlyList<SnapshotItem> Summarize(IEnumerable<ServiceInfo> services)
    {
        // Services with an empty name are dropped before anything else, so they never get a key or
        // count toward a suffix.
        var named = services.Where(s => s.Name.Length > 0).ToList();
        var baseNames = named.Select(s => s.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var perUser = new Dictionary<string, SnapshotItem>(StringComparer.Ordinal);
        // Counts how many names carry each suffix. Example: "Foo_ab12", "Bar_ab12" and "Baz_ab12"
        // give ab12 a count of 3, so all three are skipped even when no service "Foo" exists.
        var suffixUsers = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var s in named)
        {
            var suffix = SuffixOf(s.Name);
            if (suffix is not null) { suffixUsers[suffix] = suffixUsers.GetValueOrDefault(suffix) + 1; }
        }
        foreach (var s in named)
        {
            var match = PerUserSuffix.Match(s.Name);
            // A suffixed name is kept only when its base service is absent and fewer than three
            // names share its suffix. "Foo_ab12" is skipped when "Foo" is also listed.
            if (match.Success && (baseNames.Contains(match.Groups["base"].Value) || suffixUsers.GetValueOrDefault(SuffixOf(s.Name)) >= 3)) { continue; }
            // The display name is added only when it is non-empty and differs from the name,
            // ignoring case.
            var label = s.DisplayName.Length > 0 && !s.DisplayName.Equals(s.Name, StringComparison.OrdinalIgnoreCase) ? s.Name + " (" + s.DisplayName + ")" : s.Name;
            // Keys are lowercased, so names that differ only in case share one entry and the later
            // service wins.
            var key = "svc:" + s.Name.ToLowerInvariant();
            perUser[key] = new SnapshotItem(key, label, $"{s.Account}\t{s.StartMode}\t{s.Path}");
        }
        return perUser.Values.ToList();
    }

    internal static string Field(Dictionary<string, object> row, string key)
    {
        // A missing key or a null value becomes an empty string, so every ServiceInfo field is
        // non-null.
        return (Convert.ToString(row.GetValueOrDefault(key), CultureInfo.InvariantCulture))?.Trim() ?? string.Empty;
    }

    public sealed record ServiceInfo(string Name, string DisplayName, string Account, string StartMode, string Path);

    private static (string Account, string StartMode, string Path) Parts(string detail)
    {
        var p = detail.Split('\t');
        // Missing fields become empty strings, so a detail string with fewer than two tabs still
        // unpacks.
        return (p.ElementAtOrDefault(0) ?? string.Empty, p.ElementAtOrDefault(1) ?? string.Empty, p.ElementAtOrDefault(2) ?? string.Empty);
    }

    /// <summary>
    /// The names flag decides whether labels appear in the email, and paths decides whether program
    /// paths are shown in full.
    /// </summary>
    public static List<WatchEvent> Report(WatchContext ctx, SnapshotDiff d, bool reportRemoved, bool names, bool paths)
    {
        var events = new List<WatchEvent>();
        if (d.Added.Count > 0)
        {
            var desc = d.Added.Select(a =>
            {
                var (account, mode, path) = Parts(a.Detail);
                // An empty account is shown as "(none)". The program path is appended only when
                // paths is on.
                return $"{a.Label}: runs as {(account.Length > 0 ? account : "(none)")}, start mode {mode}" + (paths ? ", program " + path : string.Empty);
            }).ToList();
            events.Add(WatchText.Alert(ctx, SecurityLines.Plural(d.Added.Count, "new Windows service", "new Windows services") + " installed",
                SecurityLines.Names(desc, names, "Turn on 'Include the service names' to see which.")));
        }
        // One service can raise several tallies, so the category counts in the title can add up to
        // more than the number of changed services.
        var accountChanged = 0; var modeChanged = 0; var pathChanged = 0;
        var changed = new List<string>();
        foreach (var (now, was) in d.Changed)
        {
            var (oldAccount, oldMode, oldPath) = Parts(was.Detail);
            var (newAccount, newMode, newPath) = Parts(now.Detail);
            var which = new List<string>();
            if (newAccount != oldAccount) { accountChanged++; which.Add("runs as " + oldAccount + " -> " + newAccount); }
            if (newMode != oldMode) { modeChanged++; which.Add("start mode " + oldMode + " -> " + newMode); }
            // With paths off, the email says only that the path changed. With paths on, each path
            // is clipped with a limit of 100.
            if (newPath != oldPath) { pathChanged++; which.Add(paths ? "program " + WatchText.Clip(oldPath, 100) + " -> " + WatchText.Clip(newPath, 100) : "program path changed"); }
            // A pair whose account, start mode and path all match adds no line and no tally.
            if (which.Count > 0) { changed.Add(now.Label + ": " + string.Join("; ", which)); }
        }
        if (changed.Count > 0)
        {
            var categories = new List<string>();
            if (accountChanged > 0) { categories.Add($"account: {accountChanged}"); }
            if (modeChanged > 0) { categories.Add($"start mode: {modeChanged}"); }
            if (pathChanged > 0) { categories.Add($"program: {pathChanged}"); }
            events.Add(WatchText.Alert(ctx, SecurityLines.Plural(changed.Count, "Windows service", "Windows services") + " changed (" + string.Join(", ", categories) + ")",
                SecurityLines.Names(changed, names, "Turn on 'Include the service names' to see which.")));
        }
        // Removals are reported only when reportRemoved is on, whatever the diff contains.
        if (reportRemoved && d.Removed.Count > 0)
        {
            events.Add(WatchText.Alert(ctx, SecurityLines.Plural(d.Removed.Count, "Windows service", "Windows services") + " removed",
                SecurityLines.Names(d.Removed.Select(r => r.Label).ToList(), names, "Turn on 'Include the service names' to see which.")));
        }
        return events;
    }
}

using Microsoft.Win32;

using NotifyMeWhen.Monitoring;

namespace NotifyMeWhen.Watches;

/// <summary>
/// The places, file types and programs this PC's Microsoft Defender has been told not to
/// scan. Malware doesn't need Defender off to live longer: an exclusion for its own folder
/// does the job, and the person at the keyboard sees nothing changed.
/// This reads the exclusion lists Defender keeps in the registry. Reading them needs
/// administrator rights (a service running as SYSTEM has them); where they can't be read,
/// the check fails with a message saying so.
/// What's already there when the watch starts is taken as normal and never reported.
/// </summary>
public sealed class DefenderExclusionsWatchType : IWatchType
{
    public string Type => "defenderexclusions";

    public WatchTypeInfo GetInfo()
    {
        const string type = "defenderexclusions";
        const string name = "Defender exclusions changed";
        const string description = "Email when something is added to the places, file types or programs that Microsoft Defender has been told not to scan.";
        const int defaultIntervalSeconds = 300;
        const int minimumIntervalSeconds = 30;
        List<WatchField> fields =
        [
            new("ReportRemoved", "Also tell me when an exclusion is removed", "Bool", "false"),
            new("IncludeDetails", "Include the exclusions themselves in the email", "Bool", "false",
                Hint: "Exclusions are usually folder paths and program names, and leave this PC through the SOLMEVIO email relay. Off: the email only says how many, of which kind."),
        ];
        return new (type, name, description, defaultIntervalSeconds, minimumIntervalSeconds, fields,
            Notice: "Malware often adds an exclusion for itself first. Reads the exclusions set on the PC and those set by policy. Windows only lets administrators read them: the NotifyMeWhen service runs as SYSTEM and can, but the Test button may report that it needs administrator rights. Exclusions already there when the watch starts are not reported.");
    }

    public string? Validate(WatchConfig config) => null;

    public IWatchRuntime CreateRuntime(WatchConfig config) => Create(config, read: null);

    /// <summary>
    /// For testing: <paramref name="read"/> replaces the registry read.
    /// </summary>
    public IWatchRuntime Create(WatchConfig config, Func<IReadOnlyList<SnapshotItem>>? read)
    {
        WatchSettings settings = new(config);
        bool reportRemoved = settings.Bool("ReportRemoved");
        bool details = settings.Bool("IncludeDetails");
        return new SnapshotRuntime(read ?? DefenderExclusionsProbe.Read,
            new SnapshotOptions("Defender exclusion", true, reportRemoved, false, details, false),
            (ctx, diff) => DefenderExclusionsProbe.Report(ctx, diff, reportRemoved, details));
    }
}

public static class DefenderExclusionsProbe
{
    /// <summary>Which Defender exclusion lists are read (one value per item in each).</summary>
    public static readonly string[] Kinds =
        ["Paths", "Extensions", "Processes", "IpAddresses", "TemporaryPaths"];

    /// <summary>One exclusion: where it was set, which list it is in, and its value.</summary>
    public sealed record Exclusion(string Source, string Kind, string Value);

    // Both places Defender reads exclusions from: the setting of this PC, and the policy
    // (what an organisation or remote management would set).
    private static readonly (string Source, string Path)[] Roots =
    [
        ("this PC", @"SOFTWARE\Microsoft\Windows Defender\Exclusions"),
        ("policy", @"SOFTWARE\Policies\Microsoft\Windows Defender\Exclusions"),
    ];

    private const int MaxEntries = 5000;

    /// <summary>The snapshot: one entry per exclusion.</summary>
    public static IReadOnlyList<SnapshotItem> Summarize(IEnumerable<Exclusion> exclusions)
    {
        // Collapse entries that differ only in case within the same list.
        Dictionary<string, SnapshotItem> byKey = new(StringComparer.Ordinal);
        // Empty value names are dropped, and at most MaxEntries exclusions are kept; anything past
        // that limit never enters the snapshot, so it can be neither added nor removed.
        foreach (Exclusion e in exclusions.Where(e => e.Value.Length > 0).Take(MaxEntries))
        {
            // The value is lower-cased only in the key, so "C:\Temp" and "c:\temp" in the same
            // list and source become one entry, while the label keeps the casing last seen. The
            // same value under two sources or two kinds stays two entries.
            string key = $"excl:{e.Source}:{e.Kind}:{e.Value.ToLowerInvariant()}";
            // When two entries collapse to one key, the later one wins the label.
            byKey[key] = new SnapshotItem(key, e.Value, "");
        }
        return [.. byKey.Values];
    }

    private static (string Source, string Kind) KeyParts(string key)
    {
        // excl:{source}:{kind}:{value} - the value comes last so ':' inside a path is kept.
        string[] parts = key.Split(':', 4);
        // A malformed key gives empty source and kind instead of throwing, so a report can still
        // be written.
        return (parts.ElementAtOrDefault(1) ?? "", parts.ElementAtOrDefault(2) ?? "");
    }

    public static string KindName(string kind) => kind switch
    {
        "Paths" => "folder or file",
        "Extensions" => "file type",
        "Processes" => "program",
        "IpAddresses" => "IP address",
        "TemporaryPaths" => "temporary path",
        _ => kind,
    };

    /// <summary>
    /// Kinds are ordered by their list name, not their display name, e.g. "2 file type, 1 folder or
    /// file" for Extensions then Paths.
    /// </summary>
    private static string KindSummary(IEnumerable<SnapshotEntry> entries) =>
        string.Join(", ", entries.GroupBy(e => KeyParts(e.Key).Kind).OrderBy(g => g.Key, StringComparer.Ordinal)
            .Select(g => $"{g.Count()} {KindName(g.Key)}"));

    /// <summary>What Defender has just been told.</summary>
    public static List<WatchEvent> Report(WatchContext ctx, SnapshotDiff d, bool reportRemoved, bool details)
    {
        List<WatchEvent> events = [];
        // One alert for additions and, separately, one for removals, so a single check can send
        // two emails.
        if (d.Added.Count > 0)
        {
            events.Add(WatchText.Alert(ctx,
                $"Defender will no longer scan {SecurityLines.Plural(d.Added.Count, "new exclusion", "new exclusions")} ({KindSummary(d.Added)})",
                SecurityLines.Names(d.Added.Select(a => $"[{KeyParts(a.Key).Source}] {KindName(KeyParts(a.Key).Kind)}: {a.Label}").ToList(), details,
                    "Turn on 'Include the exclusions themselves' to see which.")));
        }
        // Removals are only reported when the ReportRemoved setting is on.
        if (reportRemoved && d.Removed.Count > 0)
        {
            events.Add(WatchText.Alert(ctx,
                SecurityLines.Plural(d.Removed.Count, "Defender exclusion", "Defender exclusions") + " removed" + $" ({KindSummary(d.Removed)})",
                SecurityLines.Names(d.Removed.Select(a => $"[{KeyParts(a.Key).Source}] {KindName(KeyParts(a.Key).Kind)}: {a.Label}").ToList(), details,
                    "Turn on 'Include the exclusions themselves' to see which.")));
        }
        return events;
    }

    public static IReadOnlyList<SnapshotItem> Read()
    {
        List<Exclusion> exclusions = [];
        try
        {
            using RegistryKey machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            foreach ((string source, string root) in Roots)
            {
                using RegistryKey? key = machine.OpenSubKey(root);
                // A missing root or list just means no exclusions of that sort, not an error.
                if (key is null) continue;
                foreach (string kind in Kinds)
                {
                    using RegistryKey? sub = key.OpenSubKey(kind);
                    if (sub is null) continue;
                    // Each exclusion is a value name in the list key; the value data is not read.
                    foreach (string value in sub.GetValueNames())
                    {
                        exclusions.Add(new Exclusion(source, kind, value));
                        // This break only leaves the current list, so the next list can add one
                        // more before it stops again; Summarize's Take enforces the real limit.
                        if (exclusions.Count >= MaxEntries) break;
                    }
                }
            }
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException)
        {
            // Only access failures become this message; any other registry error propagates
            // unchanged.
            throw new WatchCheckException("Reading the Defender exclusions needs administrator rights.");
        }
        return Summarize(exclusions);
    }
}

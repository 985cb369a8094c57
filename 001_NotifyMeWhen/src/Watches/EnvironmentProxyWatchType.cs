using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using NotifyMeWhen.Monitoring;

namespace NotifyMeWhen.Watches;

/// <summary>
/// The machine-wide settings of the PC, which nobody looks at and which
/// break things for every user at once. A changed PATH, a new proxy and a
/// new policy do not announce themselves in any visible way: tools
/// start failing, traffic goes somewhere else, and the cause is one registry value
/// that somebody changed. The machine-wide environment block holds ONLY machine
/// variables: each user's own variables (like a personal TEMP) live elsewhere and
/// are not watched.
/// </summary>
public sealed class EnvironmentProxyWatchType : IWatchType
{
    public string Type => "envproxy";

    public WatchTypeInfo GetInfo()
    {
        var fields = new List<WatchField>
        {
            new("IncludeValues", "Include the values (and which PATH entries changed) in the email", "Bool", "false",
                Hint: "Values can hold paths, server names or secrets, and leave this PC through the SOLMEVIO email relay. Variables named like KEY, SECRET, TOKEN or PASSWORD never show their value. Off: the email only names which variable or setting changed."),
        };
        return new WatchTypeInfo(Type, "Environment variable, PATH or proxy setting changed",
            "Email when a machine-wide environment variable (including the PATH), the WinHTTP proxy, or the proxy set by policy changes.",
            300, 30, fields,
            Notice: "Watches the variables set for every user on this PC, not one person's own. Only a fingerprint of each value is remembered (PATH entries are remembered, so that the email can tell what was added or removed). Settings already there when the watch starts are not reported.");
    }

    public string? Validate(WatchConfig config) => null;

    public IWatchRuntime CreateRuntime(WatchConfig config) => Create(config, null);

    /// <summary>Tests inject the reads.</summary>
    public IWatchRuntime Create(WatchConfig config, Func<EnvironmentProxyProbe.Snapshot>? read)
    {
        var take = read ?? EnvironmentProxyProbe.ReadSnapshot;
        // Empty until the first read, so a report can never see a null dictionary.
        EnvironmentProxyProbe.Snapshot values = new([], new Dictionary<string, string>());
        var includeValues = new WatchSettings(config).Bool("IncludeValues");
        // The probe stores the whole snapshot before handing back its items, so the report
        // callback reads the values of the same read that produced the diff; Volatile.Write
        // publishes it to whichever thread runs the report.
        return new SnapshotRuntime(() => { var snapshot = take(); Volatile.Write(ref values, snapshot); return snapshot.Items; },
            new SnapshotOptions("setting"),
            (ctx, diff) => EnvironmentProxyProbe.Report(ctx, diff, values.Values, includeValues));
    }
}

public static class EnvironmentProxyProbe
{
    public sealed record Snapshot(IReadOnlyList<SnapshotItem> Items, IReadOnlyDictionary<string, string> Values);

    public const string EnvPrefix = "env:";
    public const string WinHttpKey = "proxy:winhttp";
    public const string PolicyKey = "proxy:policy";

    private const int MaxVariables = 2000;

    // Names that look like a secret. TEMP or PATH do not. For these the VALUE never
    // appears in the email: only the fact that the setting changed.
    private static readonly Regex SecretName = new(
        "KEY|SECRET|TOKEN|PASSW|PWD|CREDENTIAL", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));

    public static bool IsSecretName(string name)
    {
        // A timeout counts as a secret, so a value is hidden rather than shown when the check
        // cannot finish.
        try { return SecretName.IsMatch(name); }
        catch (RegexMatchTimeoutException) { return true; }
    }

    public static bool IsPath(string name) => name.Equals("Path", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Empty and blank entries are dropped: "C:\A;;C:\B; " gives two entries, so a doubled or
    /// trailing semicolon is not reported as a change.
    /// </summary>
    public static List<string> PathEntries(string value) =>
        value.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

    public static Snapshot Summarize(IEnumerable<KeyValuePair<string, string>> machineVariables,
        byte[]? winHttpSettings, IReadOnlyDictionary<string, string> policyValues)
    {
        var items = new Dictionary<string, SnapshotItem>(StringComparer.Ordinal);
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        // Empty names are dropped and at most 2000 variables are kept, so a flooded environment
        // block cannot grow the snapshot without limit.
        foreach (var (rawName, value) in machineVariables.Where(v => v.Key.Length > 0).Take(MaxVariables))
        {
            // Keys are upper-cased because Windows variable names ignore case: renaming "Path" to
            // "PATH" does not count as a removal plus an addition.
            var key = EnvPrefix + rawName.ToUpperInvariant();
            // The PATH keeps its raw value in the detail, because the email wants to
            // say WHICH entry was added, and comparing fingerprints cannot.
            items[key] = new SnapshotItem(key, rawName, IsPath(rawName) ? value : "h:" + SecurityLines.Hash(value));
            values[key] = value;
        }

        var winHttp = DecodeWinHttp(winHttpSettings);
        items[WinHttpKey] = new SnapshotItem(WinHttpKey, "WinHTTP proxy", "h:" + SecurityLines.Hash(winHttp));
        values[WinHttpKey] = winHttp;

        // An absent policy key and one with no proxy values both give "not set", so they
        // fingerprint the same.
        var policy = policyValues.Count == 0
            ? "not set"
            : string.Join("; ", policyValues.OrderBy(p => p.Key, StringComparer.OrdinalIgnoreCase).Select(p => p.Key + "=" + p.Value));
        items[PolicyKey] = new SnapshotItem(PolicyKey, "Proxy set by policy", "h:" + SecurityLines.Hash(policy));
        values[PolicyKey] = policy;

        return new Snapshot(items.Values.ToList(), values);
    }

    /// <summary>
    /// WinHttpSettings is a little binary blob: a header, the 32-bit flags at byte 8, then
    /// the proxy, bypass and script strings as length-prefixed ASCII. Decoded because
    /// "the proxy changed" is the useful line, not hex bytes; an unrecognised layout is
    /// described by its length and a fingerprint only, never the bytes themselves.
    /// </summary>
    public static string DecodeWinHttp(byte[]? data)
    {
        if (data == null || data.Length == 0)
        {
            return "direct access (not set)";
        }

        // Below 16 bytes there is no room for the flags at byte 8 and the first length at byte 12.
        if (data.Length < 16)
        {
            return Unrecognised(data);
        }

        var flags = BitConverter.ToUInt32(data, 8);
        var offset = 12;
        string? Read()
        {
            if (offset + 4 > data.Length)
            {
                return null;
            }

            var length = BitConverter.ToUInt32(data, offset);
            offset += 4;
            // Capping a string at 4096 bytes, and checking it against the blob's end, keeps a
            // corrupt length from reading past the data or allocating a huge string.
            if (length > 4096 || offset + length > data.Length)
            {
                return null;
            }

            var text = Encoding.ASCII.GetString(data, offset, (int)length);
            offset += (int)length;
            return text;
        }

        var proxy = Read();
        var bypass = Read();
        var script = Read();
        // The script string may be missing without making the blob unrecognised; proxy and bypass
        // must both be present.
        if (proxy == null || bypass == null)
        {
            return Unrecognised(data);
        }

        var parts = new List<string>();
        if ((flags & 0x2) != 0)
        {
            parts.Add("proxy " + proxy + (bypass.Length > 0 ? " (bypass " + bypass + ")" : string.Empty));
        }

        if ((flags & 0x4) != 0)
        {
            parts.Add("auto-config script " + (script ?? "(unknown)"));
        }

        if ((flags & 0x8) != 0)
        {
            parts.Add("auto-detect");
        }

        return parts.Count == 0 ? "direct access" : string.Join(", ", parts);
    }

    private static string Unrecognised(byte[] data) =>
        $"unrecognised format ({data.Length} bytes, fingerprint {SecurityLines.Hash(Convert.ToHexString(data.Skip(8).ToArray()))[..12]})";

    private static string Shown(string key, string name, IReadOnlyDictionary<string, string> values) =>
        IsSecretName(name) ? "(value hidden: the name looks like a secret)" : WatchText.Clip(values.GetValueOrDefault(key), 200);

    public static List<WatchEvent> Report(WatchContext ctx, SnapshotDiff d, IReadOnlyDictionary<string, string> values, bool includeValues)
    {
        var lines = new List<string>();
        var names = new List<string>();

        void Describe(SnapshotEntry now, SnapshotEntry? before, string verb)
        {
            names.Add(now.Label);
            // The PATH is the typical victim: a line that says "changed" tells the admin nothing
            // when the real news is "a folder nobody recognises was added to the front".
            if (IsPath(now.Label) && verb != "removed")
            {
                var was = before == null ? [] : PathEntries(before.Detail);
                var baseline = PathEntries(now.Detail);
                // Compared ignoring case, so "C:\Tools" and "c:\tools" count as the same entry; an
                // entry that only moved shows up in neither list.
                var added = baseline.Except(was, StringComparer.OrdinalIgnoreCase).ToList();
                var removed = was.Except(baseline, StringComparer.OrdinalIgnoreCase).ToList();
                if (added.Count == 0 && removed.Count == 0)
                {
                    lines.Add(now.Label + ": entries are in a different order");
                    return;
                }

                if (includeValues)
                {
                    lines.AddRange(added.Select(new Func<string, string>(entry => now.Label + ": entry added: " + WatchText.Clip(entry, 200))));
                    lines.AddRange(removed.Select(new Func<string, string>(entry => now.Label + ": entry removed: " + WatchText.Clip(entry, 200))));
                }
                else
                {
                    lines.Add($"{now.Label}: {added.Count} entr{(added.Count == 1 ? "y" : "ies")} added, {removed.Count} removed");
                }

                return;
            }

            // A removed variable never shows a value, since the snapshot being shown no longer
            // holds one.
            lines.Add(includeValues && verb != "removed"
                ? $"{now.Label} {verb}: {Shown(now.Key, now.Label, values)}"
                : now.Label + " " + verb);
        }

        // Environment changes are handled before proxy ones, so variables lead the email and the
        // subject.
        foreach (var e in d.Added.Where(e => e.Key.StartsWith(EnvPrefix, StringComparison.Ordinal)))
        {
            Describe(e, null, "added");
        }

        foreach (var (now, was) in d.Changed.Where(c => c.Item1.Key.StartsWith(EnvPrefix, StringComparison.Ordinal)))
        {
            Describe(now, was, "changed");
        }

        foreach (var e in d.Removed.Where(e => e.Key.StartsWith(EnvPrefix, StringComparison.Ordinal)))
        {
            Describe(e, null, "removed");
        }

        // Only changes are reported for the two proxy items: both are written into every snapshot,
        // so they are never added or removed after the baseline.
        foreach (var (now, _) in d.Changed.Where(c => c.Item1.Key is WinHttpKey or PolicyKey))
        {
            names.Add(now.Label);
            lines.Add(includeValues
                ? now.Label + " changed, now: " + WatchText.Clip(values.GetValueOrDefault(now.Key), 200)
                : now.Label + " changed");
        }

        // No lines means nothing relevant changed, and no alert is sent.
        if (lines.Count == 0)
        {
            return new();
        }

        // The count includes repeated names, while the list shows at most six distinct names.
        var subject = SecurityLines.Plural(names.Count, "environment or proxy setting", "environment or proxy settings") +
                      " changed: " + string.Join(", ", names.Distinct(StringComparer.OrdinalIgnoreCase).Take(6));
        return [WatchText.Alert(ctx, subject, WatchText.Capped(lines, 15))];
    }

    /// <summary>
    /// Reads <c>LocalMachine</c>, where these live for every user. <c>CurrentUser</c>
    /// would look at the account this watch is running as: a service account's own
    /// per-user environment is not the PC's settings.
    /// </summary>
    public static Snapshot ReadSnapshot()
    {
        var variables = new List<KeyValuePair<string, string>>();
        byte[]? winHttp = null;
        var policyValues = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // The 64-bit view on a 64-bit machine: a 32-bit process would otherwise be shown its
        // own redirected hive and the emails would describe Windows-on-Windows64 settings.
        try
        {
            // Registry64 on a 32-bit system gives the normal view, so this is correct on both.
            using var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using (var environment = machine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Session Manager\Environment"))
            {
                if (environment == null)
                {
                    // A missing environment key fails the check rather than reporting every
                    // variable as removed.
                    throw new WatchCheckException("The machine environment variables aren't readable on this PC.");
                }

                // The unnamed default value is skipped, the same as in Summarize.
                foreach (var name in environment.GetValueNames().Where(n => n.Length > 0))
                {
                    // DoNotExpand keeps %TEMP%\logs as such: a value that renders differently
                    // depending on who is logged in would change of its own accord.
                    variables.Add(new KeyValuePair<string, string>(name,
                        Convert.ToString(environment.GetValue(name, string.Empty, RegistryValueOptions.DoNotExpandEnvironmentNames),
                            System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty));
                }
            }

            using (var connections = machine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Internet Settings\Connections"))
            {
                winHttp = connections?.GetValue("WinHttpSettings") as byte[];
            }

            using var policy = machine.OpenSubKey(@"SOFTWARE\Policies\Microsoft\Windows\CurrentVersion\Internet Settings");
            // Only these policy values are read, so other values under the policy key never affect
            // the fingerprint.
            foreach (var name in new[] { "ProxySettingsPerUser", "ProxyEnable", "ProxyServer", "ProxyOverride", "AutoConfigURL", "AutoDetect" })
            {
                var value = policy?.GetValue(name);
                if (value != null)
                {
                    policyValues[name] = Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture)!;
                }
            }
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException)
        {
            throw new WatchCheckException("Windows refused to read the machine environment or proxy settings: this needs administrator rights.");
        }

        return Summarize(variables, winHttp, policyValues);
    }
}

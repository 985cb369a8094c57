/*
 * Finds devices on the local network from the OS neighbour table and keys them by normalised MAC
 * address, optionally pinging the local subnets first. It keeps a stored record per device of its
 * address, looked-up name and last-seen time, and drops records that have gone unseen past a
 * retention period. The surviving records go to a SnapshotRuntime, which diffs them against the
 * previous run and calls Report to build the alerts. CheckAsync must rebuild _items before calling
 * _snapshot.CheckAsync, because the snapshot reads the list through the lambda given in the
 * constructor.
 */
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace NotifyMeWhen.Watches;

/// <summary>
/// New device on the local network. Each run reads the OS neighbour table,
/// optionally pings every address on the local subnets first (and reads the
/// table again), optionally looks up names, and compares the device set with
/// the last run. It reports devices that joined and, when enabled, devices
/// that have not been seen for a set number of days.
/// </summary>
public sealed partial class LanScanRuntime : IWatchRuntime
{
    /// <summary>
    /// State key for the seen list, stored as JSON mapping each MAC key to three strings: IP, name
    /// and last-seen Unix seconds.
    /// </summary>
    private const string SeenKey = "lanscan.seen";

    // Bounds on the seen list. More than 2,000 devices on one network is
    // far beyond anything this watches for.
    private const int MaxDevices = 2000;
    private const int MaxNameLookups = 20;
    private const int ForgetAfterDays = 180; // a device unseen this long is dropped from the list

    private readonly bool _active;
    private readonly bool _names;
    private readonly bool _gone;
    private readonly bool _details;
    private readonly int _goneDays;
    private readonly Func<IReadOnlyList<NeighborEntry>> _readTable;
    private readonly Func<IReadOnlyList<LocalSubnet>> _readSubnets;
    private readonly Func<IPAddress, TimeSpan, CancellationToken, Task<bool>> _ping;
    private readonly Func<IPAddress, CancellationToken, Task<string?>> _lookUp;
    /// <summary>
    /// Pause between the ping sweep and the second table read; defaults to one second.
    /// </summary>
    private readonly TimeSpan _settle;
    private readonly TimeSpan _budget;
    private readonly SnapshotRuntime _snapshot;
    private IReadOnlyList<SnapshotItem> _items = Array.Empty<SnapshotItem>();

    public LanScanRuntime(
        Monitoring.WatchConfig config,
        Func<IReadOnlyList<NeighborEntry>>? readTable = null,
        Func<IReadOnlyList<LocalSubnet>>? readSubnets = null,
        Func<IPAddress, TimeSpan, CancellationToken, Task<bool>>? ping = null,
        Func<IPAddress, CancellationToken, Task<string?>>? lookUp = null,
        TimeSpan? settle = null, TimeSpan? budget = null)
    {
        var s = new WatchSettings(config);
        _active = s.Bool("ActivelyLook", false);
        _names = s.Bool("LookUpNames", false);
        _gone = s.Bool("ReportGone", false);
        _details = s.Bool("IncludeDetails", true);
        // Out-of-range settings are clamped, so 0 becomes 1 and 400 becomes 365.
        _goneDays = Math.Clamp(s.Int("GoneDays", 7), 1, 365);
        // Each probe can be passed in; a null argument falls back to the LanScanProbe
        // implementation.
        _readTable = readTable ?? LanScanProbe.ReadNeighbors;
        _readSubnets = readSubnets ?? LanScanProbe.ReadSubnets;
        _ping = ping ?? LanScanProbe.PingAsync;
        _lookUp = lookUp ?? LanScanProbe.LookUpNameAsync;
        _settle = settle ?? TimeSpan.FromMilliseconds(1000);
        _budget = budget ?? LanScanProbe.SweepBudget;
        _snapshot = new SnapshotRuntime(
            () => _items,
            new SnapshotOptions("device", true, _gone, false, _details, _details),
            Report);
    }

    /// <summary>One entry per physical device, keyed by its normalised MAC
    /// address. Only IPv4 addresses are kept; the network's broadcast
    /// addresses and this PC's own addresses are left out. Exposed for tests.</summary>
    public static Dictionary<string, IPAddress> Devices(
        IEnumerable<NeighborEntry> table, IReadOnlyList<LocalSubnet> subnets)
    {
        // This PC's own addresses and each subnet's broadcast address, both excluded below.
        var mine = subnets.Select(s => s.Address).ToHashSet();
        var broadcasts = subnets.Select(LanScanProbe.BroadcastOf).ToHashSet();
        var result = new Dictionary<string, IPAddress>(StringComparer.Ordinal);
        foreach (var entry in table)
        {
            var key = NormalizeMac(entry.Mac);
            var address = entry.Address;
            if (key is null) continue;
            if (address.AddressFamily != AddressFamily.InterNetwork) continue;
            var first = address.GetAddressBytes()[0];
            // Drops 0.x, loopback 127.x, and 224.x and above.
            if (first == 0 || first >= 224 || first == 127) continue;
            if (mine.Contains(address) || broadcasts.Contains(address)) continue;
            // If the same device shows up with more than one address, keep
            // its lowest-numbered address.
            if (!result.TryGetValue(key, out var known) ||
                address.GetAddressBytes().AsSpan().SequenceCompareTo(known.GetAddressBytes()) < 0)
                result[key] = address;
        }
        return result;
    }

    public async Task<WatchCheckResult> CheckAsync(WatchContext ctx, DateTimeOffset now, CancellationToken ct)
    {
        Dictionary<string, IPAddress> devices;
        try
        {
            // Only WatchCheckException becomes an error result; any other exception propagates to
            // the caller.
            var subnets = await Task.Run(_readSubnets, ct);
            var table = await Task.Run(_readTable, ct);
            if (_active && subnets.Count > 0)
            {
                await LanScanProbe.SweepAsync(subnets, _ping, _budget, ct);
                if (_settle > TimeSpan.Zero) await Task.Delay(_settle, ct);
                // The second read is appended rather than replacing the first, so a device listed
                // only before the sweep still counts. Devices then collapses duplicates by MAC.
                table = table.Concat(await Task.Run(_readTable, ct)).ToList();
            }
            devices = Devices(table, subnets);
        }
        catch (WatchCheckException e)
        {
            return WatchCheckResult.Error(e.Message);
        }

        var seen = Load(ctx.State.Get(SeenKey));
        // While no "snapshot" state entry exists yet, name lookups are skipped.
        var anonymous = ctx.State.Get("snapshot") is null;
        var stamp = now.ToUnixTimeSeconds();
        var lookups = new Dictionary<string, Task<string?>>(StringComparer.Ordinal);
        if (_names && !anonymous)
        {
            // Look up names for up to 20 devices not seen before, in parallel.
            // A name found replaces the stored one below.
            foreach (var (k, a) in devices.Where(d => !seen.ContainsKey(d.Key)).Take(MaxNameLookups))
                lookups[k] = _lookUp(a, ct);
            // Failed lookups are swallowed, and only tasks that completed successfully are read
            // below. Cancellation still propagates.
            try { await Task.WhenAll(lookups.Values); }
            catch (Exception e) when (e is not OperationCanceledException) { /* ignore */ }
        }

        foreach (var (key, address) in devices)
        {
            // With no new name, the stored name is kept; a device not seen before starts with an
            // empty name.
            var existing = seen.TryGetValue(key, out var e) ? e.Name : string.Empty;
            if (lookups.TryGetValue(key, out var t) && t.IsCompletedSuccessfully)
            {
                var looked = t.Result;
                if (looked is { Length: > 0 }) existing = WatchText.Clip(looked, 63);
            }
            // Every device present this run gets a fresh timestamp.
            seen[key] = new Seen(address.ToString(), existing, stamp);
        }

        // With ReportGone on, records are kept for GoneDays (7 days is 604,800 seconds), otherwise
        // for 180 days. A dropped record leaves _items, so the snapshot sees that device as
        // removed.
        var keep = TimeSpan.FromDays(_gone ? _goneDays : ForgetAfterDays).TotalSeconds;
        foreach (var dead in seen.Where(kv => stamp - kv.Value.LastSeen > keep).Select(kv => kv.Key).ToList())
            seen.Remove(dead);
        // This check comes after pruning and returns before anything is saved.
        if (seen.Count > MaxDevices)
            return WatchCheckResult.Error($"More than {MaxDevices:N0} devices on the network: too many to watch.");

        // Test runs leave the stored seen list unchanged.
        if (!ctx.IsTest)
        {
            ctx.State.Set(SeenKey, JsonSerializer.Serialize(seen.ToDictionary(
                kv => kv.Key, kv => new[] { kv.Value.Ip, kv.Value.Name, kv.Value.LastSeen.ToString(CultureInfo.InvariantCulture) })));
        }

        // The label packs "ip|name"; Report's Line unpacks it.
        _items = seen.Select(kv => new SnapshotItem(
            kv.Key, kv.Value.Ip + "|" + kv.Value.Name, "")).ToList();
        return await _snapshot.CheckAsync(ctx, now, ct);
    }

    private List<WatchEvent> Report(WatchContext ctx, SnapshotDiff diff)
    {
        static string Line(SnapshotEntry e)
        {
            var parts = e.Label.Split('|', 2);
            return e.Key + "  " + parts[0] + (parts.Length > 1 && parts[1].Length > 0 ? "  " + parts[1] : string.Empty);
        }

        var events = new List<WatchEvent>();
        // At most 10 device lines are listed, via WatchText.Capped. With details off, a hint
        // replaces the list.
        if (diff.Added.Count > 0)
            events.Add(WatchText.Alert(ctx, $"{diff.Added.Count} new device(s) on the network",
                _details ? WatchText.Capped(diff.Added.Select(Line).ToList(), 10) : ["Turn on the addresses option to see which."]));
        if (_gone && diff.Removed.Count > 0)
            events.Add(WatchText.Alert(ctx, $"{diff.Removed.Count} device(s) not seen on the network for {_goneDays} day(s)",
                _details ? WatchText.Capped(diff.Removed.Select(Line).ToList(), 10) : ["Turn on the addresses option to see which."]));
        return events;
    }

    private static Dictionary<string, Seen> Load(string? json)
    {
        var result = new Dictionary<string, Seen>(StringComparer.Ordinal);
        // Null or empty state yields an empty list, so every current device counts as not seen
        // before.
        if (string.IsNullOrEmpty(json)) return result;
        try
        {
            var raw = JsonSerializer.Deserialize<Dictionary<string, string[]>>(json);
            foreach (var (key, value) in raw ?? new())
            {
                // An entry is dropped if it does not hold exactly three strings or if its
                // timestamp fails to parse.
                if (value is not { Length: 3 }) continue;
                if (long.TryParse(value[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out var stamp))
                    result[key] = new Seen(value[0] ?? string.Empty, value[1] ?? string.Empty, stamp);
            }
        }
        catch (JsonException)
        {
            // Malformed JSON discards the whole list rather than keeping part of it.
            result.Clear();
        }
        return result;
    }

    /// <summary>
    /// One stored device: its IP as text, name (possibly empty) and last-seen Unix seconds.
    /// </summary>
    private sealed record Seen(string Ip, string Name, long LastSeen);
}

/*
 * Polls a set of SNMP OIDs on one device with one batched GET and turns each reading into raised,
 * cleared or changed alerts. The constructor reads the settings and parses the rules. CheckAsync
 * fetches the distinct OIDs and matches the answers by OID. Each rule is then handled in one of
 * two ways: a change rule is compared with the last stored text, and any other rule is compared
 * with its operand and fed through an AlertLatch built with the Checks count. Latch state and last
 * readings go into one JSON state entry between checks, except in test runs, and KeepOld carries
 * that state over when a reading is missing or unreadable.
 */
using System.Text.Json;
using NotifyMeWhen.Monitoring;

namespace NotifyMeWhen.Watches;

/// <summary>
/// SNMP v2c over UDP: the runtime that takes the readings and decides. It is one batch of GETs against one device.
/// </summary>
public sealed class SnmpRuntime : IWatchRuntime
{
    private const string StateKey = "snmp";

    private readonly string _host;
    private readonly string _community;
    private readonly int _port;
    private readonly int _checks;
    private readonly TimeSpan _timeout;
    private readonly bool _values;
    private readonly List<SnmpRule> _rules;
    /// <summary>
    /// The SNMP exchange, called with host, port, community, OIDs, timeout and token; only a
    /// WatchCheckException from it becomes an error result, and any other exception leaves
    /// CheckAsync.
    /// </summary>
    private readonly Func<string, int, string, IReadOnlyList<string>, TimeSpan, CancellationToken, Task<IReadOnlyList<SnmpValue>>> _get;

    public SnmpRuntime(WatchConfig config,
        // The SNMP exchange, a seam so a test can run a fake device.
        Func<string, int, string, IReadOnlyList<string>, TimeSpan, CancellationToken, Task<IReadOnlyList<SnmpValue>>>? get = null)
    {
        var s = new WatchSettings(config);
        _host = s.Str("Host", "");
        _community = s.Str("Community", "");
        // Out-of-range ports are pulled to the nearest bound, so 0 becomes 1 and 70000 becomes
        // 65535.
        _port = Math.Clamp(s.Int("Port", 161), 1, 65535);
        _checks = Math.Clamp(s.Int("Checks", 2), 1, 100);     // a one-sample spike is not a reason to wake anyone
        _timeout = TimeSpan.FromSeconds(Math.Clamp(s.Int("TimeoutSeconds", 3), 1, 10));
        _values = s.Bool("IncludeValues", true);
        // Parse messages are discarded here; an empty rule list makes every check return the error
        // below.
        _rules = SnmpWatchType.Rules(s.Str("Oids", ""), out _);
        _get = get ?? SnmpClient.GetAsync;
    }

    public async Task<WatchCheckResult> CheckAsync(WatchContext ctx, DateTimeOffset now, CancellationToken ct)
    {
        if (_rules.Count == 0)
            return WatchCheckResult.Error("No valid OID is set.");

        // Two rules on the same OID ask the device once; OIDs compare ordinally.
        var oids = _rules.Select(r => r.Oid).Distinct(StringComparer.Ordinal).ToList();
        IReadOnlyList<SnmpValue> values;
        try { values = await _get(_host, _port, _community, oids, _timeout, ct); }
        catch (WatchCheckException ex) { return WatchCheckResult.Error(ex.Message); }

        var byOid = new Dictionary<string, SnmpValue>(StringComparer.Ordinal);
        foreach (var v in values)
            byOid.TryAdd(v.Oid, v);

        // Bad or absent saved state yields empty memory, so on a first run no latch is restored
        // and change rules have no baseline.
        var memory = Load(ctx.State.Get(StateKey));
        var latches = new Dictionary<string, int[]>(StringComparer.Ordinal);   // key to [run, active]
        var last = new Dictionary<string, string>(StringComparer.Ordinal);     // oid to the last reading

        var raised = new List<string>();
        var cleared = new List<string>();
        var changed = new List<string>();
        var unread = new List<string>();     // missing, or a value the rule can't read
        var facts = new List<string>();
        // True if any rule's latch is active after this check, including latches carried over
        // unchanged by KeepOld.
        var stillWarning = false;

        foreach (var rule in _rules)
        {
            byOid.TryGetValue(rule.Oid, out var value);
            if (value is null || value.Kind == SnmpKind.Missing)
            {
                unread.Add($"{rule.Name}: the device has no value (" + (value?.Text ?? "not in the answer") + ")");
                stillWarning |= KeepOld(memory, rule, latches, last);
                continue;
            }

            facts.Add(rule.Name + " = " + WatchText.Clip(value.Text, 60));

            if (rule.Op == SnmpOp.Changed)
            {
                var now2 = WatchText.Clip(value.Text, 200);
                last[rule.Oid] = now2;
                // The first reading only records a baseline; a change is reported only against a
                // stored earlier reading.
                if (memory.Last.TryGetValue(rule.Oid, out var before) && before != now2)
                    changed.Add(_values
                        ? $"{rule.Name}: was {WatchText.Clip(before, 100)}, now {WatchText.Clip(now2, 100)}"
                        : $"{rule.Name}: the reading changed");
                // Change rules never touch a latch or stillWarning; a detected change instead
                // forces an Alert result at the end.
                continue;
            }

            var holds = Holds(rule, value);
            if (holds is null)                       // can't be compared - a text reading against a number
            {
                unread.Add($"{rule.Name}: the reading isn't a number, so '{rule.OpText}' can't be applied");
                stillWarning |= KeepOld(memory, rule, latches, last);
                continue;
            }

            // A fresh latch is rebuilt every check and restored from the saved [run, active] pair,
            // so its progress survives between checks only through state.
            var latch = new AlertLatch(_checks, 1);
            // The length check ignores malformed saved entries, which then start from a fresh
            // latch.
            if (memory.Latches.TryGetValue(rule.Key, out var kept) && kept.Length == 2)
                latch.Restore(kept[1] != 0, kept[0]);

            switch (latch.Update(holds.Value))
            {
                case LatchChange.Raised:
                    raised.Add(_values
                        ? $"{rule.Name}: reads {WatchText.Clip(value.Text, 100)} (alert when {Rule(rule)})"
                        : $"{rule.Name}: the condition is met ({Rule(rule)})");
                    break;
                case LatchChange.Cleared:
                    cleared.Add(_values ? $"{rule.Name}: now reads {WatchText.Clip(value.Text, 100)}" : $"{rule.Name}: back to normal");
                    break;
            }
            stillWarning |= latch.Active;
            latches[rule.Key] = [latch.Run, latch.Active ? 1 : 0];
        }

        // Test runs leave saved state untouched, so they can't advance or reset real latches.
        if (!ctx.IsTest)
            ctx.State.Set(StateKey, JsonSerializer.Serialize(new Memory(latches, last)));

        var events = new List<WatchEvent>();
        if (raised.Count > 0)
            events.Add(WatchText.Alert(ctx, $"{_host}: {raised.Count} reading(s) need attention", WatchText.Capped(raised, 10)));
        if (cleared.Count > 0)
            events.Add(WatchText.Alert(ctx, $"{_host}: {cleared.Count} reading(s) back to normal", WatchText.Capped(cleared, 10)));
        if (changed.Count > 0)
            events.Add(WatchText.Alert(ctx, $"{_host}: {changed.Count} reading(s) changed", WatchText.Capped(changed, 10)));

        // Nothing to report and nothing still alerting, but some readings were unavailable: that is an error.
        if (unread.Count > 0 && events.Count == 0 && !stillWarning)
            return WatchCheckResult.Error(_host + ": " + string.Join("; ", unread.Take(5)) + (unread.Count > 5 ? $"; and {unread.Count - 5} more" : string.Empty) + ".");

        // At most six readings are listed; with nine, six are shown followed by "; and 3 more".
        var status = string.Join("; ", facts.Take(6)) + (facts.Count > 6 ? $"; and {facts.Count - 6} more" : string.Empty);
        if (unread.Count > 0)
            status += $" ({unread.Count} reading(s) unavailable)";

        // Alert while any latch is still active or something changed this check; otherwise Ok,
        // with any raised or cleared events still attached.
        return stillWarning || changed.Count > 0 ? WatchCheckResult.Alert(status, events) : WatchCheckResult.Ok(status, events);
    }

    private static string Rule(SnmpRule r) => r.OpText + " " + r.Operand;

    /// <summary>Keeps a rule's alert from last time when this reading can't tell us anything - a dropped packet
    /// is not "the device came back".</summary>
    private static bool KeepOld(Memory memory, SnmpRule rule, Dictionary<string, int[]> latches, Dictionary<string, string> last)
    {
        // Carrying the last reading forward keeps a later change rule comparing against the last
        // real value instead of losing its baseline.
        if (memory.Last.TryGetValue(rule.Oid, out var before))
            last[rule.Oid] = before;
        if (!memory.Latches.TryGetValue(rule.Key, out var kept) || kept.Length != 2)
            return false;
        latches[rule.Key] = kept;
        return kept[1] != 0;
    }

    /// <summary>true / false, or null when the reading and the operand can't be compared - the comparison is
    /// done on the number when there is one, so "650" and "650.0" compare equal.</summary>
    internal static bool? Holds(SnmpRule rule, SnmpValue value)
    {
        // A reading counts as numeric if the device gave a number or its text parses as one. For
        // example, with Eq, "650.0" against "650" compares as numbers and holds. "up" against "UP"
        // falls back to a case-insensitive text match and also holds. A text reading under Lt
        // gives null.
        var asNumber = value.Number is not null || SnmpRule.TryNumber(value.Text, out _);
        // The 0 fallback is never compared, because every numeric branch also requires asNumber.
        var number = value.Number ?? (SnmpRule.TryNumber(value.Text, out var n) ? n : 0m);
        var hasOperand = SnmpRule.TryNumber(rule.Operand, out var threshold);

        return rule.Op switch
        {
            SnmpOp.Eq or SnmpOp.Ne => (asNumber && hasOperand
                ? number == threshold
                : string.Equals(value.Text, rule.Operand, StringComparison.OrdinalIgnoreCase)) == (rule.Op == SnmpOp.Eq),
            SnmpOp.Lt when asNumber && hasOperand => number < threshold,
            SnmpOp.Gt when asNumber && hasOperand => number > threshold,
            SnmpOp.Le when asNumber && hasOperand => number <= threshold,
            SnmpOp.Ge when asNumber && hasOperand => number >= threshold,
            _ => null,
        };
    }

    private static Memory Load(string? json)
    {
        var fresh = new Memory(new Dictionary<string, int[]>(StringComparer.Ordinal), new Dictionary<string, string>(StringComparer.Ordinal));
        if (string.IsNullOrEmpty(json)) return fresh;
        try
        {
            var m = JsonSerializer.Deserialize<Memory>(json);
            // Both dictionaries must be present; a JSON object missing either is treated as no
            // memory.
            return m?.Latches is null || m.Last is null ? fresh : m;
        }
        catch (JsonException) { return fresh; }
    }

    private sealed record Memory(Dictionary<string, int[]> Latches, Dictionary<string, string> Last);
}

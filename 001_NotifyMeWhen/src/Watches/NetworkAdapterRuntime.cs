using System.Net.NetworkInformation;
using NotifyMeWhen.Monitoring;

namespace NotifyMeWhen.Watches;

/// <summary>
/// Watches each network adapter on the machine: a cable that's unplugged, a port running at the wrong
/// speed and an adapter that's logging packet errors and refusing traffic. Each of those is something
/// that otherwise surfaces later as "the application is slow" or "connections are dropping".
/// </summary>
public sealed class NetworkAdapterRuntime : IWatchRuntime
{
    /// <summary>Software that appears as a network device but isn't one. Skipped by default.</summary>
    public static readonly string[] NoiseWords =
    [
        "virtual", "vmware", "vethernet", "hyper-v", "loopback", "bluetooth", "wan miniport", "teredo",
        "isatap", "tunnel", "pseudo", "lightweight filter", "packet scheduler", "-wfp", "-qos", "-npcap",
        "native wifi filter", "virtual switch extension", "mac layer"
    ];

    /// <summary>
    /// Vendor adapters that tunnel or aggregate rather than reaching any switch — removed no matter how
    /// they present themselves: a VPN adapter has a MAC address, a real speed and a type that isn't Tunnel.
    /// <para>The word is matched as a substring of the name AND the description, with no delimiter,
    /// because these families write the device differently: FortiClient's adapter is named
    /// <c>TAP-forticlient_sslvpn</c> but its description is <c>Fortinet SSLVPN Virtual Ethernet
    /// Adapter</c> — the separator lives between the vendor and the device, so matching only the
    /// space-delimited form, or the name alone, leaves it in.</para>
    /// </summary>
    public static readonly string[] VpnWords = ["tap-", "vpn"];

    /// <summary>
    /// Both lists are matched against name and description when adapters are read, so a word added
    /// to either one filters in the same way.
    /// </summary>
    private static readonly string[] VirtualWords = [.. NoiseWords, .. VpnWords];

    private readonly string _filter;
    private readonly bool _link;
    private readonly bool _speed;
    private readonly bool _errors;
    private readonly bool _names;
    private readonly long _errorCount;
    private readonly TimeSpan _errorWindow;
    /// <summary>
    /// A condition has to hold on two checks in a row before it raises, and has to be gone for two
    /// checks before it clears, so a single odd reading never alerts.
    /// </summary>
    private readonly ConditionSet _conditions = new(raiseAfter: 2, clearAfter: 2);
    private readonly Func<IReadOnlyList<AdapterReading>> _read;

    /// <summary>
    /// Only ids that have been up at least once are kept here. An adapter that was never up can't
    /// "lose" its link.
    /// </summary>
    private readonly Dictionary<string, bool> _wasUp = new();
    private readonly Dictionary<string, string> _knownNames = new();
    private readonly Dictionary<string, long> _bestSpeed = new();
    /// <summary>The last counter reading, so only what arrived since the last check is added.</summary>
    private readonly Dictionary<string, long> _lastErrors = new();
    /// <summary>(when a packet error was seen, how many) — the sliding window the count is taken from.</summary>
    private readonly Dictionary<string, Queue<(DateTimeOffset At, long Count)>> _recentErrors = new();

    /// <param name="read">Test seam — production reads the real adapter list.</param>
    public NetworkAdapterRuntime(WatchConfig config, Func<IReadOnlyList<AdapterReading>>? read = null)
    {
        var settings = new WatchSettings(config);
        _filter      = settings.Str("Adapter");
        _link        = settings.Bool("CheckLink", true);
        _speed       = settings.Bool("CheckSpeed", true);
        _errors      = settings.Bool("CheckErrors", true);
        // At least 1, so an ErrorCount of 0 or less can't make an adapter with no errors raise the
        // alert.
        _errorCount  = Math.Max(1, settings.Int("ErrorCount", 50));
        // Kept between 1 minute and 1 day. For example, 0 becomes 1 minute and 5000 becomes 1440.
        _errorWindow = TimeSpan.FromMinutes(Math.Clamp(settings.Int("ErrorMinutes", 10), 1, 1440));
        _names       = settings.Bool("IncludeDetails", true);
        _read        = read ?? ReadAdapters;
    }

    /// <summary>
    /// The machine's physical network adapters, with virtual and VPN adapters removed by name and
    /// description.
    /// </summary>
    public static IReadOnlyList<AdapterReading> ReadAdapters() =>
        NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.NetworkInterfaceType is NetworkInterfaceType.Ethernet
                                               or NetworkInterfaceType.Wireless80211
                                               or NetworkInterfaceType.FastEthernetT
                                               or NetworkInterfaceType.GigabitEthernet)
            .Where(n => !VirtualWords.Any(w => n.Description.Contains(w, StringComparison.OrdinalIgnoreCase)
                                               || n.Name.Contains(w, StringComparison.OrdinalIgnoreCase)))
            .Select(n =>
            {
                long errors = 0;
                try
                {
                    // Errors and discards in both directions.
                    var s = n.GetIPStatistics();
                    // If the statistics can't be read, the count stays 0 and the adapter is still
                    // listed.
                    errors = s.IncomingPacketsWithErrors + s.OutgoingPacketsWithErrors
                             + s.IncomingPacketsDiscarded + s.OutgoingPacketsDiscarded;
                }
                catch (Exception ex) when (ex is NetworkInformationException or PlatformNotSupportedException)
                {
                }
                return new AdapterReading(n.Id, n.Name, n.OperationalStatus is OperationalStatus.Up,
                    n.Speed > 0 ? n.Speed / 1_000_000 : 0, errors);
            })
            .ToList();

    public Task<WatchCheckResult> CheckAsync(WatchContext ctx, DateTimeOffset now, CancellationToken ct)
    {
        IReadOnlyList<AdapterReading> adapters;
        try
        {
            // The name filter has to select BEFORE anything else reads these, or the events stop
            // naming the adapter they're about.
            adapters = _read().Where(a => NameMatches(a.Name)).ToList();
        }
        catch (Exception ex) when (ex is NetworkInformationException or InvalidOperationException)
        {
            return Task.FromResult(WatchCheckResult.Error($"Couldn't read the network adapters: {WatchText.Clip(ex.Message)}"));
        }

        var events = new List<WatchEvent>();
        var detail = new List<string>();
        var listed = adapters.Select(a => a.Id).ToHashSet();

        // Events are added only when a latch changes state, so a condition that keeps holding
        // raises once and clears once.
        void Track(string key, bool holds, string raised, IEnumerable<string> lines, string cleared)
        {
            switch (_conditions.Update(key, holds))
            {
                case LatchChange.Raised:  events.Add(WatchText.Alert(ctx, raised, lines)); break;
                case LatchChange.Cleared: events.Add(WatchText.Alert(ctx, cleared)); break;
            }
        }

        // An adapter that has VANISHED is down by definition — unplugging a cable can make an adapter
        // disappear from this list entirely rather than go to Down. Carrying the last reading forward
        // (marked down, zero speed, zero errors) lets every condition below evaluate against it.
        var all = adapters.Concat(_wasUp.Keys.Where(id => !listed.Contains(id) && NameMatches(_knownNames.GetValueOrDefault(id, string.Empty)))
            .Select(id => new AdapterReading(id, _knownNames.GetValueOrDefault(id, "a network adapter"), false, 0, 0))).ToList();

        foreach (var a in all)
        {
            _knownNames[a.Id] = a.Name;
            var name = _names ? a.Name : "a network adapter";

            // This is false for an id never seen up, and it stays true after the adapter goes
            // down, because nothing here ever sets it back to false.
            bool wasUp = _wasUp.GetValueOrDefault(a.Id);
            if (a.Up) _wasUp[a.Id] = true;

            if (_link)
                Track($"{a.Id}|link", !a.Up && wasUp, $"{name} lost its link", ["The cable, switch port or Wi-Fi connection is down."], $"{name} has its link back");

            // A down adapter or one with speed 0 skips this block, so its speed latch keeps its
            // last state until the link comes back.
            if (_speed && a.Up && a.SpeedMbps > 0)
            {
                // The highest speed THIS adapter has reported. It only ever rises, so a link that
                // negotiates down is compared against the best it has done.
                long best = _bestSpeed.GetValueOrDefault(a.Id);
                best = Math.Max(best, a.SpeedMbps);
                // While the alert is up the reference stays put, or a genuinely slower speed would
                // become its own new normal and quietly clear.
                _bestSpeed[a.Id] = _conditions.IsActive($"{a.Id}|speed") ? _bestSpeed.GetValueOrDefault(a.Id) : best;
                Track($"{a.Id}|speed", a.SpeedMbps < _bestSpeed[a.Id],
                    $"{name} slowed down to {a.SpeedMbps:N0} Mbps",
                    [$"It was running at {_bestSpeed[a.Id]:N0} Mbps. A faulty cable or switch port is the usual cause."],
                    $"{name} is back to {a.SpeedMbps:N0} Mbps");
            }

            if (_errors)
            {
                // If the counter goes backwards, for example after a driver reset, or this is the
                // first reading, the new count is 0 and the counter is taken as the new baseline.
                // A vanished adapter adds nothing and keeps its last baseline.
                long fresh = _lastErrors.TryGetValue(a.Id, out var prev) && a.ErrorPackets >= prev
                    ? a.ErrorPackets - prev : 0;
                if (listed.Contains(a.Id)) _lastErrors[a.Id] = a.ErrorPackets;

                if (!_recentErrors.TryGetValue(a.Id, out var queue)) _recentErrors[a.Id] = queue = new Queue<(DateTimeOffset At, long Count)>();
                if (fresh > 0) queue.Enqueue((now, fresh));
                while (queue.Count > 0 && now - queue.Peek().At > _errorWindow) queue.Dequeue();
                long inWindow = queue.Sum(q => q.Count);

                Track($"{a.Id}|errors", inWindow >= _errorCount,
                    $"{name} is logging packet errors ({inWindow:N0} in {WatchText.Duration(_errorWindow)})",
                    [$"Limit: {_errorCount:N0} within {WatchText.Duration(_errorWindow)}."],
                    $"{name} is no longer logging errors");
            }

            // Only the first four adapters appear in the summary line, but every adapter is still
            // checked.
            detail.Add((_names ? a.Name : "adapter") + ": " + (a.Up ? $"up {a.SpeedMbps:N0} Mbps" : "down"));
        }

        var detailText = all.Count == 0
            ? "No physical network adapter found."
            : string.Join("; ", detail.Take(4));

        return Task.FromResult(new WatchCheckResult(
            _conditions.AnyActive ? "ALERT" : "OK", detailText, events));
    }

    /// <summary>
    /// An empty filter matches every adapter. Otherwise the filter is matched as a case-insensitive
    /// substring of the name.
    /// </summary>
    private bool NameMatches(string name) =>
        _filter.Length == 0 || name.Contains(_filter, StringComparison.OrdinalIgnoreCase);
}

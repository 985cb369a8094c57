/*
 * Measures connection quality to one host by sending a burst of pings on each check and alerting
 * on packet loss or slow average replies. The watch type validates the host and builds a runtime.
 * The runtime reads and clamps its settings once, sends the configured number of probes with a
 * short pause between them, and summarizes them into loss, average and slowest reply. The
 * over-limit verdict goes to an alert latch, which decides whether this check raises an email,
 * clears one, or only reports status.
 */
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using NotifyMeWhen.Monitoring;

namespace NotifyMeWhen.Watches;

/// <summary>Ping (connectivity): alerts on packet loss and high latency rather than on a
/// single dropped ping. If the host never answers, latency reads as unavailable and packet
/// loss carries the alert.</summary>
public sealed partial class PingQualityWatchType : IWatchType
{
    /// <summary>
    /// The pattern is anchored with \z rather than $, so a trailing newline can't slip through, and
    /// matching gives up after 250 ms.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z0-9._:\-]{1,253}\z", RegexOptions.None, 250)]
    private static partial Regex HostPattern();

    /// <summary>The pause between probes.</summary>
    public static readonly TimeSpan GapBetweenProbes = TimeSpan.FromMilliseconds(200);

    public string Type => "ping.quality";

    public WatchTypeInfo GetInfo() => new(
        Type,
        "Ping: packet loss and latency",
        "Email when a host answers pings but the connection is poor: too many lost replies or slow responses.",
        DefaultCheckSeconds: 60,
        MinCheckSeconds: WatchTypeInfo.MinimumIntervalSeconds,
        DefaultTimeoutSeconds: 10,
        Fields: new List<WatchField>
        {
            new("Host", "Host name or IP address", Required: true),
            new("Probes", "Pings per check", "Number", Default: "10", Min: 2, Max: 50),
            new("TimeoutMs", "Wait for each reply (ms)", "Number", Default: "1000", Min: 100, Max: 10000),
            new("MaxLossPercent", "Alert at packet loss of (%)", "Number", Default: "20", Min: 1, Max: 100),
            new("MaxLatencyMs", "Alert when the average reply is slower than (ms)", "Number", Default: "150", Min: 0, Max: 60000,
                Hint: "0 turns the latency check off."),
            new("ConsecutiveChecks", "Must be true for (checks in a row)", "Number", Default: "2", Min: 1, Max: 100,
                Hint: "Alerts once when the connection has been poor this many checks in a row, and once when "
                    + "it recovers."),
        },
        Notice: "Each check sends a short burst of pings, so it takes a few seconds. Some networks block pings; a "
            + "host that never answers shows as 100% loss.");

    /// <summary>
    /// Only checks the host's characters and length, not whether it resolves. Surrounding
    /// whitespace is trimmed before the check.
    /// </summary>
    public string? Validate(WatchConfig config)
    {
        var host = new WatchSettings(config).Str("Host").Trim();
        if (host.Length == 0) return "Enter the host name or IP address to ping.";
        try
        {
            return HostPattern().IsMatch(host) ? null : "The host can only contain letters, digits and . : _ - (up to 253).";
        }
        catch (RegexMatchTimeoutException)
        {
            // A match timeout gets the same message as a failed match, so the host is rejected
            // rather than passed through.
            return "The host can only contain letters, digits and . : _ - (up to 253).";
        }
    }

    public IWatchRuntime CreateRuntime(WatchConfig config) => new PingQualityRuntime(config);
}

/// <summary>One ping's outcome: whether a reply came back and how long it took.</summary>
public sealed record PingProbe(bool Success, long Milliseconds);

/// <summary>
/// Tracks packet loss and average latency across a burst of pings. Alerts once when loss or
/// average latency has been over its limit for the required number of checks in a row, and
/// once when it recovers.
/// </summary>
public sealed class PingQualityRuntime : IWatchRuntime
{
    private readonly string _host;
    private readonly int _probes;
    private readonly int _timeoutMs;
    private readonly int _maxLoss;
    private readonly int _maxLatency;
    private readonly AlertLatch _latch;
    private readonly Func<string, int, CancellationToken, Task<PingProbe>> _ping;
    private readonly TimeSpan _gap;

    /// <summary>
    /// The optional ping function and gap let a caller replace real pings and pauses. Without them,
    /// SendOne and the type's 200 ms gap are used.
    /// </summary>
    public PingQualityRuntime(WatchConfig config, Func<string, int, CancellationToken, Task<PingProbe>>? ping = null, TimeSpan? gap = null)
    {
        var s = new WatchSettings(config);
        _host = s.Str("Host");
        // These clamps repeat the field ranges, so out-of-range stored settings still give usable
        // values. For example, Probes = 1 becomes 2.
        _probes = Math.Clamp(s.Int("Probes", 10), 2, 50);
        _timeoutMs = Math.Clamp(s.Int("TimeoutMs", 1000), 100, 10000);
        _maxLoss = Math.Clamp(s.Int("MaxLossPercent", 20), 1, 100);
        // Only a lower bound is applied here; 0 keeps the latency check off.
        _maxLatency = Math.Max(0, s.Int("MaxLatencyMs", 150));
        _latch = new AlertLatch(Math.Max(1, s.Int("ConsecutiveChecks", 2)));
        _ping = ping ?? SendOne;
        _gap = gap ?? PingQualityWatchType.GapBetweenProbes;
    }

    /// <summary>
    /// Sends one ping. A destination that can't be reached at all comes back as a failed probe
    /// rather than an exception.
    /// </summary>
    private static async Task<PingProbe> SendOne(string host, int timeoutMs, CancellationToken ct)
    {
        // A new Ping is created and disposed for each probe, so probes share no state.
        using var ping = new Ping();
        try
        {
            // The timeout is per reply. A reply with any status other than Success counts as lost.
            var reply = await ping.SendPingAsync(host, TimeSpan.FromMilliseconds(timeoutMs), cancellationToken: ct);
            return new PingProbe(reply.Status == IPStatus.Success, reply.RoundtripTime);
        }
        catch (PingException)
        {
            // Unreachable hosts become a lost probe, so they add to packet loss instead of ending
            // the check.
            return new PingProbe(false, 0);
        }
    }

    /// <summary>Average latency over the replies that came back, and the proportion of pings lost.</summary>
    internal static (double LossPercent, double AverageMs, long WorstMs) Summarize(IReadOnlyList<PingProbe> probes)
    {
        // An empty list counts as total loss, so it can never read as healthy.
        if (probes.Count == 0) return (100, 0, 0);
        var replies = probes.Where(p => p.Success).ToList();
        // For example, 10 probes with 8 replies gives (10 - 8) * 100 / 10 = 20% loss. That meets
        // the default 20% limit.
        double loss = (probes.Count - replies.Count) * 100.0 / probes.Count;
        // With no replies there is nothing to average, so latency is reported as 0.
        if (replies.Count == 0) return (loss, 0, 0);
        return (loss, replies.Average(p => p.Milliseconds), replies.Max(p => p.Milliseconds));
    }

    public async Task<WatchCheckResult> CheckAsync(WatchContext ctx, DateTimeOffset now, CancellationToken ct)
    {
        var results = new List<PingProbe>(_probes);
        try
        {
            // Ten probes have nine gaps, so with 200 ms gaps a default burst takes at least 1.8 s
            // plus the reply times.
            for (var i = 0; i < _probes; i++)
            {
                // Cancellation surfaces as an exception from here or from Task.Delay. It is not
                // caught below, so the check ends without a result.
                ct.ThrowIfCancellationRequested();
                results.Add(await _ping(_host, _timeoutMs, ct));
                if (i < _probes - 1 && _gap > TimeSpan.Zero) await Task.Delay(_gap, ct);
            }
        }
        catch (ArgumentException ex)
        {
            // An ArgumentException from any probe turns the check into an error. The latch is not
            // updated, so consecutive counting is unaffected.
            return WatchCheckResult.Error("Can't ping '" + _host + "': " + ex.Message);
        }

        var (loss, avg, worst) = Summarize(results);
        string summary = results.Any(r => r.Success)
            ? $"{loss:0}% lost, average {avg:0} ms, slowest {worst} ms ({_probes} pings)"
            : $"{loss:0}% lost ({_probes} pings, no replies)";

        bool lossy = loss >= _maxLoss;
        // Latency is only judged when at least one reply came back. Otherwise the 0 average from
        // Summarize would read as fast.
        bool slow = _maxLatency > 0 && results.Any(r => r.Success) && avg > _maxLatency;

        // One combined verdict feeds the latch, so loss on one check and slowness on the next
        // still count as consecutive poor checks.
        var change = _latch.Update(lossy || slow);
        switch (change)
        {
            case LatchChange.Raised:
            {
                var reasons = new List<string>();
                // Both reasons are listed when loss and latency are over their limits together.
                if (lossy) reasons.Add($"packet loss {loss:0}% (limit {_maxLoss}%)");
                if (slow) reasons.Add($"average reply {avg:0} ms (limit {_maxLatency} ms)");
                return WatchCheckResult.Alert(summary, new() { WatchText.Alert(ctx,
                    "the connection to " + _host + " is poor", new[] { string.Join("; ", reasons), summary }) });
            }
            case LatchChange.Cleared:
                return WatchCheckResult.Ok(summary, new() { WatchText.Alert(ctx,
                    "the connection to " + _host + " is good again", new[] { summary }) });
            default:
                // Checks that change nothing send no email but still report Alert or Ok, depending
                // on whether the latch is active.
                return _latch.Active ? WatchCheckResult.Alert(summary) : WatchCheckResult.Ok(summary);
        }
    }
}

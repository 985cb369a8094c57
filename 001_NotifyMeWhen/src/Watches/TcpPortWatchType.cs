/*
 * Checks a list of host:port targets by opening a TCP connection to each and turning the outcomes
 * into alerts. TcpPortWatchType describes the fields and validates a config, and TcpPortRuntime
 * parses the same Targets text when it is created. On each CheckAsync the runtime probes up to
 * Concurrency targets at a time. It then feeds each outcome into a per-target down latch and slow
 * latch, whose run counts and active flags persist between checks as JSON under one state key.
 * Raised and cleared latches become grouped email events, plus a one-line summary.
 */
using System.Linq;
using System.Net.Sockets;
using System.Text.Json;
using NotifyMeWhen.Monitoring;

namespace NotifyMeWhen.Watches;

/// <summary>
/// The answer to one TCP connect attempt: whether a handshake completed
/// inside the window, how long the attempt took, and why it failed.
/// </summary>
public sealed record TcpProbeResult(bool Connected, long Milliseconds, string? Failure);

/// <summary>
/// Watch type: a TCP port on one or more machines stops accepting
/// connections (a file server is down, a database, a VPN gateway), and again
/// when it comes back.
///
/// The check is a connect and nothing more. A process answering on the port
/// is all this can see - a crashed file-sharing daemon behind a listening
/// port looks healthy, and that's the limit of the test rather than a bug.
/// </summary>
public sealed class TcpPortWatchType : IWatchType
{
    public string Type => "tcpport";

    /// <summary>
    /// Shared by Validate, which rejects a longer list, and the runtime, which stops parsing after
    /// this many targets.
    /// </summary>
    public const int MaxTargets = 20;

    /// <summary>
    /// Sets both the semaphore width in CheckAsync and the batch count in Validate's worst-case
    /// time estimate.
    /// </summary>
    public const int Concurrency = 5;

    public WatchTypeInfo GetInfo() => new(
        Type,
        DisplayName: "A port on another machine stops answering",
        Description: "Email when a TCP port on one or more machines stops accepting connections (a file server, a database, a web server, a VPN gateway), and again when it comes back.",
        DefaultCheckSeconds: 60, MinCheckSeconds: WatchTypeInfo.MinimumIntervalSeconds,
        DefaultCooldownMinutes: 10,
        Fields:
        [
            new WatchField("Targets", "Machines and ports to check", "MultiLine", "", null,
                $"One per line, as host:port, e.g. fileserver:445, 10.0.0.5:1433 or [fe80::1]:443. Up to {MaxTargets}.", true),
            new WatchField("TimeoutSeconds", "Wait for a connection (seconds)", "Number", "5", Min: 1, Max: 30),
            new WatchField("FailChecks", "Alert when it fails (checks in a row)", "Number", "2", Min: 1, Max: 100,
                Hint: "One email when a port has failed this many checks in a row, and one when it answers again."),
            new WatchField("SlowMs", "Also alert when connecting takes longer than (ms)", "Number", "0", Min: 0, Max: 60000,
                Hint: "0 turns the slow-connection check off."),
            new WatchField("SlowChecks", "Slow for (checks in a row)", "Number", "3", Min: 1, Max: 100),
            new WatchField("IncludeNames", "Include the host names in the email", "Bool", "true",
                Hint: "Host names and ports leave this PC through the SOLMEVIO email relay. Off: the email says 'target 2' instead."),
        ],
        Notice: "Opens a connection and closes it again; it never sends anything. " +
                    "A target that is down when the watch starts is reported once it has failed the set number of checks. " +
                    "The machine running the service must be able to reach the target, so a firewall between them reads as 'down'.");

    /// <summary>
    /// Returns null for a usable config, or the first problem as a message for the user. It checks
    /// in this order: an empty list, too many lines, each line's syntax, duplicates, and finally
    /// the total time.
    /// </summary>
    public string? Validate(WatchConfig config)
    {
        var settings = new WatchSettings(config);
        var lines = NetInput.Lines(settings.Str("Targets", ""));

        // Blank lines were already dropped by NetInput.Lines, so a box holding only whitespace
        // counts as empty here.
        if (lines.Count == 0)
            return "Enter at least one machine and port, like fileserver:445.";
        if (lines.Count > MaxTargets)
            return $"Up to {MaxTargets} targets.";

        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var line in lines)
        {
            // A null error means ParseTarget has set target, which is why target! is used on the
            // next line.
            var error = NetInput.ParseTarget(line, out var target);
            if (error != null)
                return $"'{WatchText.Clip(line, 40)}': {error}";
            // Duplicates are compared by Key, not by the raw text, so two spellings that produce
            // the same key are rejected as a repeat.
            if (!seen.Add(target!.Key))
                return $"'{WatchText.Clip(line, 40)}' is in the list twice.";
        }

        // Worst-case check time, with a connect that hangs for the whole
        // window: targets / concurrency, times the timeout.
        var batches = (lines.Count + Concurrency - 1) / Concurrency;
        // Rounding up, 12 targets make (12 + 4) / 5 = 3 batches, and at a 30 s wait that is 90 s,
        // which is accepted. 20 targets at 30 s make 4 × 30 = 120 s, which is rejected. 20 targets
        // at 25 s make exactly 100 s and pass.
        return batches * settings.Int("TimeoutSeconds", 5) <= 100
            ? null
            : "With that many targets and that long a wait a check could take over 100 seconds. Lower the wait or the number of targets.";
    }

    public IWatchRuntime CreateRuntime(WatchConfig config) => new TcpPortRuntime(config);
}

/// <summary>
/// Runs the checks: opens each target's TCP connection, classifies what
/// happened, and sends or clears alerts per the configuration.
/// </summary>
public sealed class TcpPortRuntime : IWatchRuntime
{
    /// <summary>
    /// The single state entry that holds every target's latch data, keyed inside the JSON by
    /// NetTarget.Key.
    /// </summary>
    private const string StateKey = "tcpport";

    private readonly List<NetTarget> _targets;
    private readonly TimeSpan _timeout;
    private readonly int _failChecks;
    private readonly int _slowMs;
    private readonly int _slowChecks;
    private readonly bool _names;

    /// <summary>
    /// Defaults to ConnectAsync unless the constructor is given another function with the same
    /// shape.
    /// </summary>
    private readonly Func<NetTarget, TimeSpan, CancellationToken, Task<TcpProbeResult>> _probe;

    public TcpPortRuntime(WatchConfig config,
        Func<NetTarget, TimeSpan, CancellationToken, Task<TcpProbeResult>>? probe = null)
    {
        var s = new WatchSettings(config);
        // Lines that do not parse are skipped rather than thrown on, so an edited config can leave
        // fewer targets, or none, which CheckAsync reports as an error.
        _targets = NetInput.ParseTargets(s.Str("Targets", ""), TcpPortWatchType.MaxTargets);
        // The clamps repeat the field limits, so an out-of-range stored value still yields a 1–30
        // s timeout and bounded run lengths instead of an exception.
        _timeout = TimeSpan.FromSeconds(Math.Clamp(s.Int("TimeoutSeconds", 5), 1, 30));
        _failChecks = Math.Clamp(s.Int("FailChecks", 2), 1, 100);
        _slowMs = Math.Clamp(s.Int("SlowMs", 0), 0, 60000);
        _slowChecks = Math.Clamp(s.Int("SlowChecks", 3), 1, 100);
        _names = s.Bool("IncludeNames", true);
        _probe = probe ?? ConnectAsync;
    }

    /// <summary>
    /// One connect attempt: send the SYN and accept whatever the host answers
    /// with. A handshake completing is the whole test - this never writes
    /// to the stream.
    /// </summary>
    public static async Task<TcpProbeResult> ConnectAsync(NetTarget target, TimeSpan timeout, CancellationToken ct)
    {
        // Linking to the caller's token lets the timeout and a shutdown cancel the same connect.
        // The filter on the catch below tells the two apart.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeout);

        var clock = System.Diagnostics.Stopwatch.StartNew();
        using var client = new TcpClient();
        try
        {
            // This connects only. The client is disposed on every return path through the using
            // declaration.
            await client.ConnectAsync(target.Host, target.Port, cts.Token);
            return new TcpProbeResult(true, clock.ElapsedMilliseconds, null);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // This is reached only when the timeout fired. If the caller's token was cancelled,
            // the exception propagates out of the method instead.
            return new TcpProbeResult(false, clock.ElapsedMilliseconds,
                $"no answer within {timeout.TotalSeconds:0} s");
        }
        catch (SocketException e)
        {
            // The socket error code becomes a readable reason through Describe. Codes it doesn't
            // list fall back to showing the enum name.
            return new TcpProbeResult(false, clock.ElapsedMilliseconds, Describe(e.SocketErrorCode));
        }
        catch (Exception e) when (e is ObjectDisposedException or ArgumentException or InvalidOperationException)
        {
            return new TcpProbeResult(false, clock.ElapsedMilliseconds, "couldn't connect");
        }
    }

    /// <summary>The names an operator reads in a notification.</summary>
    private static string Describe(SocketError code) => code switch
    {
        SocketError.ConnectionRefused => "connection refused (nothing is listening)",
        SocketError.TimedOut          => "timed out",
        SocketError.HostNotFound
        or SocketError.TryAgain
        or SocketError.NoData         => "name not found",
        SocketError.HostUnreachable   => "host unreachable",
        SocketError.NetworkUnreachable => "network unreachable",
        SocketError.NetworkDown       => "this PC's network is down",
        SocketError.ConnectionReset   => "connection reset",
        SocketError.AccessDenied      => "blocked on this PC",
        _ => $"couldn't connect ({code})",
    };

    /// <summary>
    /// The results array is indexed by the target's position, so outcomes line up with _targets no
    /// matter which probe finishes first.
    /// </summary>
    public async Task<WatchCheckResult> CheckAsync(WatchContext ctx, DateTimeOffset now, CancellationToken ct)
    {
        if (_targets.Count == 0)
            return WatchCheckResult.Error("No valid host:port is set.");

        var results = new TcpProbeResult[_targets.Count];

        // Bounded in parallel: an unreachable target waits out the whole
        // timeout, so serial checks of a dozen targets would take far too long.
        using var gate = new SemaphoreSlim(TcpPortWatchType.Concurrency);
        await Task.WhenAll(_targets.Select(async (target, i) =>
        {
            // If the wait is cancelled, it throws before the try, so Release is not called for a
            // slot that was never taken.
            await gate.WaitAsync(ct);
            try { results[i] = await _probe(target, _timeout, ct); }
            catch (Exception e) when (e is not OperationCanceledException)
                // One target's surprise shouldn't blank the other checks.
                { results[i] = new TcpProbeResult(false, 0, "couldn't connect"); }
            finally { gate.Release(); }
        }));

        // Missing or malformed JSON loads as an empty dictionary, so every latch then starts from
        // zero and inactive.
        var state = Load(ctx.State.Get(StateKey));
        // Built fresh from the current targets only, so state for targets removed from the list is
        // dropped when next is saved.
        var next = new Dictionary<string, int[]>(StringComparer.Ordinal);
        var downNow = new List<string>();
        var recovered = new List<string>();
        var slowNow = new List<string>();
        var speedBack = new List<string>();
        var failing = new List<string>();
        var slowActive = false;

        for (var i = 0; i < _targets.Count; i++)
        {
            var target = _targets[i];
            var result = results[i];
            // With names off, the email uses the target's position, for example "target 3".
            var name = _names ? target.Display : $"target {i + 1}";

            var downLatch = new AlertLatch(_failChecks, 1);
            var slowLatch = new AlertLatch(_slowChecks, 2);
            // Each saved entry is laid out as [down run, down active, slow run, slow active]. An
            // entry of any other length is ignored, and its latches start fresh.
            if (state.TryGetValue(target.Key, out var saved) && saved.Length == 4)
            {
                downLatch.Restore(saved[1] != 0, saved[0]);
                slowLatch.Restore(saved[3] != 0, saved[2]);
            }

            switch (downLatch.Update(!result.Connected))
            {
                case LatchChange.Raised:
                    downNow.Add($"{name}: {result.Failure} ({_failChecks} check(s) in a row)");
                    break;
                case LatchChange.Cleared:
                    recovered.Add(name);
                    break;
            }

            // A failed connect gives no timing worth judging, so the slow latch is neither updated
            // nor reset here and keeps its saved state.
            if (!result.Connected)
            {
                failing.Add(_names ? $"{target.Display} ({result.Failure})" : name);
            }
            else if (_slowMs > 0)
            {
                switch (slowLatch.Update(result.Milliseconds > _slowMs))
                {
                    case LatchChange.Raised:
                        slowNow.Add($"{name}: connecting took {result.Milliseconds} ms (limit {_slowMs} ms)");
                        break;
                    case LatchChange.Cleared:
                        speedBack.Add(name);
                        break;
                }
            }
            else
            {
                // The slow check is off: forget its run, so switching it on
                // again starts from a clean count.
                slowLatch.Restore(false, 0);
            }

            slowActive |= slowLatch.Active;
            // Stored in the same four-slot layout that the restore step above reads back.
            next[target.Key] = [downLatch.Run, downLatch.Active ? 1 : 0, slowLatch.Run, slowLatch.Active ? 1 : 0];
        }

        // A test check still computes events but does not write them back, so the saved run counts
        // do not move.
        if (!ctx.IsTest)
            ctx.State.Set(StateKey, JsonSerializer.Serialize(next));

        var events = new List<WatchEvent>();
        if (downNow.Count > 0)
            events.Add(WatchText.Alert(ctx,
                downNow.Count == 1 ? "a port stopped answering" : $"{downNow.Count} ports stopped answering",
                WatchText.Capped(downNow, 10)));
        if (recovered.Count > 0)
            events.Add(WatchText.Alert(ctx,
                recovered.Count == 1 ? "a port is answering again" : $"{recovered.Count} ports are answering again",
                WatchText.Capped(recovered, 10)));
        if (slowNow.Count > 0)
            events.Add(WatchText.Alert(ctx,
                slowNow.Count == 1 ? "a port is slow to answer" : $"{slowNow.Count} ports are slow to answer",
                WatchText.Capped(slowNow, 10)));
        if (speedBack.Count > 0)
            events.Add(WatchText.Alert(ctx,
                speedBack.Count == 1 ? "a port is back to normal speed" : $"{speedBack.Count} ports are back to normal speed",
                WatchText.Capped(speedBack, 10)));

        // The summary reads, for example, "3 of 10 answering; failing: …". Beyond five failures it
        // adds " and N more", so 7 failures show five names followed by " and 2 more".
        var answering = results.Count(r => r.Connected);
        var summary = $"{answering} of {_targets.Count} answering";
        if (failing.Count > 0)
            summary += "; failing: " + string.Join(", ", failing.Take(5))
                    + (failing.Count > 5 ? $" and {failing.Count - 5} more" : string.Empty);

        // The result stays in the alert state while any target's down latch or slow latch is still
        // active, not only on the check that raised it.
        var active = next.Values.Any(v => v[1] != 0) || slowActive;
        return active ? WatchCheckResult.Alert(summary, events) : WatchCheckResult.Ok(summary, events);
    }

    private static Dictionary<string, int[]> Load(string? json)
    {
        // Only JsonException is caught; a null result after deserializing is also turned into an
        // empty dictionary.
        try { return string.IsNullOrEmpty(json) ? [] : JsonSerializer.Deserialize<Dictionary<string, int[]>>(json) ?? []; }
        catch (JsonException) { return []; }
    }
}

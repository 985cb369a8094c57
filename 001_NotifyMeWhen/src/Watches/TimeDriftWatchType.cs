using System.Buffers.Binary;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using NotifyMeWhen.Monitoring;

namespace NotifyMeWhen.Watches;

/// <summary>
/// "This PC's clock is wrong": asks a time server (SNTP over UDP) and emails when this PC's clock
/// is further off than the limit, and again when it is right.
/// </summary>
public sealed class TimeDriftWatchType : IWatchType
{
    public string Type => "timedrift";

    public WatchTypeInfo GetInfo() => new(
        Type,
        "This PC's clock is wrong",
        "Email when this PC's clock differs from a time server by more than your limit (sign-ins, certificates and logs start failing when it does).",
        DefaultCheckSeconds: 3600,
        MinCheckSeconds: 60,
        Fields:
        [
            new("Server", "Time server", "Text", "time.windows.com", Required: true,
                Hint: "A host name or address, optionally as host:port (port 123 otherwise), for example your domain controller."),
            new("MaxDriftSeconds", "Alert when off by more than (seconds)", "Number", "60", Min: 1, Max: 86400),
            new("ConsecutiveChecks", "Must be true for (checks in a row)", "Number", "2", Min: 1, Max: 100),
        ],
        Notice: "Sends one small UDP packet to the time server per check. A server that doesn't answer shows as an error, not as drift.");

    public string? Validate(WatchConfig config)
    {
        var problem = TimeDriftRuntime.ParseServer(new WatchSettings(config).Str("Server"), out _);
        return problem is null ? null : "The time server " + problem;
    }

    public IWatchRuntime CreateRuntime(WatchConfig config) => new TimeDriftRuntime(config);
}

/// <summary>One SNTP request per check; the offset against this PC's clock goes through the latch.</summary>
public sealed class TimeDriftRuntime(WatchConfig config) : IWatchRuntime
{
    private static readonly DateTime NtpEpoch = new(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    private readonly WatchSettings _s = new(config);

    /// <summary>host or host:port ([address]:port for IPv6); port 123 when none is given.</summary>
    public static string? ParseServer(string text, out NetTarget? target)
    {
        text = (text ?? string.Empty).Trim();
        if (text.StartsWith('[') || text.Count(c => c == ':') == 1) return NetInput.ParseTarget(text, out target);
        target = null;
        var problem = NetInput.CheckHost(text, true, out _);
        if (problem is null) target = new NetTarget(text.TrimEnd('.'), 123);
        return problem;
    }

    /// <summary>The clock offset (server minus this PC) from an SNTP reply: ((T2 - T1) + (T3 - T4)) / 2.</summary>
    public static TimeSpan Offset(byte[] reply, DateTime sentUtc, DateTime receivedUtc)
    {
        if (reply.Length < 48 || (reply[0] & 0x07) is not (4 or 5))
            throw new WatchCheckException("The time server's answer isn't an SNTP reply.");
        var received = ReadTimestamp(reply, 32);
        var transmitted = ReadTimestamp(reply, 40);
        return ((received - sentUtc) + (transmitted - receivedUtc)) / 2;
    }

    private static DateTime ReadTimestamp(byte[] data, int at)
    {
        ulong seconds = BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(at));
        ulong fraction = BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(at + 4));
        return NtpEpoch.AddTicks((long)(seconds * TimeSpan.TicksPerSecond + (fraction * TimeSpan.TicksPerSecond >> 32)));
    }

    public async Task<WatchCheckResult> CheckAsync(WatchContext ctx, DateTimeOffset now, CancellationToken ct)
    {
        if (ParseServer(_s.Str("Server"), out var server) is { } problem) return WatchCheckResult.Error("The time server " + problem);
        var limit = Math.Clamp(_s.Int("MaxDriftSeconds", 60), 1, 86400);
        TimeSpan offset;
        try
        {
            using var udp = new UdpClient(server!.Host.Contains(':') ? AddressFamily.InterNetworkV6 : AddressFamily.InterNetwork);
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(TimeSpan.FromSeconds(5));
            var request = new byte[48];
            request[0] = 0x23; // version 4, client mode
            udp.Connect(server.Host, server.Port);
            var sent = DateTime.UtcNow;
            await udp.SendAsync(request, cts.Token);
            var reply = await udp.ReceiveAsync(cts.Token);
            offset = Offset(reply.Buffer, sent, DateTime.UtcNow);
        }
        catch (SocketException ex)
        {
            return WatchCheckResult.Error($"Can't ask {server!.Display}: {WatchText.FriendlySocket(ex)}");
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return WatchCheckResult.Error($"{server!.Display} didn't answer within 5 seconds.");
        }
        catch (WatchCheckException ex)
        {
            return WatchCheckResult.Error(ex.Message);
        }

        var seconds = offset.TotalSeconds;
        var summary = $"This PC's clock is {Math.Abs(seconds).ToString("0.###", CultureInfo.InvariantCulture)} s "
                      + (seconds >= 0 ? "behind " : "ahead of ") + $"{server.Display} (limit {limit} s)";
        return LatchedOutcome.Judge(ctx, _s.Int("ConsecutiveChecks", 2), Math.Abs(seconds) > limit, summary,
            "this PC's clock is wrong", "this PC's clock is right again");
    }
}

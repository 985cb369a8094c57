using System.Net;
using System.Net.Sockets;

namespace NotifyMeWhen.Watches;

/// <summary>
/// The part of SNMP v2c this service needs: Get requests out over UDP and the matching answers back. Read only.
///
/// One socket per call and a fresh request id per request. An answer is accepted only when it carries that id. A device
/// that stays quiet is asked again, up to <see cref="Retries"/> more times. After that the check fails.
/// </summary>
public static class SnmpClient
{
    /// <summary>How often a device that stays quiet gets asked again before the request fails.</summary>
    public const int Retries = 2;

    /// <summary>
    /// The value named by every OID asked for, in the same order. A named OID that the device doesn't have is still there
    /// in the result (<see cref="SnmpKind.Missing"/>), so the caller doesn't have to line the two lists up itself.
    /// </summary>
    /// <exception cref="WatchCheckException">Couldn't reach the device, it didn't answer, or its answer couldn't be read.</exception>
    public static async Task<IReadOnlyList<SnmpValue>> GetAsync(
        string host, int port, string community, IReadOnlyList<string> oids, TimeSpan timeout, CancellationToken ct)
    {
        // Resolved before the socket is made, because the socket has to use the address family of
        // the address found.
        var ip = await ResolveAsync(host, ct).ConfigureAwait(false);
        using var socket = new Socket(ip.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
        try
        {
            // Connecting a UDP socket sends nothing; it fixes the peer, so the receives below only
            // get datagrams from this address and port.
            await socket.ConnectAsync(new IPEndPoint(ip, port), ct).ConfigureAwait(false);
        }
        catch (SocketException e)
        {
            throw new WatchCheckException($"Can't reach {host}: {e.SocketErrorCode}.");
        }

        var all = new List<SnmpValue>();
        // At most 10 OIDs go in one request, which keeps each request and its answer small. 25
        // OIDs become requests of 10, 10 and 5.
        foreach (var batch in oids.Chunk(10))
        {
            var response = await ExchangeAsync(socket, host, port, community, batch, timeout, ct).ConfigureAwait(false);

            // When a batch comes back with an error status, each OID is asked on its own, so one bad OID doesn't hide
            // the values of the others.
            if (response.ErrorStatus != 0 && batch.Length > 1)
            {
                // Up to 10 extra requests for the batch, each with its own timeout and retries, so
                // a slow device can make this take much longer.
                foreach (var oid in batch)
                {
                    var one = await ExchangeAsync(socket, host, port, community, [oid], timeout, ct).ConfigureAwait(false);
                    // Even asked alone, an OID with an error status comes back as Missing, with
                    // the error's name as its text.
                    all.AddRange(Align([oid], one));
                }
            }
            else
            {
                all.AddRange(Align(batch, response));
            }
        }
        return all;
    }

    /// <summary>The device's answer, one value for each requested OID and in the same order.</summary>
    private static List<SnmpValue> Align(IReadOnlyList<string> requested, SnmpResponse response)
    {
        var list = new List<SnmpValue>(requested.Count);
        foreach (var text in requested)
        {
            // An OID that doesn't parse is matched as the empty OID, so it comes out Missing
            // rather than throwing.
            var sent = SnmpCodec.TryParseOid(text, out var parsed) is null ? parsed : Array.Empty<uint>();
            // Compared in its formatted form, so how the OID was written in the rule doesn't
            // matter, only the numbers in it.
            var canonical = SnmpCodec.FormatOid(sent);

            // With an error status the values in the answer aren't used; every requested OID is
            // reported as Missing.
            var got = response.ErrorStatus == 0
                ? response.Values.FirstOrDefault(v => v.Oid == canonical)
                : null;
            list.Add(got ?? new SnmpValue(canonical, SnmpKind.Missing, null,
                response.ErrorStatus == 0 ? "not in the answer" : ErrorName(response.ErrorStatus)));
        }
        return list;
    }

    /// <summary>
    /// The status numbers as SNMP v2c defines them; any others are shown by number.
    /// </summary>
    private static string ErrorName(int status) => status switch
    {
        1 => "the answer was too big",
        2 => "no such name",
        3 => "bad value",
        4 => "read-only",
        5 => "general error",
        6 => "access denied",
        _ => $"error {status}",
    };

    /// <summary>An ip address as written, or the name looked up (IPv4 first).</summary>
    private static async Task<IPAddress> ResolveAsync(string host, CancellationToken ct)
    {
        if (IPAddress.TryParse(host, out var ip))
        {
            return ip;
        }
        try
        {
            var addresses = await Dns.GetHostAddressesAsync(host, ct).ConfigureAwait(false);
            // An IPv4 address is preferred when the name has both kinds; an empty result is
            // reported as not found.
            return addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork) ?? addresses.FirstOrDefault()
                ?? throw new WatchCheckException($"Can't find {host}.");
        }
        catch (SocketException)
        {
            throw new WatchCheckException($"Can't find {host}.");
        }
    }

    /// <summary>One request, and the matching answer; re-asked while the device stays quiet.</summary>
    private static async Task<SnmpResponse> ExchangeAsync(
        Socket socket, string host, int port, string community, IReadOnlyList<string> oids, TimeSpan timeout, CancellationToken ct)
    {
        // Never zero or negative. The same id is kept for every retry, so a late answer to an
        // earlier attempt is still accepted.
        var requestId = Random.Shared.Next(1, int.MaxValue);
        var request = SnmpCodec.BuildGetRequest(requestId, community, oids);
        // The largest UDP payload, so an answer is never cut short.
        var buffer = new byte[65535];
        var unreadable = false;

        // Retries + 1 attempts in all, each with the full timeout: with 2 retries and 3 seconds
        // that is up to 9 seconds per request.
        for (var attempt = 0; attempt <= Retries; attempt++)
        {
            ct.ThrowIfCancellationRequested();
            // A new timer for each attempt; the caller's token still stops the whole exchange.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(timeout);
            try
            {
                await socket.SendAsync(request, SocketFlags.None, cts.Token).ConfigureAwait(false);
                while (true)
                {
                    // Every datagram that isn't the answer uses up part of the same attempt's
                    // time, it doesn't reset the timer.
                    var got = await socket.ReceiveAsync(buffer.AsMemory(), SocketFlags.None, cts.Token).ConfigureAwait(false);

                    // The socket is connected, so only the device's replies arrive here. A reply counts only when it reads
                    // as an SNMP v2c answer to this request; anything else is skipped and the wait goes on.
                    try
                    {
                        var parsed = SnmpCodec.ParseResponse(buffer.AsSpan(0, got).ToArray(), requestId, community);
                        if (parsed is not null)
                        {
                            return parsed;
                        }
                    }
                    catch (SnmpFormatException)
                    {
                        // The device answered, but not in a form this code can read; remembered for the final message.
                        unreadable = true;
                    }
                }
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // Only this attempt's timer ran out; a cancel from the caller is not caught here
                // and goes up as it is.
                continue;   // this attempt timed out; try again
            }
            catch (SocketException e) when (e.SocketErrorCode is SocketError.ConnectionReset or SocketError.ConnectionRefused)
            {
                // These show up after an earlier send got an ICMP port-unreachable back, which
                // shows on the connected socket as a reset or refusal.
                throw new WatchCheckException($"{host} refused the request (nothing is listening on UDP port {port}).");
            }
            catch (SocketException e)
            {
                throw new WatchCheckException($"Can't reach {host}: {e.SocketErrorCode}.");
            }
        }
        // Reached only when every attempt timed out; an unreadable answer gets its own message, as
        // the device is at least reachable.
        throw new WatchCheckException(unreadable
            ? $"{host} sent answers that couldn't be read as SNMP v2c."
            : $"{host} didn't answer the SNMP request (wrong address, port or community, or SNMP is off or blocked).");
    }
}

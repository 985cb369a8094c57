using System.Net;
using System.Net.Sockets;

namespace NotifyMeWhen.Watches;

/// <summary>
/// The network watches' input, split from the sockets because this is where
/// the mistakes live: an IPv6 address written without brackets, a port out of
/// range, square brackets around something that isn't IPv6, and an address
/// that can't be a machine. A parse miss comes back as the reason, never as a
/// guess.
/// </summary>
public static partial class NetInput
{
    /// <summary>One field's text is read one line at a time.</summary>
    public static List<string> Lines(string text) =>
        text.Split(['\r', '\n'], StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).ToList();

    /// <summary>
    /// Whether an address is usable to watch (a machine on the network, not
    /// an unspecified, multicast or broadcast address) and, if it isn't, why.
    /// </summary>
    public static string? CheckAddress(IPAddress ip)
    {
        if (ip.IsIPv4MappedToIPv6)
            ip = ip.MapToIPv4();

        if (ip.AddressFamily == AddressFamily.InterNetworkV6)
        {
            if (ip.Equals(IPAddress.IPv6Any) || ip.IsIPv6Multicast)
                return "isn't an address of a machine (unspecified or multicast).";
            return null;
        }

        // Only the first octet decides: 0 is "this network", 224-239 multicast and 240 and up
        // reserved, which takes in broadcast 255.255.255.255.
        var top = ip.GetAddressBytes()[0];
        if (top == 0 || top >= 224)
            return "isn't an address of a machine (0.x.x.x, multicast or broadcast).";

        return null;
    }

    /// <summary>
    /// One line of the "Targets" box, as host:port or [ipv6]:port. An
    /// address is never resolved here, because that would be a DNS query for
    /// every keystroke.
    /// </summary>
    public static string? ParseTarget(string line, out NetTarget? target)
    {
        target = null;
        line = line.Trim();

        string host;
        string portText;

        if (line.StartsWith('['))
        {
            var close = line.IndexOf(']');
            // close < 2 rejects "[]" and "[x]"; the length test requires at least one character
            // after "]:", so "[::1]:" fails here rather than as a bad port.
            if (close < 2 || close + 2 > line.Length - 1 || line[close + 1] != ':')
                return "write an IPv6 address as [address]:port.";

            host    = line.Substring(1, close - 1);
            portText = line.Substring(close + 2);
            // "[fileserver]:80" has no colon inside the brackets, so it isn't IPv6.
            if (!host.Contains(':'))
                return "square brackets are only for IPv6 addresses.";
        }
        else
        {
            var colon = line.LastIndexOf(':');
            // colon <= 0 covers both no colon (-1) and an empty host (":80").
            if (colon <= 0 || colon == line.Length - 1)
                return "write it as host:port, e.g. fileserver:445.";
            // A second colon means an unbracketed IPv6 address, e.g. "fe80::1:443", where the port
            // can't be told from the address.
            if (line.IndexOf(':') != colon)
                return "write an IPv6 address as [address]:port.";

            host    = line.Substring(0, colon);
            portText = line.Substring(colon + 1);
        }

        if (!TryPort(portText, out var port))
            return "the port must be a number from 1 to 65535.";
        var err = CheckHost(host, true, out _);
        if (err != null)
            return $"the host {err}";

        // A trailing dot is dropped, so "host.:80" and "host:80" share one target.
        target = new NetTarget(host.TrimEnd('.'), port);
        return null;
    }

    /// <summary>
    /// Reads "Targets" the way the runtime will use it, for a config already
    /// validated: blank lines skipped, duplicates dropped (the latch state is
    /// keyed per target, so a repeat would overwrite the other one's), and no
    /// more than max. An unparseable line is skipped rather than thrown,
    /// because this runs on a running watch and an edit can't be allowed to
    /// crash it.
    /// </summary>
    public static List<NetTarget> ParseTargets(string text, int max)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var result = new List<NetTarget>();

        foreach (var line in Lines(text))
        {
            // A repeated Key is skipped, so the first occurrence keeps its position in the list
            // and its "target N" number.
            if (ParseTarget(line, out var target) is null && target is not null &&
                seen.Add(target.Key))
                result.Add(target);

            // The check runs after each line, so the list never grows past max, and once it
            // reaches max the remaining lines aren't parsed.
            if (result.Count >= max) break;
        }

        return result;
    }
}

using System.Globalization;
using System.Net;
using System.Net.Sockets;

namespace NotifyMeWhen.Watches;

/// <summary>One host:port a network watch connects to.</summary>
/// <param name="Host">A host name or an address, without brackets or a trailing dot.</param>
/// <param name="Port">1 to 65535.</param>
public sealed record NetTarget(string Host, int Port)
{
    /// <summary>How the target is written back: host:port, or [address]:port for IPv6.</summary>
    public string Display => Host.Contains(':') ? $"[{Host}]:{Port}" : $"{Host}:{Port}";

    /// <summary>The identity the state is kept under; host names don't differ by case.</summary>
    public string Key => Display.ToLowerInvariant();
}

public static partial class NetInput
{
    /// <summary>A port written as digits only, 1 to 65535.</summary>
    public static bool TryPort(string text, out int port) =>
        int.TryParse(text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out port) && port is >= 1 and <= 65535;

    /// <summary>
    /// Whether the text can name a machine: an address (when allowIp) or a DNS name of letters,
    /// digits and hyphens in labels of 1 to 63 characters, 253 in all. Null when it can, otherwise
    /// why not; address is set only when the text is an address.
    /// </summary>
    public static string? CheckHost(string host, bool allowIp, out IPAddress? address)
    {
        address = null;
        host = (host ?? string.Empty).Trim();
        if (host.Length == 0) return "is empty.";
        if (IPAddress.TryParse(host, out var ip) && (host.Contains(':') || host.Count(c => c == '.') == 3))
        {
            if (!allowIp) return "is an address; enter a name.";
            address = ip;
            return null;
        }
        var name = host.TrimEnd('.');
        if (name.Length == 0 || name.Length > 253) return "isn't a valid host name.";
        foreach (var label in name.Split('.'))
        {
            if (label.Length is 0 or > 63 || label[0] == '-' || label[^1] == '-'
                || !label.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_'))
                return "isn't a valid host name.";
        }
        return null;
    }
}

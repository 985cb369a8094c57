using System.Net;
using System.Net.Sockets;

namespace NotifyMeWhen.Watches;

/// <summary>
/// The web address a watch reads: https:// anywhere, http:// only for this PC or an address
/// inside your own network (a private or link-local address, or a name without dots).
/// </summary>
public static class ValueUrl
{
    /// <summary>Null when the address can be read, otherwise what is wrong with it.</summary>
    public static string? Check(string url)
    {
        var text = (url ?? string.Empty).Trim();
        if (text.Length == 0) return "Enter the web address.";
        if (!Uri.TryCreate(text, UriKind.Absolute, out var uri) || uri.Host.Length == 0
            || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
            return "The web address must start with https:// (or http://).";
        if (uri.UserInfo.Length > 0) return "The web address can't hold a user name or password.";
        if (uri.Scheme == Uri.UriSchemeHttp && !IsLocal(uri))
            return "The web address must start with https:// (http:// only for this PC or an address inside your own network).";
        return null;
    }

    private static bool IsLocal(Uri uri)
    {
        if (uri.IsLoopback || !uri.Host.Contains('.') && uri.HostNameType == UriHostNameType.Dns) return true;
        if (!IPAddress.TryParse(uri.DnsSafeHost, out var ip)) return false;
        if (ip.AddressFamily == AddressFamily.InterNetworkV6)
            return ip.IsIPv6LinkLocal || ip.IsIPv6UniqueLocal || ip.IsIPv6SiteLocal;
        var b = ip.GetAddressBytes();
        return b[0] == 10 || (b[0] == 172 && b[1] is >= 16 and <= 31) || (b[0] == 192 && b[1] == 168) || (b[0] == 169 && b[1] == 254);
    }
}

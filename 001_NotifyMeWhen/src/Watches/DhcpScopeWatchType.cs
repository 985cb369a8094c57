/*
 * Describes the dhcpscope watch for the settings form. GetInfo lists the fields with the same
 * keys, defaults and ranges that DhcpScopeRuntime reads and clamps. Validate checks the server and
 * the skip list before a watch is saved, and CreateRuntime builds the runtime that runs the
 * checks. SplitScopes is shared with the runtime, so the entries validated here are exactly the
 * ones the runtime compares against scope IDs.
 */
using NotifyMeWhen.Monitoring;

namespace NotifyMeWhen.Watches;

/// <summary>
/// A Windows DHCP server scope running low on free addresses. Read-only: in-use percentage and
/// free-address count. Watch on the DHCP server itself, or point a watch at it by name; reading a
/// remote server needs this service's account to be in the remote machine's "DHCP Users" group
/// and WMI/DCOM allowed.
/// </summary>
public sealed class DhcpScopeWatchType : IWatchType
{
    public string Type => "dhcpscope";

    /// <summary>
    /// The field keys (Server, MaxPercent, MinFree, Checks, SkipScopes, IncludeDetails) must match
    /// the names that DhcpScopeRuntime reads through WatchSettings. Otherwise the runtime silently
    /// falls back to its defaults.
    /// </summary>
    public WatchTypeInfo GetInfo() => new(
        Type,
        "DHCP scope nearly full",
        "Email when an IPv4 scope of a Windows DHCP server runs low on addresses: too much of it in use, or too few left.",
        600,
        60,
        new List<WatchField>
        {
            new("Server", "DHCP server (optional)", "Text", "",
                Hint: "Empty reads the DHCP server on this PC. A name or IP address reads that server over WMI, which needs this service's account to be allowed to (member of that server's 'DHCP Users' group) and the firewall to allow remote WMI."),
            new("MaxPercent", "Alert when more than this much is in use (%)", "Number", "90", Min: 1, Max: 100),
            new("MinFree", "Alert when fewer than this many addresses are free", "Number", "10", Min: 0, Max: 1000000,
                Hint: "0 turns the free-address check off."),
            new("Checks", "Must be true for (checks in a row)", "Number", "2", Min: 1, Max: 100),
            new("SkipScopes", "Scopes to ignore (optional)", "Text", "",
                Hint: "Scope IDs separated by commas, e.g. 192.168.50.0. For scopes that are meant to run full."),
            new("IncludeDetails", "Include the scope IDs in the email", "Bool", "true",
                Hint: "Scope IDs (network addresses) leave this PC through the SOLMEVIO email relay. Off: the email only counts the scopes."),
        },
        "Read only. Reads the DHCP Server's management interface (the same numbers as " +
        "Get-DhcpServerv4ScopeStatistics). Without a DHCP server role on this PC the watch shows an error that says so. " +
        "Reading a remote server is untested against a real DHCP server so far. IPv4 scopes only; a scope with no " +
        "addresses is ignored.");

    /// <summary>
    /// Returns null when the settings are acceptable, otherwise the first problem found as a
    /// message. An empty Server skips the server checks, because the runtime then reads this PC.
    /// </summary>
    public string? Validate(WatchConfig config)
    {
        var settings = new WatchSettings(config);
        var server = settings.Str("Server", "");
        if (server.Length > 0)
        {
            if (NetInput.CheckHost(server, allowIp: true, out var serverIp) is { } badServer)
            {
                return "The server " + badServer;
            }
            // The address check runs only when CheckHost gave back an address. The message it
            // returns is appended after "The server ".
            if (serverIp is not null && NetInput.CheckAddress(serverIp) is { } blockedServer)
            {
                return "The server " + blockedServer;
            }
        }
        foreach (var scopeText in SplitScopes(settings.Str("SkipScopes", "")))
        {
            // An entry is rejected unless CheckHost accepts it and yields an IPv4 address. A null
            // address also fails the family test, so an IPv6 entry like fe80::1 is refused.
            if (NetInput.CheckHost(scopeText, allowIp: true, out var scopeIp) is not null
                || scopeIp?.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
            {
                return "'" + WatchText.Clip(scopeText, 40) + "' isn't a scope ID (an IPv4 address like 192.168.50.0).";
            }
        }

        // The count limit is checked after the format of each entry, so a malformed entry is
        // reported first. For example, 51 valid entries give the limit message.
        return SplitScopes(settings.Str("SkipScopes", "")).Length > 50 ? "Up to 50 scopes to ignore." : null;
    }

    internal static string[] SplitScopes(string text) =>
        text.Split([',', ';', ' ', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>
    /// Each call builds a new runtime from the config. Latch memory lives in the watch's state
    /// rather than in the runtime.
    /// </summary>
    public IWatchRuntime CreateRuntime(WatchConfig config) => new DhcpScopeRuntime(config);
}

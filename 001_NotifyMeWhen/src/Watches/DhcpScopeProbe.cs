using System.Globalization;
using System.Runtime.InteropServices;
using System.ServiceProcess;

namespace NotifyMeWhen.Watches;

/// <summary>
/// One IPv4 scope from the DHCP Server's own counters (the same numbers
/// <c>Get-DhcpServerv4ScopeStatistics</c> shows).
/// </summary>
public sealed record DhcpScope(string ScopeId, long InUse, long Free, double Percent);

/// <summary>
/// Reads the Windows DHCP Server's per-scope address counts through WMI (namespace
/// <c>root\Microsoft\Windows\DHCP</c>). A missing namespace, access and RPC errors come back as
/// <see cref="WatchCheckException"/> with a message for the monitoring list.
/// </summary>
public static class DhcpScopeProbe
{
    public const string Namespace = @"root\Microsoft\Windows\DHCP";
    private const string ServiceName = "DHCPServer";
    public const string NotInstalled =
        "The DHCP Server role isn't installed on this PC. Run this watch on the DHCP server, or enter the server's name in 'Server'.";

    private static bool IsThisPc(string server)
    {
        return string.IsNullOrWhiteSpace(server)
               || server == "."
               || server.Equals("localhost", StringComparison.OrdinalIgnoreCase)
               || server.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase);
    }

    public static IReadOnlyList<DhcpScope> Read(string? server)
    {
        // Null or blank means this PC, so the null-forgiving pass into IsThisPc is covered by its
        // IsNullOrWhiteSpace check before any other comparison.
        var local = IsThisPc(server!);

        // Without the DHCP Server service there is nothing to query. Saying so up front gives a
        // far clearer message than a WMI namespace error.
        if (local && !ServiceExists()) { throw new WatchCheckException(NotInstalled); }

        List<Dictionary<string, object?>> rows;
        try
        {
            // A local read always goes to "." rather than the typed name, so "localhost" or this
            // machine's own name never takes the remote DCOM path.
            rows = Wmi.QueryOn(local ? "." : server!, Namespace,
                "SELECT * FROM DhcpServerv4ScopeStatistics",
                new[] { "ScopeId", "AddressesInUse", "AddressesFree", "PercentageInUse" });
        }
        catch (Wmi.NamespaceMissingException)
        {
            throw new WatchCheckException(local
                ? NotInstalled
                : server + " doesn't have the DHCP Server role (its DHCP management interface isn't there).");
        }
        catch (COMException exception) when (exception.HResult is unchecked((int)0x80041003) or unchecked((int)0x80070005)) // WBEM/DCOM no permission
        {
            throw new WatchCheckException(local
                ? "This account isn't allowed to read the DHCP server's scopes."
                : "This service's account isn't allowed to read the DHCP scopes on " + server +
                  " (it needs to be in that server's 'DHCP Users' group).");
        }
        catch (COMException exception) when (exception.HResult is unchecked((int)0x800706BA)) // WBEM/DCOM RPC unavailable
        {
            throw new WatchCheckException("Can't reach " + server +
                " over WMI/DCOM (RPC server unavailable): check the name and that the firewall allows remote WMI.");
        }
        catch (COMException exception)
        {
            throw new WatchCheckException("Couldn't read the DHCP scopes: " + WatchText.Clip(exception.Message, 160));
        }

        var scopes = new List<DhcpScope>();
        foreach (var row in rows)
        {
            // Rows without a usable scope ID are dropped, because the runtime keys alert state by
            // scope ID and an empty key would merge unrelated scopes.
            if (row.GetValueOrDefault("ScopeId") is not string scopeId || scopeId.Length == 0) { continue; }
            var inUse = ToLong(row.GetValueOrDefault("AddressesInUse"));
            var free = ToLong(row.GetValueOrDefault("AddressesFree"));
            // A missing percentage becomes NaN, not 0, so the runtime can tell "absent" apart from
            // "0% in use" and compute it from the counts instead.
            var percent = row.GetValueOrDefault("PercentageInUse") is { } p ? ToDouble(p) : double.NaN;
            scopes.Add(new DhcpScope(scopeId, inUse, free, percent));
        }

        // An empty result is reported instead of passing: otherwise the watch silently stays
        // green forever.
        if (scopes.Count == 0)
        {
            // For this PC the service state picks the wording: a stopped service yields no scopes,
            // which reads differently from "none defined".
            throw new WatchCheckException(local
                ? ServiceRunning()
                    ? "The DHCP server returned no IPv4 scopes (none are defined, or this account can't read them)."
                    : "The DHCP Server service on this PC isn't running."
                : server + " returned no IPv4 scopes (none are defined, or this service's account can't read them).");
        }

        return scopes;
    }

    /// <summary>
    /// Unreadable or out-of-range counts become 0 instead of failing the whole read; a scope with 0
    /// in use and 0 free is later ignored.
    /// </summary>
    private static long ToLong(object? v)
    {
        try { return v is null ? 0 : Convert.ToInt64(v, CultureInfo.InvariantCulture); }
        catch (Exception exception) when (exception is FormatException or InvalidCastException or OverflowException) { return 0; }
    }

    private static double ToDouble(object v)
    {
        try { return Convert.ToDouble(v, CultureInfo.InvariantCulture); }
        catch (Exception exception) when (exception is FormatException or InvalidCastException or OverflowException) { return double.NaN; }
    }

    private static bool ServiceExists()
    {
        try { return ServiceController.GetServices().Any(s => s.ServiceName.Equals(ServiceName, StringComparison.OrdinalIgnoreCase)); }
        catch (InvalidOperationException) { return true; } // can't enumerate (very restricted token): don't claim it's missing
    }

    private static bool ServiceRunning()
    {
        try
        {
            using var service = new ServiceController(ServiceName);
            return service.Status == ServiceControllerStatus.Running;
        }
        catch (InvalidOperationException) { return false; }
    }
}

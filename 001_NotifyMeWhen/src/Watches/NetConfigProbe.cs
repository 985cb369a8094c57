/*
 * Reads every Windows network adapter into a snapshot, turns that snapshot into keyed items a
 * watch can compare over time, and words the differences as one alert. Read skips unwanted
 * adapters, builds one reading per remaining adapter with ReadAdapter, and records the interface
 * Windows would route through. BuildItems uses PickMain on the filtered adapters, then emits a
 * main-connection item plus grouped items per up adapter, keyed by adapter id. Report works only
 * on the key layout BuildItems produces.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace NotifyMeWhen.Watches;

/// <summary>
/// Reads the network settings Windows is using right now, read-only, no admin rights: the
/// connections themselves, which of them is the main connection (asked of Windows where possible),
/// the address settings that matter to users, and the adapter id, which stays the same if the
/// adapter is renamed.
/// </summary>
public static class NetConfigProbe
{
    /// <summary>Extra VPN product words, on top of NetworkAdapterRuntime.VpnWords.</summary>
    private static readonly string[] MoreVpnWords =
    [
        "wireguard", "openvpn", "anyconnect", "globalprotect", "fortinet", "nordlynx", "tailscale",
        "zerotier", "pulse secure", "wintun",
    ];

    [DllImport("iphlpapi.dll")]
    private static extern uint GetBestInterface(uint destAddr, out uint index);

    /// <summary>
    /// The interface Windows would route ordinary traffic through, or null when it cannot be asked.
    /// </summary>
    private static int? BestInterface()
    {
        try
        {
            // Every byte of this address is 8, so it reads the same whether the API expects
            // network or host byte order.
            const uint google = (8u << 24) | (8u << 16) | (8u << 8) | 8u;
            // A return of 0 means success; any error code gives null, so PickMain falls back to
            // its guess.
            return GetBestInterface(google, out var index) == 0 ? (int)index : null;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            // The native library or entry point is missing, for example off Windows, so Windows
            // cannot be asked.
            return null;
        }
    }

    public static NetSnapshot Read()
    {
        var adapters = new List<NetAdapterReading>();
        foreach (var n in NetworkInterface.GetAllNetworkInterfaces())
        {
            switch (n.NetworkInterfaceType)
            {
                // Loopback and tunnel interfaces never carry user settings and are dropped before
                // any reading.
                case NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel:
                    continue;
            }

            // Any adapter whose name or description contains one of the noise words, ignoring
            // case, is skipped.
            if (NetworkAdapterRuntime.NoiseWords.Any(w => n.Description.Contains(w, StringComparison.OrdinalIgnoreCase) ||
                                    n.Name.Contains(w, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            // A failure reading one adapter drops just that adapter; the rest of the snapshot is
            // still built.
            try
            {
                adapters.Add(ReadAdapter(n));
            }
            catch (Exception ex) when (ex is NetworkInformationException or PlatformNotSupportedException)
            {
            }
        }

        return new NetSnapshot(adapters, BestInterface());
    }

    private static NetAdapterReading ReadAdapter(NetworkInterface n)
    {
        // Drops unspecified, IPv6 link-local and IPv6 site-local addresses, so an fe80::1 gateway
        // is not listed.
        bool real(IPAddress a) => !a.Equals(IPAddress.Any) && !a.Equals(IPAddress.IPv6Any)
                                  && !a.IsIPv6LinkLocal && !a.IsIPv6SiteLocal;

        var props = n.GetIPProperties();

        // A pending or duplicate address is skipped.
        var ipv4 = new List<string>();
        var ipv6 = new List<string>();
        foreach (var address in props.UnicastAddresses)
        {
            // Only Preferred or Deprecated addresses count; Tentative, Duplicate and Invalid ones
            // fall through the switch.
            switch (address.DuplicateAddressDetectionState)
            {
                case DuplicateAddressDetectionState.Preferred or DuplicateAddressDetectionState.Deprecated:
                    if (address.Address.AddressFamily == AddressFamily.InterNetwork)
                    {
                        ipv4.Add($"{address.Address}/{address.PrefixLength}");
                    }
                    else if (address.Address.AddressFamily == AddressFamily.InterNetworkV6 &&
                             !address.Address.IsIPv6LinkLocal && !address.Address.IsIPv6Multicast &&
                             address.SuffixOrigin != SuffixOrigin.Random)
                    {
                        ipv6.Add($"{address.Address}/{address.PrefixLength}");
                    }

                    break;
            }
        }

        // Distinct plus ordinal sorting makes two reads of the same settings give equal lists,
        // whatever order Windows returned them in.
        var gateways = props.GatewayAddresses.Select(g => g.Address)
            .Where(real).Select(a => a.ToString()).Distinct().Order(StringComparer.Ordinal).ToList();
        var dns = props.DnsAddresses.Where(real).Select(a => a.ToString()).Distinct().Order(StringComparer.Ordinal).ToList();

        // An adapter without IPv4 keeps index 0 and is reported as fixed assignment, so it matches
        // a best index only if Windows reports 0.
        int index = 0;
        bool dhcp = false;
        if (n.Supports(NetworkInterfaceComponent.IPv4))
        {
            var v4 = props.GetIPv4Properties();
            index = v4.Index;
            dhcp = v4.IsDhcpEnabled;
        }

        var text = n.Name + " " + n.Description;
        bool wireless = n.NetworkInterfaceType == NetworkInterfaceType.Wireless80211;
        // Point-to-point adapters count as VPN, and so does any whose name or description contains
        // a VPN word from either list.
        bool vpn = n.NetworkInterfaceType == NetworkInterfaceType.Ppp ||
                   NetworkAdapterRuntime.VpnWords.Concat(MoreVpnWords)
                       .Any(w => text.Contains(w, StringComparison.OrdinalIgnoreCase));

        return new NetAdapterReading(
            n.Id,
            n.Name,
            index,
            n.OperationalStatus == OperationalStatus.Up,
            wireless,
            vpn,
            ipv4.Order(StringComparer.Ordinal).ToList(),
            ipv6.Order(StringComparer.Ordinal).ToList(),
            gateways,
            dns,
            dhcp);
    }

    /// <summary>
    /// The connection that carries the internet, either what Windows says (the adapter with this
    /// index wins whenever it is up and has a gateway) or a guess when it cannot be asked.
    /// </summary>
    public static NetAdapterReading? PickMain(
        IReadOnlyList<NetAdapterReading> candidates,
        int? bestIndex)
    {
        // Down adapters are never chosen, even when Windows names them as the best interface.
        var up = candidates.Where(a => a.Up).ToList();

        if (bestIndex is { } best)
        {
            // The best index wins only if that adapter also has a gateway; otherwise the
            // name-ordered guess below is used.
            var chosen = up.FirstOrDefault(a => a.Index == best && a.Gateways.Count > 0);
            if (chosen is not null)
            {
                // Otherwise, for example, with up adapters "Wi-Fi" and "Ethernet" both having
                // gateways, "Ethernet" is picked; with none having a gateway the result is null.
                return chosen;
            }
        }

        // Fallback: the first connection with a gateway, by name.
        return up.Where(a => a.Gateways.Count > 0).OrderBy(a => a.Name, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault();
    }

    /// <summary>The snapshot the watch compares; only what users care about.</summary>
    public static IReadOnlyList<SnapshotItem> BuildItems(NetSnapshot snapshot, bool ignoreWirelessAndVpn, bool onlyMain)
    {
        // Filtering happens before PickMain, so when wireless and VPN are ignored the main
        // connection can never be one of them.
        var adapters = snapshot.Adapters.Where(a => !ignoreWirelessAndVpn || (!a.Wireless && !a.Vpn)).ToList();
        var main = PickMain(adapters, snapshot.BestInterfaceIndex);

        // The default-route item always comes first; its detail is the main adapter's name, and
        // its last argument is true only when no main connection was found.
        var items = new List<SnapshotItem>
        {
            main is null
                ? new SnapshotItem("default-route", "Main connection", string.Empty, null, false, true)
                : new SnapshotItem("default-route", "Main connection", main.Name, null, false, false),
        };

        // ReferenceEquals works because PickMain returns an instance from this same list; with
        // onlyMain set and no main, no adapter items are added.
        foreach (var a in adapters.Where(a => a.Up && (!onlyMain || ReferenceEquals(a, main))))
        {
            // Keys and groups use the adapter id while labels use its name, so renaming an adapter
            // changes labels but not keys.
            var group = $"if:{a.Id}";
            items.Add(new SnapshotItem($"{a.Id}|marker", string.Empty, string.Empty, group, true, false));
            items.Add(new SnapshotItem(
                $"{a.Id}|mode", $"{a.Name}: address assignment", a.Dhcp ? "DHCP (automatic)" : "fixed", group, false, false));
            foreach (var ip in a.Ipv4)
            {
                // The address is part of the key, so a changed address appears as one removed and
                // one added entry, while the mode key holds its value in the detail and shows up
                // as changed.
                items.Add(new SnapshotItem($"{a.Id}|ip4|{ip}", $"{a.Name}: IPv4 address {ip}", string.Empty, group, false, false));
            }

            foreach (var ip in a.Ipv6)
            {
                items.Add(new SnapshotItem($"{a.Id}|ip6|{ip}", $"{a.Name}: IPv6 address {ip}", string.Empty, group, false, false));
            }

            foreach (var gw in a.Gateways)
            {
                items.Add(new SnapshotItem($"{a.Id}|gw|{gw}", $"{a.Name}: default gateway {gw}", string.Empty, group, false, false));
            }

            foreach (var dns in a.Dns)
            {
                items.Add(new SnapshotItem($"{a.Id}|dns|{dns}", $"{a.Name}: DNS server {dns}", string.Empty, group, false, false));
            }
        }

        return items;
    }

    /// <summary>
    /// What kind of setting a changed entry is about, from its key. The main connection has its own
    /// name.
    /// </summary>
    private static string Category(string key)
    {
        if (key == "default-route")
        {
            return "main connection";
        }

        var parts = key.Split('|');
        return parts.Length < 2
            ? "setting"
            : parts[1] switch
            {
                "ip4" => "IPv4 address",
                "ip6" => "IPv6 address",
                "gw" => "default gateway",
                "dns" => "DNS server",
                "mode" => "address assignment (DHCP or fixed)",
                _ => "setting",
            };
    }

    public static List<WatchEvent> Report(WatchContext ctx, SnapshotDiff diff, bool details)
    {
        // The default-route key appears in both snapshots, so only a Changed entry for it is
        // reported; adds and removes of that key are dropped.
        diff = diff with
        {
            Added = diff.Added.Where(e => e.Key != "default-route").ToList(),
            Removed = diff.Removed.Where(e => e.Key != "default-route").ToList(),
        };

        var total = diff.Added.Count + diff.Removed.Count + diff.Changed.Count;
        if (total == 0)
        {
            return [];
        }

        // Addresses only when asked; otherwise a count per kind of setting.
        var lines = new List<string>();
        if (details)
        {
            var detailed = new List<string>();
            detailed.AddRange(diff.Added.Select(a => $"New: {a.Label}"));
            detailed.AddRange(diff.Removed.Select(r => $"Gone: {r.Label}"));
            // If Item2's detail is "fixed" and Item1's is "DHCP (automatic)", the line reads
            // "Ethernet: address assignment: fixed -> DHCP (automatic)".
            detailed.AddRange(diff.Changed.Select(c => $"{c.Item1.Label}: {c.Item2.Detail} -> {c.Item1.Detail}"));
            lines.AddRange(WatchText.Capped(detailed, 15));
        }
        else
        {
            var affected = diff.Added.Select(e => (e.Key, "new"))
                .Concat(diff.Removed.Select(e => (e.Key, "gone")))
                .Concat(diff.Changed.Select(e => (e.Item1.Key, "changed")));
            // Two IPv4 addresses added and one removed give "IPv4 address: 2 new, 1 gone"; the
            // categories are sorted by name.
            foreach (var group in affected.GroupBy(k => Category(k.Key)).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                lines.Add($"{group.Key}: {string.Join(", ", group.GroupBy(k => k.Item2).Select(k => $"{k.Count()} {k.Key}"))}");
            }

            lines.Add("Turn on the addresses option to see which.");
        }

        // The short subject is used only when the single change in the diff is the main connection
        // itself.
        bool onlyMain = total == 1 && diff.Changed.Count == 1 && diff.Changed[0].Item1.Key == "default-route";
        return
        [
            WatchText.Alert(
                ctx,
                onlyMain ? "a different connection is now the main one" : $"network settings changed ({total})",
                lines),
        ];
    }
}

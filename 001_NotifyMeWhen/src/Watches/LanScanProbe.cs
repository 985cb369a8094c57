using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace NotifyMeWhen.Watches;

/// <summary>One row of the OS neighbour (ARP) table: an address and the MAC it answered from.</summary>
public sealed record NeighborEntry(IPAddress Address, string Mac);

/// <summary>One IPv4 address of this PC and its subnet mask.</summary>
public sealed record LocalSubnet(IPAddress Address, IPAddress Mask);

public sealed partial class LanScanRuntime
{
    /// <summary>
    /// The MAC in one form, lower case and colon separated, whatever separators the table used
    /// (aa-bb-cc-dd-ee-ff, aa:bb:..., aabb.ccdd.eeff). Null for text that isn't a MAC, and for the
    /// all-zero (incomplete entry), broadcast and multicast MACs, which are no device.
    /// </summary>
    public static string? NormalizeMac(string? mac)
    {
        var hex = new string((mac ?? string.Empty).Where(c => c is not (':' or '-' or '.')).ToArray()).Trim();
        if (hex.Length != 12 || !hex.All(char.IsAsciiHexDigit)) return null;
        var bytes = Convert.FromHexString(hex);
        if (bytes.All(b => b == 0) || (bytes[0] & 0x01) != 0) return null;
        return string.Join(':', bytes.Select(b => b.ToString("x2")));
    }
}

/// <summary>
/// What the LAN scan reads from this PC: the neighbour table, its own IPv4 subnets, and, when
/// the watch actively looks, one ping to each address of those subnets.
/// </summary>
public static partial class LanScanProbe
{
    /// <summary>The longest a ping sweep may run, all subnets together.</summary>
    public static readonly TimeSpan SweepBudget = TimeSpan.FromSeconds(20);

    /// <summary>Subnets larger than this many addresses (a /22) are swept only in their first part.</summary>
    public const int MaxSweepHosts = 1024;

    private const int SweepConcurrency = 32;

    // "  192.168.1.1           aa-bb-cc-dd-ee-ff     dynamic" (Windows arp -a)
    [GeneratedRegex(@"^\s*(\d{1,3}(?:\.\d{1,3}){3})\s+([0-9A-Fa-f]{2}(?:[-:][0-9A-Fa-f]{2}){5})\s", RegexOptions.None, 250)]
    private static partial Regex ArpLine();

    /// <summary>The neighbour table: /proc/net/arp where there is one, otherwise <c>arp -a</c>.</summary>
    public static IReadOnlyList<NeighborEntry> ReadNeighbors()
    {
        if (File.Exists("/proc/net/arp")) return ParseProcArp(File.ReadAllText("/proc/net/arp"));
        try
        {
            using var arp = Process.Start(new ProcessStartInfo("arp", "-a")
            {
                RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true,
            }) ?? throw new WatchCheckException("Can't read the neighbour table (arp didn't start).");
            var text = arp.StandardOutput.ReadToEnd();
            arp.WaitForExit(10_000);
            return ParseArpA(text);
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            throw new WatchCheckException("Can't read the neighbour table: " + ex.Message);
        }
    }

    /// <summary>
    /// /proc/net/arp: a header line, then "IP address  HW type  Flags  HW address  Mask  Device".
    /// Flags 0x0 is an incomplete entry, which is no device.
    /// </summary>
    public static List<NeighborEntry> ParseProcArp(string text)
    {
        var result = new List<NeighborEntry>();
        foreach (var line in text.Split('\n').Skip(1))
        {
            var cols = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            if (cols.Length < 4 || cols[2] == "0x0" || !IPAddress.TryParse(cols[0], out var ip)) continue;
            result.Add(new NeighborEntry(ip, cols[3]));
        }
        return result;
    }

    /// <summary>The lines of Windows' <c>arp -a</c> that carry an address and a MAC.</summary>
    public static List<NeighborEntry> ParseArpA(string text) =>
        text.Split('\n').Select(l => ArpLine().Match(l))
            .Where(m => m.Success && IPAddress.TryParse(m.Groups[1].Value, out _))
            .Select(m => new NeighborEntry(IPAddress.Parse(m.Groups[1].Value), m.Groups[2].Value)).ToList();

    /// <summary>The IPv4 addresses of this PC's working adapters, loopback left out.</summary>
    public static IReadOnlyList<LocalSubnet> ReadSubnets() =>
        NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .SelectMany(n => n.GetIPProperties().UnicastAddresses)
            .Where(u => u.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(u.Address))
            .Select(u => new LocalSubnet(u.Address, u.IPv4Mask)).ToList();

    /// <summary>The subnet's broadcast address: the host bits all set.</summary>
    public static IPAddress BroadcastOf(LocalSubnet subnet)
    {
        var ip = subnet.Address.GetAddressBytes();
        var mask = subnet.Mask.GetAddressBytes();
        return new IPAddress(ip.Select((b, i) => (byte)(b | ~mask[i])).ToArray());
    }

    /// <summary>
    /// Every host address of the subnet (network and broadcast left out), at most MaxSweepHosts.
    /// A /31 or /32 has none to sweep.
    /// </summary>
    public static IEnumerable<IPAddress> HostsOf(LocalSubnet subnet)
    {
        uint ip = ToUInt(subnet.Address), mask = ToUInt(subnet.Mask);
        uint network = ip & mask, size = ~mask;
        for (uint offset = 1; offset < size && offset <= MaxSweepHosts; offset++)
        {
            var host = network + offset;
            yield return new IPAddress(BitConverter.IsLittleEndian
                ? BitConverter.GetBytes(host).Reverse().ToArray() : BitConverter.GetBytes(host));
        }
    }

    private static uint ToUInt(IPAddress address)
    {
        var b = address.GetAddressBytes();
        return (uint)(b[0] << 24 | b[1] << 16 | b[2] << 8 | b[3]);
    }

    /// <summary>
    /// One ping to each host address of the subnets, a few at a time, so the neighbour table
    /// fills; stops when the budget runs out. Replies themselves are not used.
    /// </summary>
    public static async Task SweepAsync(IReadOnlyList<LocalSubnet> subnets,
        Func<IPAddress, TimeSpan, CancellationToken, Task<bool>> ping, TimeSpan budget, CancellationToken ct)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(budget);
        var mine = subnets.Select(s => s.Address).ToHashSet();
        var targets = subnets.SelectMany(HostsOf).Where(a => !mine.Contains(a)).Distinct();
        try
        {
            await Parallel.ForEachAsync(targets, new ParallelOptions { MaxDegreeOfParallelism = SweepConcurrency, CancellationToken = cts.Token },
                async (address, token) => await ping(address, TimeSpan.FromMilliseconds(500), token));
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // The budget ran out: what was pinged so far has already reached the table.
        }
    }

    /// <summary>One ping; any failure is just no reply.</summary>
    public static async Task<bool> PingAsync(IPAddress address, TimeSpan timeout, CancellationToken ct)
    {
        using var ping = new Ping();
        try { return (await ping.SendPingAsync(address, timeout, cancellationToken: ct)).Status == IPStatus.Success; }
        catch (PingException) { return false; }
    }

    /// <summary>The device's DNS name by reverse lookup, or null when it has none.</summary>
    public static async Task<string?> LookUpNameAsync(IPAddress address, CancellationToken ct)
    {
        try
        {
            var entry = await Dns.GetHostEntryAsync(address.ToString(), ct);
            return entry.HostName != address.ToString() ? entry.HostName : null;
        }
        catch (SocketException) { return null; }
    }
}

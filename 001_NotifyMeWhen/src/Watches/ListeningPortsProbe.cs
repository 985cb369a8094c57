using System.Diagnostics;
using System.Runtime.InteropServices;

namespace NotifyMeWhen.Watches;

/// <summary>
/// Which TCP ports this PC is listening on, via the Win32 GetExtendedTcpTable tables.
/// </summary>
public static class ListeningPortsProbe
{
    private const int Af4 = 2;
    private const int Af6 = 23;
    private const int TcpTableOwnerPidListener = 3;

    /// An IPv4 row is six 32-bit fields: state, local address, local port, remote
    /// address, remote port, owning PID.
    private const int Row4 = 6 * 4;

    /// An IPv6 row is the 16-byte local address, scope id and port, the same three
    /// for the remote end, then state and owning PID.
    private const int Row6 = 16 + 4 + 4 + 16 + 4 + 4 + 4 + 4;

    [DllImport("iphlpapi.dll")]
    private static extern uint GetExtendedTcpTable(
        nint table, ref int size, [MarshalAs(UnmanagedType.Bool)] bool order,
        int family, int tableClass, uint reserved);

    /// <summary>Listening ports, one entry per port, names joined if several
    /// processes share it. Checksum "tcp/{port}".</summary>
    public static IReadOnlyList<SnapshotItem> Read(bool networkOnly, bool ignoreHigh)
    {
        var listeners = new List<Listener>();
        // Only the IPv4 table is required; if it can't be read after the retries the check fails
        // instead of reporting every port as closed.
        var v4 = ReadTable(Af4) ?? throw new WatchCheckException(
            "Windows wouldn't list the listening ports.");
        if (v4.Length >= 4)
        {
            var count = BitConverter.ToUInt32(v4, 0);
            // Stops at the stated count or at the last whole row in the buffer, whichever comes
            // first, so a count larger than the copied bytes never reads past the end.
            for (var i = 0; i < count && 4 + ((i + 1) * Row4) <= v4.Length; i++)
            {
                var row = 4 + (i * Row4);
                var address = BitConverter.ToUInt32(v4, row + 4);
                listeners.Add(new Listener(
                    Port(BitConverter.ToUInt32(v4, row + 8)),
                    address != 0x0100007Fu,
                    (int)BitConverter.ToUInt32(v4, row + 20)));
            }
        }
        // A missing IPv6 table is treated as having no IPv6 listeners, so the IPv4 results still
        // get reported.
        var v6 = ReadTable(Af6) ?? [];
        if (v6.Length >= 4)
        {
            var count = BitConverter.ToUInt32(v6, 0);
            for (var i = 0; i < count && 4 + ((i + 1) * Row6) <= v6.Length; i++)
            {
                var row = 4 + (i * Row6);
                var local = v6.Skip(row).Take(15);
                // ::1 is fifteen zero bytes followed by 1.
                var loopback = local.All(b => b == 0) && v6[row + 15] == 1;
                listeners.Add(new Listener(
                    Port(BitConverter.ToUInt32(v6, row + 20)),
                    !loopback,
                    (int)BitConverter.ToUInt32(v6, row + 52)));
            }
        }
        // Two rows with the same port collapse into one item, so IPv4 and IPv6 listeners on one
        // port report once.
        return Summarize(listeners, networkOnly, ignoreHigh, ProcessName);
    }

    /// <summary>The table stores ports big-endian in the low two bytes.</summary>
    private static int Port(uint raw) => (int)((raw & 0xFF) << 8 | (raw >> 8) & 0xFF);

    public static IReadOnlyList<SnapshotItem> Summarize(
        IEnumerable<Listener> listeners, bool networkOnly, bool ignoreHigh,
        Func<int, string> processName) =>
        listeners
            .Where(l => !networkOnly || l.NetworkReachable)
            .Where(l => !ignoreHigh || l.Port < 49152)
            .GroupBy(l => l.Port)
            .Select(g => new SnapshotItem($"tcp/{g.Key}", $"TCP port {g.Key}",
                string.Join(", ", g.Select(l => processName(l.Pid)).Distinct().OrderBy(n => n))))
            .ToList();

    private static string ProcessName(int pid)
    {
        // PIDs 0 and 4 are named here because they have no ordinary process name to look up.
        if (pid == 0) return "System Idle";
        if (pid == 4) return "System";
        try { return Process.GetProcessById(pid).ProcessName; }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException) { return $"pid {pid}"; }
    }

    /// <summary>The table grows while we hold it, hence the retry.</summary>
    private static byte[]? ReadTable(int family)
    {
        var size = 0;
        var result = GetExtendedTcpTable(0, ref size, false, family, TcpTableOwnerPidListener, 0);
        // 122 means the buffer was too small. Each retry uses the size Windows just reported,
        // because new listeners can appear between calls.
        for (var attempt = 0; attempt < 5 && result == 122u; attempt++)
        {
            // The extra 256 bytes leave room for a few rows added before the next call.
            var buffer = Marshal.AllocHGlobal(size + 256);
            try
            {
                var sz = size + 256;
                result = GetExtendedTcpTable(buffer, ref sz, false, family, TcpTableOwnerPidListener, 0);
                if (result == 0)
                {
                    var bytes = new byte[sz];
                    Marshal.Copy(buffer, bytes, 0, sz);
                    return bytes;
                }
                size = sz;
            }
            finally { Marshal.FreeHGlobal(buffer); }
        }
        // Still too small after five tries, or another error: the caller decides whether that is
        // fatal.
        return null;
    }

    public sealed record Listener(int Port, bool NetworkReachable, int Pid);
}

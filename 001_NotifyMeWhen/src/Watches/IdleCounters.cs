using System.Globalization;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;

namespace NotifyMeWhen.Watches;

/// <summary>Reads the machine's own counters for the idle watch: CPU time not spent idle, network bytes, disk bytes,
/// and whether anybody is signed in. Nothing for any of it but Windows', so a reading can fail.</summary>
public static class IdleCounters
{
    [StructLayout(LayoutKind.Sequential)]
    private struct FileTime { public uint Low, High; public readonly ulong Value => ((ulong)High << 32) | Low; }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetSystemTimes(out FileTime idle, out FileTime kernel, out FileTime user);

    private const int WtsUserName = 5;
    private const int MaxSessions = 4096;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WtsSessionInfo { public int SessionId; public nint WinStationName; public int State; }

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSEnumerateSessionsW(nint server, int reserved, int version, out nint sessions, out int count);

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSQuerySessionInformationW(nint server, int sessionId, int infoClass, out nint buffer, out int bytes);

    [DllImport("wtsapi32.dll")]
    private static extern void WTSFreeMemory(nint memory);

    public static IdleSample Read()
    {
        // The three values accumulate since start-up in 100-nanosecond units, so only the
        // difference between two readings means anything.
        if (!GetSystemTimes(out var idle, out var kernel, out var user))
            throw new InvalidOperationException("Windows would not report CPU use.");
        // KernelTime includes IdleTime, so kernel - idle is the same as user + privileged-kernel. A tick between the
        // kernel and user reads can make idle briefly larger; that is clamped on the reading rather than trusted.
        var total = kernel.Value + user.Value;
        // Busy is total less idle, with idle held to the total so the subtraction cannot wrap
        // around.
        return new IdleSample(total - Math.Min(idle.Value, total), total, NetworkBytes(), DiskBytes(), SignedInSessions());
    }

    private static ulong NetworkBytes()
    {
        ulong bytes = 0;
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            // Loopback and tunnels carry the host's own chatter, which runs even on a machine nobody touches.
            if (nic.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel) continue;
            try
            {
                var s = nic.GetIPStatistics();
                // Negative counts are held at zero so the cast to ulong cannot turn them into huge
                // values.
                bytes += (ulong)Math.Max(0L, s.BytesReceived) + (ulong)Math.Max(0L, s.BytesSent);
            }
            catch (Exception ex) when (ex is NetworkInformationException or PlatformNotSupportedException) { }
        }
        return bytes;
    }

    // One disk read in flight at a time: WMI's query call cannot be cancelled, so a stalled one outliving its
    // timeout would otherwise stack up a thread per check.
    private static readonly object DiskGate = new();
    private static Task<ulong?>? _diskRead;

    /// <summary>Starts a read only when there is none or the last one finished, caps how long the check waits, and
    /// treats an abandoned read as unavailable.</summary>
    public static ulong? Bounded(Func<ulong?> read, TimeSpan limit)
    {
        Task<ulong?> task;
        lock (DiskGate)
        {
            // A read that is still running is shared by every caller rather than started again, so
            // only one thread waits on WMI.
            if (_diskRead == null || _diskRead.IsCompleted) _diskRead = Task.Run(read);
            task = _diskRead;
        }
        // A timeout or a failed read gives null, which makes disk activity untestable for that
        // check rather than zero.
        try { return task.Wait(limit) ? task.Result : null; } catch (AggregateException) { return null; }
    }

    /// <summary>Every disk's bytes pooled, from the physical disks' _Total instance. Null if that instance is not
    /// there, which makes disk activity untestable.</summary>
    private static ulong? DiskBytes() => Bounded(DiskBytesUnbounded, TimeSpan.FromSeconds(20));

    private static ulong? DiskBytesUnbounded()
    {
        try
        {
            var rows = Wmi.Query("root\\cimv2",
                "SELECT DiskBytesPersec FROM Win32_PerfRawData_PerfDisk_PhysicalDisk WHERE Name = '_Total'",
                new[] { "DiskBytesPersec" });
            return rows.Count > 0 && rows[0]["DiskBytesPersec"] is { } v
                ? Convert.ToUInt64(v, CultureInfo.InvariantCulture) : null;
        }
        // Not every Windows edition ships this provider; a failed read leaves disk activity untestable.
        catch (Exception ex) when (ex is COMException or Wmi.NamespaceMissingException or InvalidOperationException
            or FormatException or InvalidCastException or OverflowException)
        { return null; }
    }

    /// <summary>How many sessions somebody is signed into. Session 0 is the services; the rest need a real
    /// user name, so a session that is listed but between logins is not counted. Disconnected sessions count: a
    /// Remote Desktop session somebody left signed in is somebody's.</summary>
    public static int SignedInSessions()
    {
        if (!WTSEnumerateSessionsW(nint.Zero, 0, 1, out var list, out var count))
            throw new InvalidOperationException("Windows would not list the sessions.");
        try
        {
            var size = Marshal.SizeOf<WtsSessionInfo>();
            int signedIn = 0;
            // The count is capped so a bad count cannot walk the loop past the end of the list.
            for (int i = 0; i < Math.Min(count, MaxSessions); i++)
            {
                var s = Marshal.PtrToStructure<WtsSessionInfo>(list + i * size);
                if (s.SessionId == 0 || s.State is not (0 or 1 or 3 or 4)) continue; // Active, connected, shadowing, disconnected
                // A session whose user name cannot be read is not counted.
                if (WTSQuerySessionInformationW(nint.Zero, s.SessionId, WtsUserName, out var user, out var bytes))
                {
                    // The buffer is always freed, even when the name turns out to be empty.
                    try { if (bytes > 2 && !string.IsNullOrWhiteSpace(Marshal.PtrToStringUni(user))) signedIn++; }
                    finally { WTSFreeMemory(user); }
                }
            }
            return signedIn;
        }
        finally { WTSFreeMemory(list); }
    }
}

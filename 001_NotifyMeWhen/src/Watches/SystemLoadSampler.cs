using System.Runtime.InteropServices;

namespace NotifyMeWhen.Watches;

/// <summary>
/// Whole PC CPU / memory and the three biggest consumers, over the Windows system calls
/// (no PerformanceCounter). CPU is measured between calls, so each watch keeps its own sampler.
/// </summary>
public sealed class SystemLoadSampler : ISystemLoadSampler
{
    private ulong _lastIdle, _lastTotal;
    private bool _haveLast;

    [StructLayout(LayoutKind.Sequential)]
    private struct FileTime
    {
        public uint Low, High;
        public readonly ulong Value => ((ulong)High << 32) | Low;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetSystemTimes(out FileTime idle, out FileTime kernel, out FileTime user);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    private struct MemoryStatus
    {
        public uint Length, MemoryLoad;
        public ulong TotalPhys, AvailPhys, TotalPageFile, AvailPageFile, TotalVirtual, AvailVirtual, AvailExtendedVirtual;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatus status);

    public double? CpuPercent()
    {
        if (!GetSystemTimes(out var idle, out var kernel, out var user)) throw new InvalidOperationException("Windows would not report CPU use.");
        // Kernel time already contains idle time, so kernel plus user is the whole elapsed time;
        // busy is total minus idle.
        var total = kernel.Value + user.Value;   // kernel includes idle
        var idleTicks = idle.Value;
        // The first call only records a baseline and returns null, because usage is a difference
        // between two readings.
        if (!_haveLast) { _lastIdle = idleTicks; _lastTotal = total; _haveLast = true; return null; }
        var deltaTotal = total - _lastTotal;
        var deltaIdle = idleTicks - _lastIdle;
        _lastIdle = idleTicks; _lastTotal = total;
        // Example: 1000 total ticks with 250 idle gives 75. A zero delta means no time passed,
        // which reports 0 and avoids dividing by zero.
        return deltaTotal == 0 ? 0 : Math.Clamp((deltaTotal - deltaIdle) * 100.0 / deltaTotal, 0, 100);
    }

    public double MemoryPercent()
    {
        // GlobalMemoryStatusEx requires Length to hold the struct size before the call, otherwise
        // it fails.
        var status = new MemoryStatus { Length = (uint)Marshal.SizeOf<MemoryStatus>() };
        if (!GlobalMemoryStatusEx(ref status)) throw new InvalidOperationException("Windows would not report memory use.");
        return status.MemoryLoad;
    }

    public async Task<IReadOnlyList<string>> TopProcessesAsync(bool byCpu, CancellationToken ct)
    {
        // CPU needs two snapshots; memory is instantaneous, so we only take a second
        // snapshot for CPU.
        var first = Snapshot();
        if (byCpu) await Task.Delay(TimeSpan.FromSeconds(1), ct);
        var second = byCpu ? Snapshot() : first;

        // A process that was not in the first snapshot counts as zero CPU. Processes are
        // summed per image name, so many instances of one program show as one entry.
        var usage = second
            .Select(kv =>
            {
                // Per-process CPU is the growth in processor seconds across the one-second wait;
                // memory is the working set in MB (bytes / 1048576).
                var delta = byCpu
                    ? kv.Value.Cpu - (first.TryGetValue(kv.Key, out var before) ? before.Cpu : kv.Value.Cpu)
                    : kv.Value.Memory / 1048576.0;
                return (kv.Value.Name, delta);
            })
            .GroupBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
            .Select(g => (Name: g.Key, Delta: g.Sum(p => p.delta)))
            .OrderByDescending(p => p.Delta)
            .Take(3)
            .Select(p => byCpu ? p.Name : $"{p.Name} ({p.Delta:N0} MB)")
            .ToList();
        return usage;
    }

    private static Dictionary<int, (string Name, double Cpu, long Memory)> Snapshot()
    {
        // Total CPU seconds and working set per process, read at the same instant. Processes
        // that exit or can't be read are skipped.
        var result = new Dictionary<int, (string Name, double Cpu, long Memory)>();
        foreach (var process in System.Diagnostics.Process.GetProcesses())
        {
            using (process)
            {
                try
                {
                    // Process id 0 is skipped.
                    if (process.Id == 0) continue;
                    result[process.Id] = (process.ProcessName, process.TotalProcessorTime.TotalSeconds, process.WorkingSet64);
                }
                catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception or NotSupportedException) { }
            }
        }
        return result;
    }
}

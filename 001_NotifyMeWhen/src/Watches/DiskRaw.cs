namespace NotifyMeWhen.Watches;

/// <summary>
/// A snapshot of a <c>LogicalDisk</c> performance-counter instance's raw, cumulative counters:
/// <c>Avg. Disk sec/Read</c> is (<see cref="ReadTicks"/>/<see cref="Frequency"/>) /
/// <see cref="ReadOps"/>, and likewise for write, together with the disk queue length.
/// </summary>
public sealed record DiskRaw(ulong ReadTicks, ulong ReadOps, ulong WriteTicks, ulong WriteOps,
    ulong Frequency, long QueueLength);

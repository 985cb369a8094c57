namespace NotifyMeWhen.Watches;

/// <summary>The machine's commit charge and its limit, in bytes.</summary>
public sealed record CommitReading(long CommitBytes, long LimitBytes);

/// <summary>How much of the pagefile is used and how large it is, in MB.</summary>
public sealed record PageFileReading(long UsedMb, long SizeMb);

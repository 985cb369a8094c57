namespace NotifyMeWhen.Watches;

/// <summary>One running copy of a program: its process id and, when Windows says, its start time.</summary>
public sealed record ProcessInstance(int Id, DateTimeOffset? Started);

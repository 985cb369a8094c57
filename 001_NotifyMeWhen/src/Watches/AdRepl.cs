namespace NotifyMeWhen.Watches;

/// <summary>One inbound replication partnership for one naming context, as WMI or repadmin.exe reports it.</summary>
/// <param name="Ignored">The source is a deleted domain controller, whose link no longer matters.</param>
public sealed record AdReplLink(string Destination, string Source, string NamingContext, long Failures,
    DateTimeOffset? LastSuccess, long LastResult, bool Ignored);

/// <summary>One read of the replication state: where it came from, the links, and how many DCs didn't answer.</summary>
public sealed record AdReplReading(string Via, List<AdReplLink> Links, int Unreachable);

/// <summary>One pair of domain controllers whose replication is failing or too old.</summary>
public sealed record AdReplProblem(string Destination, string Source, long Failures, long LastResult,
    TimeSpan? SinceSuccess, bool TooManyFailures, bool TooOld);

using System.Collections.Generic;

namespace NotifyMeWhen.Watches;

/// <summary>One stored record of a name: its fingerprint and its text.</summary>
public sealed record DnsStoredRecord(string Hash, string Text);

/// <summary>What is stored per name: the last records and how many checks in a row the
/// name has been missing.</summary>
public sealed record DnsStoredName(List<DnsStoredRecord> Records, int Missing);

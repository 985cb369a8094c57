/*
 * Pairs a DnsStatus with a read-only list of record strings.
 */
namespace NotifyMeWhen.Watches;

public sealed record DnsAnswer(DnsStatus Status, IReadOnlyList<string> Records);

/*
 * Immutable result of evaluating one ping: transition, failure counts, timestamps, last error.
 */
namespace NotifyMeWhen.Monitoring;

public sealed record PingEvaluation(
    PingTransition Transition,
    int FailuresInWindow,
    DateTimeOffset? FirstFailureAt,
    DateTimeOffset? DownSince,
    string? LastError);

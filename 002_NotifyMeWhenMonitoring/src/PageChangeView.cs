using System;

namespace NotifyMeWhen.Monitoring;

/// <summary>One detected change on a page monitor: when, what the AI summary said it was, and
/// the relevant before/after slice of the page.</summary>
public sealed record PageChangeView(
    long Id,
    DateTimeOffset DetectedUtc,
    string Summary,
    string OldExcerpt,
    string NewExcerpt);

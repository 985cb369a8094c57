using System;
using System.Collections.Generic;

namespace NotifyMeWhen.Monitoring;

/// <summary>One scheduled run of a named export report, with how each of its sends went.</summary>
public sealed record ReportRunView(
    string Id,
    DateTimeOffset OccurrenceUtc,
    DateTimeOffset StartedUtc,
    DateTimeOffset? EndedUtc,
    int Rows,
    int Columns,
    long FileBytes,
    string? FileName,
    string Outcome,
    string? Error,
    List<ReportDeliveryView> Deliveries);

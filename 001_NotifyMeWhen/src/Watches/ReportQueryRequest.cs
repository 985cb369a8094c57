using System.Collections.Generic;

namespace NotifyMeWhen.Watches
{
    /// <summary>What the service runs for a report's data source (a query-backed submission).</summary>
    public sealed record ReportQueryRequest(
        string ServerConfig,
        string? Database,
        string Sql,
        IReadOnlyList<ReportParameter> Parameters,
        int TimeoutSeconds,
        int MaxRows,
        bool ReadOnlyIntent);
}

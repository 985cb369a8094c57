using System.Text.Encodings.Web;
using System.Text.Unicode;
using System.Text.Json;
using System.Data;
using NotifyMeWhen.Monitoring;

namespace NotifyMeWhen.Watches;

/// <summary>
/// The services a report watch's run uses, exposed as swappable delegates and interfaces
/// rather than statics. A test can build a <see cref="ReportServices"/> with the query, e-mail,
/// upload or run log it wants, a fixed clock or time zone, and a folder of its own for the
/// report files; <see cref="Default"/> holds the real ones.
/// </summary>
public sealed class ReportServices
{
    /// <summary>
    /// Runs the report's SQL (<see cref="WatchSql.ReportQueryAsync"/> by default).
    /// </summary>
    public Func<ReportQueryRequest, CancellationToken, Task<DataTable>> Query { get; init; } = WatchSql.ReportQueryAsync;

    /// <summary>The delivery settings a run goes out with, secrets unsealed.</summary>
    public Func<DeliverySettings> LoadSettings { get; init; } = () => DeliverySettingsStore.Default.LoadForRuntime();

    /// <summary>Sends a report by e-mail. <see cref="SmtpReportSender"/> by default.</summary>
    public IReportEmailSender Email { get; init; } = new SmtpReportSender();

    /// <summary>Posts a report's notice and file links to a chat channel.</summary>
    public IWebhookPoster Webhooks { get; init; } = WebhookPoster.Shared;

    /// <summary>Uploads a report file to OneDrive/SharePoint. <see cref="GraphReportUploader"/> by default.</summary>
    public IReportUploader Upload { get; init; } = new GraphReportUploader();

    /// <summary>The log of report runs - the <c>ReportRuns</c> table.</summary>
    public IReportRunLog RunLog { get; init; } = new SqliteReportRunLog();

    /// <summary>The report files' folder - <c>ProgramDataPath\ReportFiles</c> by default.</summary>
    public Func<string> FileRoot { get; init; }
        = () => System.IO.Path.Combine(Settings.x.ProgramDataPath, "ReportFiles");

    /// <summary>The zone the occurrences are reckoned in - the machine's by default.</summary>
    public TimeZoneInfo TimeZone { get; init; } = TimeZoneInfo.Local;

    /// <summary>The clock the retention runs against — UTC now by default.</summary>
    public Func<DateTimeOffset> Clock { get; init; } = () => DateTimeOffset.UtcNow;

    /// <summary>
    /// One shared instance whose defaults are built once, so its sender, uploader and run log are
    /// shared by every run that uses Default.
    /// </summary>
    public static ReportServices Default { get; } = new();
}

using System.Net.Mail;
using System.Net.NetworkInformation;
using Microsoft.AspNetCore.Http.Extensions;
using System.Net.Sockets;
using System.Diagnostics.Eventing.Reader;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using System.Text.Json;
using System.Text.Json.Nodes;
using NotifyMeWhen.Monitoring;

namespace NotifyMeWhen.Watches;

/// <summary>
/// One kind of watch. The service never names a concrete class -- it iterates
/// WatchTypeRegistry.All generically -- so a new kind of watch is just a new
/// IWatchType with its fields, and gets an endpoint entry and a settings form
/// without any service work.
/// </summary>
public interface IWatchType
{
    /// <summary>The stable type key the UI and API send back.</summary>
    string Type { get; }

    /// <summary>Static description; Fields drives the generic settings form.</summary>
    WatchTypeInfo GetInfo();

    /// <summary>Null when the config is usable, otherwise a user-facing message.</summary>
    string? Validate(WatchConfig config);

    /// <summary>Creates the runtime that performs this watch's checks.</summary>
    IWatchRuntime CreateRuntime(WatchConfig config);
}

/// <summary>
/// A watch type that can bring settings stored by an earlier version up to
/// the current shape.
/// </summary>
public interface IUpgradesStoredSettings
{
    /// <summary>
    /// Gets a config whose Type is already the canonical key, and returns the config to normalize
    /// and validate.
    /// </summary>
    WatchConfig Upgrade(WatchConfig config);
}

/// <summary>
/// The part of a watch that performs its checks.
/// </summary>
public interface IWatchRuntime
{
    /// <summary>Check once.</summary>
    Task<WatchCheckResult> CheckAsync(WatchContext context, DateTimeOffset now, CancellationToken ct);
}

/// <summary>
/// A watch whose check is inherently slow declares how long it may run.
/// </summary>
public interface ILongRunningWatchRuntime
{
    /// <summary>
    /// Lets a slow check declare its own time limit; runtimes without this interface don't declare
    /// one.
    /// </summary>
    TimeSpan CheckTimeout { get; }
}

/// <summary>
/// Where watch memory lives.
/// </summary>
public interface IWatchStateStore
{
    string? Get(string key);
    void Set(string key, string value);
}

/// <summary>
/// maxRows caps how many rows a single directory search returns.
/// </summary>
public delegate AdRows AdSearch(string domainController, string filter, string[] attributes, int maxRows);

/// <summary>
/// maxFiles and budget cap a scan by file count and elapsed time; ct lets the caller stop it early.
/// </summary>
public delegate FolderScan FolderScanner(
    string folder,
    DateTime cutoffUtc,
    IReadOnlySet<string> ransomExtensions,
    int maxFiles,
    TimeSpan budget,
    CancellationToken ct);

public interface IChangeSummarizer
{
    Task<string> SummarizeAsync(string oldExcerpt, string newExcerpt, CancellationToken ct);
}

public interface IHardwareProbe
{
    IReadOnlyList<string> DisksPredictingFailure();
    BatteryReading Battery();
    double? TemperatureC();
    IReadOnlyList<(string Drive, bool Protected)> BitLocker();
}

public interface IHyperVProbe
{
    IReadOnlyList<VmInfo> Vms();
    IReadOnlyList<VmCheckpoint> Checkpoints();
}

public interface IMailSender
{
    Task<MailSendOutcome> SendAsync(
        string watchId, string recipient, string subject, string html, DateTimeOffset now, CancellationToken ct);
}

public interface IPageChangeHistory
{
    /// <summary>
    /// keep is how many change entries to retain for the watch when a new one is added.
    /// </summary>
    void Add(string watchId, DateTimeOffset detectedUtc, string summary, string oldExcerpt, string newExcerpt, int keep);
    List<PageChangeView> Recent(string watchId, int max);
    int DeleteAll(string watchId);
}

public interface IReportRunLog
{
    /// <summary>
    /// Keyed by scheduled occurrence time, so the same occurrence isn't run twice.
    /// </summary>
    bool HasRunFor(string watchId, DateTimeOffset occurrenceUtc);
    void Save(ReportRunRecord run);
    ReportRunRecord? Latest(string watchId);
    List<ReportRunRecord> WithPendingDeliveries(string watchId);
    List<ReportRunRecord> Recent(string watchId, int max);
    /// <summary>
    /// Returns the records that were removed, so their deliveries or files can be cleaned up.
    /// </summary>
    List<ReportRunRecord> Prune(string watchId, int keep);
    List<ReportRunRecord> DeleteAll(string watchId);
}

public interface ISystemLoadSampler
{
    double? CpuPercent();
    double MemoryPercent();
    Task<IReadOnlyList<string>> TopProcessesAsync(bool byCpu, CancellationToken ct);
}

public interface IWebhookPoster
{
    Task PostAsync(WebhookKind kind, string url, string json, CancellationToken ct);
}

public interface IWindowsHealthProbe
{
    bool RebootPending();
    IReadOnlyList<UpdateHistoryEntry> UpdateHistory();
    DefenderStatus Defender();
}

public enum DiffOp
{
    Same,
    Removed,
    Added
}

/// <summary>
/// Values are the numeric record-type codes from the DNS standard, held in a ushort to match the
/// 16-bit wire field.
/// </summary>
public enum DnsRecordType : ushort
{
    A = 1,
    NS = 2,
    CNAME = 5,
    SOA = 6,
    MX = 15,
    TXT = 16,
    AAAA = 28
}

/// <summary>
/// NameError means the name doesn't exist, as opposed to a lookup that failed.
/// </summary>
public enum DnsStatus
{
    Found,
    NameError
}

public enum MailSendOutcome
{
    Queued,
    Throttled,
    Failed
}

public enum SnmpKind
{
    Integer,
    Counter32,
    Gauge32,
    TimeTicks,
    Counter64,
    OctetString,
    ObjectId,
    IpAddress,
    Opaque,
    Null,
    /// <summary>
    /// Missing is not an SNMP wire type; it stands for a value the agent didn't return.
    /// </summary>
    Missing
}

public enum SnmpOp
{
    Eq,
    Ne,
    Lt,
    Gt,
    Le,
    Ge,
    /// <summary>
    /// Changed compares a value with the previous reading instead of a fixed threshold.
    /// </summary>
    Changed
}

/*
 * Reports print queues on this machine that have stuck or failing jobs. The runtime reads every
 * queued job, through WMI unless a reader is injected, and keeps only printers whose name contains
 * the configured text. A job counts as stuck when it has waited longer than the limit or its
 * status holds an error word. Stuck jobs are tracked as "Printer|JobId" keys in a problem set.
 * Newly flagged keys produce an alert email, and an all-clear produces one recovery email; other
 * checks only report status.
 */
using NotifyMeWhen.Monitoring;

namespace NotifyMeWhen.Watches;

/// <summary>
/// Email when print jobs sit in a queue for too long, or the queue reports an error (paper out,
/// offline, jammed). It reads the print queues of this PC through WMI. The job list is taken
/// through an injected reader so the watch is testable apart from WMI.
/// </summary>
public sealed class PrinterWatchType : IWatchType
{
    public string Type => "printer";

    public WatchTypeInfo GetInfo() => new(
        Type,
        "Printer queue stuck",
        "Email when print jobs sit in a print queue for too long, or a queued job reports an error (paper out, offline, jammed).",
        DefaultCheckSeconds: 120, MinCheckSeconds: WatchTypeInfo.MinimumIntervalSeconds,
        DefaultTimeoutSeconds: 15,
        Fields: new List<WatchField>
        {
            new("Printer", "Only printers whose name contains (optional)", Required: false, Hint: "Leave empty to watch every printer on this PC."),
            new("StuckMinutes", "Alert when a job has waited longer than (minutes)", "Number", Default: "15", Min: 1, Max: 100000, Required: true),
            new("IncludeDetails", "Include printer names in the email", "Bool", Default: "true", Required: false,
                Hint: "Printer names leave this PC through the SOLMEVIO email relay."),
            new("IncludeDocuments", "Include document names in the email", "Bool", Default: "false", Required: false,
                Hint: "Document names can name patients or customers and leave this PC through the SOLMEVIO email relay."),
        },
        Notice: "Works on the print queues of the PC the service runs on, which is the print server when this is "
            + "one. Printing from a workstation to a shared printer queues on the server.");

    /// <summary>
    /// No settings are rejected. An empty Printer filter means every printer.
    /// </summary>
    public string? Validate(WatchConfig config) => null;

    public IWatchRuntime CreateRuntime(WatchConfig config) => new PrinterRuntime(config);
}

/// <summary>One queued print job, as the WMI reader sees it.</summary>
public sealed record PrintJobInfo(string Printer, int JobId, string Document, DateTime? SubmittedUtc, string Status);

/// <summary>
/// Raises one alert per set of offending jobs, listing them, and says once when the queues are
/// clear. The job list comes in through an injected reader so this is testable apart from WMI.
/// </summary>
public sealed class PrinterRuntime : IWatchRuntime
{
    private readonly string _printer;
    private readonly TimeSpan _stuck;
    private readonly bool _names;
    private readonly bool _documents;
    private readonly ProblemSet _problems = new();
    private readonly Func<IReadOnlyList<PrintJobInfo>> _read;

    public PrinterRuntime(WatchConfig config, Func<IReadOnlyList<PrintJobInfo>>? read = null)
    {
        var s = new WatchSettings(config);
        _printer = s.Str("Printer");
        // The limit is clamped to the field's 1 to 100000 minute range.
        _stuck = TimeSpan.FromMinutes(Math.Clamp(s.Int("StuckMinutes", 15), 1, 100000));
        _names = s.Bool("IncludeDetails", true);
        _documents = s.Bool("IncludeDocuments", false);
        _read = read ?? ReadJobs;
    }

    /// <summary>Every job in every queue, straight from WMI.</summary>
    internal static IReadOnlyList<PrintJobInfo> ReadJobs()
    {
        var rows = Wmi.Query(@"root\cimv2",
            "SELECT Name, JobId, Document, TimeSubmitted, JobStatus, Status FROM Win32_PrintJob",
            ["Name", "JobId", "Document", "TimeSubmitted", "JobStatus", "Status"]);
        return rows.Select(r =>
        {
            // Win32_PrintJob's Name is "Printer, JobId".
            string printer = Convert.ToString(r["Name"], System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;
            int comma = printer.LastIndexOf(',');
            // Cutting at the last comma keeps commas that belong to the printer name. The comma >
            // 0 test stops a name starting with a comma from becoming empty.
            if (comma > 0) printer = printer[..comma];
            // The two status fields are joined with a space. Trim removes the stray space when
            // either field is empty.
            string status = Convert.ToString(r["JobStatus"], System.Globalization.CultureInfo.InvariantCulture) + " "
                + Convert.ToString(r["Status"], System.Globalization.CultureInfo.InvariantCulture);
            // A missing JobId becomes 0.
            return new PrintJobInfo(printer, r["JobId"] == null ? 0 : Convert.ToInt32(r["JobId"], System.Globalization.CultureInfo.InvariantCulture),
                Convert.ToString(r["Document"], System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty,
                Wmi.ParseDate(r["TimeSubmitted"]), status.Trim());
        }).ToList();
    }

    /// <summary>
    /// This is a case-insensitive substring match, so a status such as "Paper Out" matches "paper".
    /// </summary>
    private static bool ReportsError(string status)
        => new[] { "error", "offline", "paper", "jam", "user intervention", "blocked" }
           .Any(w => status.Contains(w, StringComparison.OrdinalIgnoreCase));

    public Task<WatchCheckResult> CheckAsync(WatchContext ctx, DateTimeOffset now, CancellationToken ct)
    {
        IReadOnlyList<PrintJobInfo> jobs;
        // Only these two exception types become error results; any other exception thrown by the
        // reader escapes the check.
        try { jobs = _read(); }
        catch (Wmi.NamespaceMissingException ex) { return Task.FromResult(WatchCheckResult.Error(ex.Message)); }
        catch (System.Runtime.InteropServices.COMException ex)
        { return Task.FromResult(WatchCheckResult.Error("Couldn't read the print queues: " + WatchText.Clip(ex.Message))); }

        jobs = jobs.Where(j => _printer.Length == 0 || j.Printer.Contains(_printer, StringComparison.OrdinalIgnoreCase)).ToList();

        // A job with no submit time can only be flagged by its status. For example, with a 15
        // minute limit, a job submitted 20 minutes ago is stuck whatever its status says.
        var stuck = jobs.Where(j => (j.SubmittedUtc is { } s && now.UtcDateTime - s > _stuck) || ReportsError(j.Status)).ToList();

        var change = _problems.Update(stuck.Select(j => $"{j.Printer}|{j.JobId}"));

        string summary = jobs.Count == 0 ? "No print jobs." : $"{jobs.Count} job(s) queued; {stuck.Count} stuck";
        if (change.New.Count > 0)
        {
            // Only the newly flagged jobs are listed, so jobs already reported are not repeated in
            // later emails.
            var flagged = stuck.Where(j => change.New.Contains($"{j.Printer}|{j.JobId}", StringComparer.OrdinalIgnoreCase)).ToList();
            var lines = new List<string> { "Limit: " + WatchText.Duration(_stuck) };
            // With both privacy options off, the email holds only the limit line and no job lines.
            if (_names || _documents)
                lines.AddRange(WatchText.Capped(flagged.Select(j =>
                {
                    string age = j.SubmittedUtc is { } s ? WatchText.Duration(now.UtcDateTime - s) : "unknown time";
                    // When printer names are off but document names are on, each line says "a
                    // printer" instead of the name.
                    string who = _names ? j.Printer : "a printer";
                    string what = _documents ? " \"" + WatchText.Clip(j.Document, 60) + "\"" : "";
                    return $"{who}: job {j.JobId}{what} waiting {age}{(ReportsError(j.Status) ? " (" + WatchText.Clip(j.Status, 60) + ")" : "")}";
                }).ToList()));
            return Task.FromResult(WatchCheckResult.Alert(summary, new() { WatchText.Alert(ctx, $"{flagged.Count} print job(s) are stuck", lines) }));
        }
        if (change.AllClear)
            return Task.FromResult(WatchCheckResult.Ok(summary, new() { WatchText.Alert(ctx, "the print queues are moving again", null) }));
        // While stuck jobs remain and no new ones appear, the check reports Alert without sending
        // another email.
        return Task.FromResult(stuck.Count > 0 ? WatchCheckResult.Alert(summary) : WatchCheckResult.Ok(summary));
    }
}

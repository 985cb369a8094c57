using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Quartz;
using NotifyMeWhen.Monitoring;

namespace NotifyMeWhen.Watches;

/// <summary>
/// Runs the saved query on its schedule, writes the result to a file and hands it to each switched-on
/// channel. Once the query has produced a result, the run is saved to disk, so a channel that failed can be
/// delivered again from the saved file instead of by re-running the query.
/// </summary>
public sealed class ScheduledReportRuntime : IWatchRuntime, ILongRunningWatchRuntime
{
    /// <summary>The next occurrence, stored as "o" or <see cref="Never"/>.</summary>
    public const string NextDueKey = "report.nextDue";
    /// <summary>Which occurrence is being attempted and how many times it was started. The host can kill a
    /// run and start another one, so the number of starts has to live somewhere that survives it.</summary>
    public const string AttemptKey = "report.attempt";
    /// <summary>The stored value when the cron expression has no further occurrence.</summary>
    public const string Never = "never";
    /// <summary>How many times one occurrence may be started before the run is given up.</summary>
    public const int MaxRunStarts = 3;
    /// <summary>Time allowed on top of the query timeout for building the file and delivering it.</summary>
    public static readonly TimeSpan DeliveryBudget = TimeSpan.FromMinutes(20);

    /// <summary>How long one channel may take, so one hung mail server can't hold everything else back.</summary>
    static readonly TimeSpan EmailTimeout = TimeSpan.FromMinutes(5);
    /// <summary>
    /// A webhook post is a single small request, so it gets the shortest limit.
    /// </summary>
    static readonly TimeSpan WebhookTimeout = TimeSpan.FromMinutes(1);
    /// <summary>
    /// An upload carries the whole report file, which can reach 150 MB when email is off.
    /// </summary>
    static readonly TimeSpan UploadTimeout = TimeSpan.FromMinutes(10);

    readonly ReportServices _services;
    readonly string _server;
    readonly string _query;
    readonly string _schedule;
    readonly string _format;
    readonly string _sendRule;
    readonly string _fileName;
    readonly string _database;
    readonly List<ReportParameterDefinition> _parameters;
    readonly DayOfWeek _weekStart;
    readonly bool _email;
    readonly bool _teams;
    readonly bool _slack;
    readonly bool _upload;
    readonly bool _readOnly;
    readonly List<string> _reportRecipients;
    readonly string _teamsUrl;
    readonly string _slackUrl;
    readonly ReportUploadTarget _target;
    readonly int _timeoutSeconds;

    /// <summary>The longest a check may run: the report's own query timeout plus <see cref="DeliveryBudget"/>
    /// for building the file and delivering it.</summary>
    public TimeSpan CheckTimeout => TimeSpan.FromSeconds(_timeoutSeconds) + DeliveryBudget;

    public ScheduledReportRuntime(Monitoring.WatchConfig config, ReportServices? services = null)
    {
        _services = services ?? ReportServices.Default;
        var settings = new WatchSettings(config);
        _server = settings.Str("ServerConfig", "");
        var database = settings.Str("Database", "");
        _database = database is { Length: > 0 } ? database : null;
        _query = settings.Str("Query", "");
        _parameters = ReportParameters.Parse(settings.Str("Parameters", ""), out _);
        _weekStart = RelativeDate.ParseWeekStart(settings.Str("WeekStart", ""));
        _schedule = settings.Str("Schedule", "0 0 7 ? * MON");
        _format = settings.Str("Output", "Excel (.xlsx)");
        _sendRule = settings.Str("SendRule", "Always");
        _email = settings.Bool("SendEmail", true);
        _reportRecipients = ScheduledReportWatchType.ParseRecipients(settings.Str("ReportRecipients", ""));
        _teams = settings.Bool("PostTeams", false);
        _teamsUrl = settings.Str("TeamsWebhook", "");
        _slack = settings.Bool("PostSlack", false);
        _slackUrl = settings.Str("SlackWebhook", "");
        _upload = settings.Bool("UploadSharePoint", false);
        _target = new ReportUploadTarget(settings.Str("SharePointSite", ""), settings.Str("SharePointLibrary", "Documents"),
            settings.Str("SharePointFolder", ""));
        _fileName = settings.Str("FileName", "{name}_{date}");
        _timeoutSeconds = Math.Clamp(settings.Int("QueryTimeout", 300), 10, 3600);
        _readOnly = settings.Bool("ReadOnlyIntent", true);
    }

    TimeZoneInfo Zone => _services.TimeZone;

    List<string> Channels()
    {
        var list = new List<string>();
        if (_email) list.Add("Email");
        if (_teams) list.Add("Teams");
        if (_slack) list.Add("Slack");
        if (_upload) list.Add("SharePoint");
        return list;
    }

    /// <summary>Whether this result is worth sending at all, according to the report's send rule.</summary>
    public static bool ShouldSend(string rule, int rows) => rule switch
    {
        "Only when the query returns rows" => rows > 0,
        "Only when the query returns no rows" => rows == 0,
        _ => true,
    };

    public async Task<WatchCheckResult> CheckAsync(WatchContext ctx, DateTimeOffset now, CancellationToken ct)
    {
        if (ctx.IsTest) return await TestAsync(ctx, now, ct);

        var cron = ReportSchedule.TryCreate(_schedule, Zone, out var error);
        if (cron is null) return WatchCheckResult.Error(error!);

        var watchId = ctx.Config.Id;
        var log = _services.RunLog;

        // Deliver what a run already produced before waiting for the next one. A run that was mid-send when
        // the service stopped, or a channel that was down, picks up where it left off.
        await RetryPendingAsync(ctx, ct);

        // An absent value goes to ParseStored; the "never" value skips Decide, so a finished
        // schedule stays finished without being recomputed.
        var stored = ctx.State.Get(NextDueKey);
        var decision = stored == Never
            ? new ReportScheduleDecision(false, null, null, false)
            : ReportSchedule.Decide(cron, ReportSchedule.ParseStored(stored), now);
        if (decision.Error is not null) return WatchCheckResult.Error(decision.Error);

        // HasRunFor keeps an occurrence that already has a saved run from running again when the
        // host calls before the stored next-due moves on.
        if (decision.RunNow && decision.Occurrence is { } due && !log.HasRunFor(watchId, due))
            await RunAsync(ctx, due, ct);

        // Storing after the run means a run killed part way leaves the old due value, so the next
        // check tries the same occurrence and CountStart sees it.
        if (decision.Store)
            ctx.State.Set(NextDueKey, decision.NextDue is { } next ? ReportSchedule.Format(next) : Never);

        // The result always describes the latest saved run, which may be older than this
        // occurrence when nothing was due.
        return Describe(log.Latest(watchId), decision.NextDue);
    }

    async Task RunAsync(WatchContext ctx, DateTimeOffset occurrence, CancellationToken ct)
    {
        var log = _services.RunLog;
        var settings = _services.LoadSettings();
        var watchId = ctx.Config.Id;
        var nowUtc = _services.Clock();

        var run = new ReportRunRecord { WatchId = watchId, OccurrenceUtc = occurrence, StartedUtc = nowUtc };

        // Count the starts before doing anything that has an effect. The host enforces a limit, but it kills
        // a check the moment its token is cancelled, and by then the query has already written a file and may
        // have emailed it. This is what stops a run that is taking longer than allowed from mailing the same
        // report over and over.
        var starts = CountStart(ctx, occurrence);
        // With MaxRunStarts at 3, the fourth start of one occurrence records an error instead of
        // querying again.
        if (starts > MaxRunStarts)
        {
            Finish(run, "Error",
                $"The run was interrupted {MaxRunStarts} times (service stopping or the time limit) and was given up.", settings);
            return;
        }

        DataTable table;
        try
        {
            // Resolved from the occurrence in the configured zone, so "yesterday" and "this week" mean the
            // working day a person asking for them means.
            var today = RelativeDate.Today(occurrence, Zone);
            var parameters = ReportParameters.Resolve(_parameters, today, _weekStart);
            var request = new ReportQueryRequest(_server, _database, _query, parameters, _timeoutSeconds, settings.MaxRows, _readOnly);
            table = await _services.Query(request, ct);
        }
        catch (Exception ex) when (ex is WatchCheckException or ReportCapException or InvalidOperationException)
        {
            Finish(run, "Error", ex.Message, settings);
            return;
        }

        run.Rows = table.Rows.Count;
        run.Columns = table.Columns.Count;

        // A skipped run is still saved, so HasRunFor stops the same occurrence from being queried
        // again.
        if (!ShouldSend(_sendRule, run.Rows))
        {
            Finish(run, "Skipped", null, settings);
            return;
        }

        ReportFile file;
        try
        {
            var fileName = ReportFileBuilder.FileName(_fileName, ctx.Config.Name, _format, occurrence, Zone);
            file = ReportFileBuilder.Build(table, _format, fileName, ctx.Config.Name, occurrence, Zone, MaxBytes(settings));
        }
        catch (ReportCapException ex)
        {
            Finish(run, "Error", ex.Message, settings);
            return;
        }

        var folder = Path.Combine(_services.FileRoot(), run.Id);
        Directory.CreateDirectory(folder);
        // The file has to be on disk before anything is sent, so a later retry can send it without re-running
        // the query.
        await File.WriteAllBytesAsync(Path.Combine(folder, file.FileName), file.Content, CancellationToken.None);

        foreach (var kind in new[] { WebhookKind.Teams, WebhookKind.Slack })
        {
            var switchedOn = kind == WebhookKind.Teams ? _teams : _slack;
            if (!switchedOn) continue;
            // The message is built now and saved, because a retry no longer has the table to build
            // it from.
            var message = BuildMessage(ctx.Config.Name, table, occurrence);
            await File.WriteAllTextAsync(Path.Combine(folder, MessageFile(kind)), message.ToJson(kind), CancellationToken.None);
        }

        run.FileName = file.FileName;
        run.FileBytes = file.Length;
        run.FolderPath = folder;
        // "Retrying" is only the starting outcome; DeliverPendingAsync replaces it from the
        // delivery statuses.
        run.Outcome = "Retrying";
        // One pending delivery per switched-on channel; with every channel off the list is empty
        // and the folder is deleted at once.
        run.Deliveries = Channels().Select(c => new ReportDeliveryRecord { Channel = c }).ToList();
        log.Save(run);

        await DeliverPendingAsync(ctx, run, settings, ct);
        Prune(watchId, settings);
    }

    int CountStart(WatchContext ctx, DateTimeOffset occurrence)
    {
        // The stored value is "occurrence|count"; a different occurrence or an unreadable count
        // starts again at 1, so counts never carry between occurrences.
        var key = ReportSchedule.Format(occurrence);
        var stored = ctx.State.Get(AttemptKey);
        var count = 1;
        if (stored is not null
            && stored.StartsWith(key + "|", StringComparison.Ordinal)
            && int.TryParse(stored[(key.Length + 1)..], NumberStyles.Integer, CultureInfo.InvariantCulture, out var previous))
            count = previous + 1;
        // Written before the query runs, so a start that is killed still counts.
        ctx.State.Set(AttemptKey, key + "|" + count.ToString(CultureInfo.InvariantCulture));
        return count;
    }

    /// <summary>Email is the only channel with a size limit worth capping at; without it the cap is 150 MB.</summary>
    long MaxBytes(Monitoring.DeliverySettings settings)
        => _email ? settings.MaxAttachmentMb * 1024L * 1024L : 150 * 1024 * 1024L;

    void Finish(ReportRunRecord run, string outcome, string? error, Monitoring.DeliverySettings settings)
    {
        run.Outcome = outcome;
        run.Error = error;
        run.EndedUtc = _services.Clock();
        _services.RunLog.Save(run);
        Prune(run.WatchId, settings);
    }

    /// <summary>
    /// Pruned runs lose their folders too, and the sweep catches folders no run record points to.
    /// </summary>
    void Prune(string watchId, Monitoring.DeliverySettings settings)
    {
        foreach (var removed in _services.RunLog.Prune(watchId, settings.KeepRunsPerReport))
            DeleteFolder(removed.FolderPath);
        ReportFileSweeper.SweepIfDue(_services.FileRoot(), DateTimeOffset.UtcNow);
    }

    internal static void DeleteFolder(string? folder)
    {
        if (string.IsNullOrEmpty(folder)) return;
        // Failures are only logged, because a leftover folder is later removed by the sweep and
        // must not fail the run.
        try { if (Directory.Exists(folder)) Directory.Delete(folder, true); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Serilog.Log.Warning(ex, "Could not delete the report folder {Folder}", folder);
        }
    }

    static string MessageFile(WebhookKind kind) => kind == WebhookKind.Slack ? "slack.json" : "teams.json";

    WebhookMessage BuildMessage(string reportName, DataTable table, DateTimeOffset occurrence)
    {
        var local = TimeZoneInfo.ConvertTime(occurrence, Zone);
        var cleared = new List<string>();
        if (_email) cleared.Add("emailed");
        if (_upload) cleared.Add("saved to SharePoint");
        var attached = cleared.Count > 0
            ? $"The full {ReportFormats.Extension(_format).TrimStart('.').ToUpperInvariant()} file was {string.Join(" and ", cleared)}."
            : null;
        return new WebhookMessage(reportName, $"{table.Rows.Count:N0} row(s), run {local:yyyy-MM-dd HH:mm}",
            table, attached is null ? null : new[] { attached });
    }

    /// <summary>Picks up deliveries that a previous run left unfinished, whether that run was killed by a
    /// restart or simply had a channel that was down. The report file stays on disk until every channel has
    /// been cleared, so the query isn't run a second time.</summary>
    async Task RetryPendingAsync(WatchContext ctx, CancellationToken ct)
    {
        var log = _services.RunLog;
        var pending = log.WithPendingDeliveries(ctx.Config.Id);
        if (pending.Count == 0) return;

        var settings = _services.LoadSettings();
        foreach (var run in pending)
        {
            var filePath = run.FolderPath is null || run.FileName is null
                ? null : Path.Combine(run.FolderPath, run.FileName);
            // Without the file no channel can be sent, so every pending delivery is failed for
            // good instead of being retried forever.
            if (filePath is null || !File.Exists(filePath))
            {
                var now = _services.Clock();
                foreach (var delivery in run.Deliveries.Where(d => d.Status == "Pending"))
                {
                    delivery.Status = "Failed";
                    delivery.LastError = "The report file is no longer there, so it can't be sent again.";
                    delivery.CompletedUtc = now;
                    delivery.NextAttemptUtc = null;
                }
                run.SetOutcomeFromDeliveries();
                run.EndedUtc = now;
                log.Save(run);
                continue;
            }

            await DeliverPendingAsync(ctx, run, settings, ct);
        }
    }

    async Task DeliverPendingAsync(WatchContext ctx, ReportRunRecord run, Monitoring.DeliverySettings settings, CancellationToken ct)
    {
        var log = _services.RunLog;
        var filePath = Path.Combine(run.FolderPath!, run.FileName!);
        var item = new ReportDeliveryItem(ctx.Config.Name, filePath, run.FileName!, FormatOf(run.FileName!),
            run.Rows, run.Columns, run.OccurrenceUtc, ctx.MachineName);

        // ToList takes a copy, so status changes inside the loop don't disturb the enumeration.
        foreach (var delivery in run.Deliveries.Where(d => d.Status == "Pending").ToList())
        {
            // A delivery whose retry time hasn't come yet is left for a later check.
            if (delivery.NextAttemptUtc is { } due && due > _services.Clock()) continue;

            try
            {
                // Each channel gets its own time limit. A cancellation of the caller's token is not counted as
                // a failed attempt.
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                cts.CancelAfter(delivery.Channel switch
                {
                    "Email" => EmailTimeout,
                    "SharePoint" => UploadTimeout,
                    _ => WebhookTimeout,
                });
                try
                {
                    await DeliverOneAsync(ctx, delivery.Channel, item, run, settings, cts.Token);
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    throw new DeliveryException(delivery.Channel + " delivery didn't finish in time.");
                }

                delivery.Attempts++;
                delivery.Status = "Sent";
                delivery.LastError = null;
                delivery.NextAttemptUtc = null;
                delivery.CompletedUtc = _services.Clock();
            }
            catch (OperationCanceledException)
            {
                // Progress on earlier channels is saved before the cancellation leaves the method.
                log.Save(run);
                throw;
            }
            catch (Exception ex)
            {
                delivery.Attempts++;
                delivery.LastError = ex is DeliveryException ? ex.Message : delivery.Channel + " delivery failed: " + WatchText.Clip(ex.Message, 200);
                var now = _services.Clock();
                // A null result means the attempts are used up and the delivery is failed for
                // good.
                var retry = ReportRetryPolicy.NextAttempt(delivery.Attempts, now);
                if (retry is null)
                {
                    delivery.Status = "Failed";
                    delivery.NextAttemptUtc = null;
                    delivery.CompletedUtc = now;
                }
                else delivery.NextAttemptUtc = retry;

                // A DeliveryException already carries a readable message, so only unexpected
                // errors are logged with their stack.
                if (ex is not DeliveryException)
                    Serilog.Log.Warning(ex, "Report {Name}: {Channel} delivery failed", ctx.Config.Name, delivery.Channel);
            }

            run.SetOutcomeFromDeliveries();
            run.EndedUtc = _services.Clock();
            log.Save(run);
        }

        run.SetOutcomeFromDeliveries();
        // The folder is kept while any channel is pending, since retries send from it.
        if (!run.HasPending && run.FolderPath is not null)
        {
            DeleteFolder(run.FolderPath);
            run.FolderPath = null;
        }
        run.EndedUtc ??= _services.Clock();
        log.Save(run);
    }

    async Task DeliverOneAsync(WatchContext ctx, string channel, ReportDeliveryItem item, ReportRunRecord run, Monitoring.DeliverySettings settings, CancellationToken ct)
    {
        switch (channel)
        {
            case "Email":
                await _services.Email.SendAsync(settings, _reportRecipients.Count > 0 ? _reportRecipients : ctx.Config.Recipients, item, Zone, ct);
                break;
            case "Teams":
            case "Slack":
            {
                var kind = channel == "Slack" ? WebhookKind.Slack : WebhookKind.Teams;
                var url = DeliveryWebhooks.Resolve(kind, kind == WebhookKind.Slack ? _slackUrl : _teamsUrl, settings)
                          ?? throw new DeliveryException(
                              $"No {channel} webhook: give one in the report or set the default under File > Delivery Settings.");
                var path = Path.Combine(run.FolderPath!, MessageFile(kind));
                if (!File.Exists(path)) throw new DeliveryException($"The {channel} message is no longer there, so it can't be sent again.");
                await _services.Webhooks.PostAsync(kind, url, await File.ReadAllTextAsync(path, ct), ct);
                break;
            }
            case "SharePoint":
                await _services.Upload.UploadAsync(settings, _target, item, ct);
                break;
            default:
                throw new DeliveryException($"Unknown delivery '{channel}'.");
        }
    }

    /// <summary>
    /// The format is read from the saved file name because a retry may run after the report's
    /// format setting has changed.
    /// </summary>
    static string FormatOf(string fileName) => Path.GetExtension(fileName).ToLowerInvariant() switch
    {
        ".csv" => "CSV",
        ".pdf" => "PDF",
        _ => "Excel (.xlsx)",
    };

    string Local(DateTimeOffset value)
        => TimeZoneInfo.ConvertTime(value, Zone).ToString("ddd yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);

    internal WatchCheckResult Describe(ReportRunRecord? latest, DateTimeOffset? nextDue)
    {
        // Plain text and short, like every other watch type's result.
        var next = nextDue is { } d ? "Next run " + Local(d) + "." : "No further runs scheduled.";

        if (latest is null)
            return WatchCheckResult.Ok("Waiting for the first run. " + next);

        var ran = Local(latest.OccurrenceUtc);
        if (latest.Outcome == "Error")
            return WatchCheckResult.Error(Clip($"Run {ran} failed: {latest.Error} {next}"));

        if (latest.Outcome == "Skipped")
            return WatchCheckResult.Ok(Clip($"Last run {ran}: {latest.Rows:N0} row(s), nothing sent (send rule). {next}"));

        var sent = latest.Deliveries.Where(d => d.Status == "Sent").Select(d => d.Channel).ToList();
        var failed = latest.Deliveries.Where(d => d.Status == "Failed").ToList();
        var waiting = latest.Deliveries.Where(d => d.Status == "Pending").ToList();
        var result = sent.Count > 0 ? "sent by " + string.Join(", ", sent) : "nothing sent yet";

        if (failed.Count > 0)
            return WatchCheckResult.Error(Clip(
                $"Run {ran}: {result}; " + string.Join("; ", failed.Select(f => $"{f.Channel} failed after {f.Attempts} attempts: {f.LastError}"))
                + " " + next));

        if (waiting.Count > 0)
            return WatchCheckResult.Ok(Clip(
                $"Run {ran}: {result}; " + string.Join("; ", waiting.Select(p =>
                    $"{p.Channel} " + (p.Attempts == 0 ? "not sent yet"
                        : $"failed ({p.LastError}), try {p.Attempts + 1} of {ReportRetryPolicy.MaxAttempts}")
                    + (p.NextAttemptUtc is { } due ? $" at {TimeZoneInfo.ConvertTime(due, Zone):HH:mm}" : ""))) + ". " + next));

        return WatchCheckResult.Ok(Clip($"Last run {ran}: {latest.Rows:N0} row(s), {result}. {next}"));
    }

    async Task<WatchCheckResult> TestAsync(WatchContext ctx, DateTimeOffset now, CancellationToken ct)
    {
        var settings = _services.LoadSettings();
        var today = RelativeDate.Today(now, Zone);
        var parameters = ReportParameters.Resolve(_parameters, today, _weekStart);

        DataTable table;
        try
        {
            var request = new ReportQueryRequest(_server, _database, _query, parameters,
                Math.Min(_timeoutSeconds, 40), settings.MaxRows, _readOnly);
            table = await _services.Query(request, ct);
        }
        catch (Exception ex) when (ex is WatchCheckException or ReportCapException or InvalidOperationException)
        {
            return WatchCheckResult.Error(ex.Message);
        }

        // Built, not sent: the report's size is something worth knowing when it's set up, and a format that
        // can't hold this table should fail here rather than on a scheduled run.
        ReportFile file;
        try
        {
            var fileName = ReportFileBuilder.FileName(_fileName, ctx.Config.Name, _format, now, Zone);
            file = ReportFileBuilder.Build(table, _format, fileName, ctx.Config.Name, now, Zone, MaxBytes(settings));
        }
        catch (ReportCapException ex)
        {
            return WatchCheckResult.Error(ex.Message);
        }

        var wouldSend = ShouldSend(_sendRule, table.Rows.Count);
        // Parameters are shown with the values they resolve to.
        var resolved = parameters.Count == 0 ? "" :
            " Parameters: " + string.Join(", ", parameters.Select(p => p.Name + " = " + p.Display)) + ".";
        return WatchCheckResult.Ok(WatchText.Clip(
            $"Test: {table.Rows.Count:N0} row(s), {table.Columns.Count} column(s); {file.FileName}, {ReportFileBuilder.Size(file.Length)}. "
            + (wouldSend ? $"A scheduled run would deliver it by {string.Join(", ", Channels())}." : "The send rule would skip this result.")
            + resolved + " Nothing was sent.", 600));
    }

    internal static string Clip(string text) => WatchText.Clip(text, 400);
}

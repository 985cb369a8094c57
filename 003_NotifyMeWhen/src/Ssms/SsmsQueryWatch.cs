using NotifyMeWhen.UI;

using Serilog;

namespace NotifyMeWhen.Ssms
{
    /// <summary>
    /// Monitors one SSMS query window until its session is idle, then sends the notification.
    /// Polling runs off the UI thread; <see cref="Changed"/> is raised (also off the UI
    /// thread) whenever the window's state or the status text changes.
    /// </summary>
    public sealed class SsmsQueryWatch
    {
        /// <summary>
        /// One probe per second; a failed probe also waits this long before retrying.
        /// </summary>
        private const int PollIntervalMs = 1000;
        /// <summary>Consecutive probe failures before giving up, so a brief glitch does not abort.</summary>
        private const int MaxConsecutiveProbeFailures = 5;

        private readonly SsmsWatchTracker _tracker = new();
        private readonly object _gate = new();
        private string _detail = "Starting...";

        /// <summary>When monitoring began (the window need not be executing at this point).</summary>
        public DateTimeOffset WatchStartedAt { get; } = DateTimeOffset.Now;

        public SsmsQueryWatch(SsmsQueryWindow window, List<string> recipients)
        {
            Window = window;
            Recipients = recipients;
        }

        public SsmsQueryWindow Window { get; }
        public List<string> Recipients { get; }
        /// <summary>True once the watch has finished, sent its notification, or given up.</summary>
        public bool IsDone { get; private set; }

        public SsmsWatchState State => _tracker.State;
        /// <summary>When the query started (first seen executing).</summary>
        public DateTimeOffset? QueryStartedAt => _tracker.StartedAt;
        /// <summary>Elapsed query time: still ticking while running, frozen once it ends; null until it starts.</summary>
        public TimeSpan? QueryDuration => _tracker.StartedAt is { } s ? (_tracker.EndedAt ?? DateTimeOffset.Now) - s : null;
        /// <summary>Human-readable progress line for the UI.</summary>
        public string Detail
        {
            // Detail is written from the polling thread and read from the UI thread, so both sides
            // take the lock.
            get { lock (_gate) return _detail; }
            private set { lock (_gate) _detail = value; }
        }

        /// <summary>Raised on a background thread when state or detail changes.</summary>
        public event Action<SsmsQueryWatch>? Changed;

        private void RaiseChanged()
        {
            // A throwing subscriber is logged and swallowed so it cannot stop the polling loop.
            try { Changed?.Invoke(this); }
            catch (Exception ex) { Log.Warning(ex, "SSMS watch change handler failed"); }
        }

        /// <summary>The polling loop. Completes after sending (or giving up on) the notification.</summary>
        public async Task RunAsync(CancellationToken ct)
        {
            try
            {
                await RunCoreAsync(ct);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "SSMS watch for {File} on {Server} crashed", Window.FileName, Window.Server);
                // Any unexpected error still marks the watch done, so the UI never shows it as
                // stuck.
                Fail($"The watch stopped because of an error: {ex.Message}");
            }
        }

        private async Task RunCoreAsync(CancellationToken ct)
        {
            SsmsSessionProbe probe;
            try
            {
                probe = await SsmsSessionProbe.CreateAsync(Window);
            }
            catch (Exception ex)
            {
                // If the session probe cannot be created, nothing is ever polled and no email is
                // sent.
                Fail(ex.Message);
                return;
            }

            Detail = "Waiting for a query to start";
            RaiseChanged();
            var failures = 0;
            var lastState = _tracker.State;

            while (!ct.IsCancellationRequested)
            {
                try
                {
                    var observation = await probe.ProbeAsync(ct);
                    // Reset on success, so only consecutive failures count; with 5 allowed, the
                    // watch gives up after about 5 seconds of outage.
                    failures = 0;
                    _tracker.Observe(observation);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation leaves the loop and ends as "Stopped" without sending any
                    // email.
                    break;
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "SSMS watch probe failed for {File} on {Server} (spid {Spid})",
                        Window.FileName, Window.Server, Window.Spid);
                    if (++failures >= MaxConsecutiveProbeFailures)
                    {
                        await FinishAsync($"[NotifyMeWhen] Lost contact with {Window.Server}",
                            BuildBody("NotifyMeWhen could not reach the SQL Server any more, so it can no longer tell whether this query finished."),
                            "Lost contact with server", ct);
                        return;
                    }
                    Detail = $"Can't reach server (retrying {failures}/{MaxConsecutiveProbeFailures})";
                    RaiseChanged();
                    await DelayAsync(ct);
                    continue;
                }

                if (_tracker.State != lastState)
                {
                    lastState = _tracker.State;
                    // Only the Running state sets a new text; other changes keep the current
                    // detail and just notify listeners.
                    Detail = lastState == SsmsWatchState.Running ? "Query running" : Detail;
                    RaiseChanged();
                }

                // Finished or disconnected ends the watch after exactly one notification.
                if (_tracker.IsTerminal)
                {
                    await CompleteAsync(ct);
                    return;
                }

                await DelayAsync(ct);
            }

            // Reached only through cancellation; every other exit from the loop returns earlier.
            Detail = "Stopped";
            IsDone = true;
            RaiseChanged();
        }

        private async Task CompleteAsync(CancellationToken ct)
        {
            // Finished sends the result email; a session that vanished after running sends a
            // disconnect email; one never seen running is reported as a failure with no email.
            if (_tracker.State == SsmsWatchState.Finished)
            {
                var resultText = await ReadResultTextAsync();
                await FinishAsync(
                    $"[NotifyMeWhen] Query finished: {Window.FileName} on {Window.Server}",
                    BuildBody("The query in this SSMS window has finished.", resultText),
                    "Finished", ct);
            }
            else if (_tracker.WasRunning)
            {
                await FinishAsync(
                    $"[NotifyMeWhen] Query window disconnected: {Window.FileName} on {Window.Server}",
                    BuildBody("The SSMS window's connection ended while its query was running (SSMS closed, the connection was killed, or the server restarted)."),
                    "Connection ended", ct);
            }
            else
            {
                Fail("Can't see this window's session on the server. Reconnect the window in SSMS and refresh, or check that your login can view it.");
            }
        }

        private async Task FinishAsync(string subject, string body, string detail, CancellationToken ct)
        {
            Detail = $"{detail} - sending email";
            RaiseChanged();
            var result = await ServiceApiClient.SendNotificationAsync(Recipients, subject, body);
            // IsDone is set even when sending fails, so a failed email is never retried.
            Detail = result.Ok ? $"{detail} - email queued" : $"{detail} - email FAILED: {result.Error}";
            IsDone = true;
            RaiseChanged();
        }

        private void Fail(string message)
        {
            Detail = message;
            IsDone = true;
            RaiseChanged();
        }

        private static async Task DelayAsync(CancellationToken ct)
        {
            try { await Task.Delay(PollIntervalMs, ct); }
            catch (OperationCanceledException) { }
        }

        /// <summary>
        /// Reads the SSMS status text once, best effort: it is the most descriptive record of a
        /// finished run (row count, elapsed time, error text). Bounded by a timeout so a frozen
        /// SSMS window cannot stall the watcher, and never lets UI Automation throws escape.
        /// </summary>
        private async Task<string?> ReadResultTextAsync()
        {
            try
            {
                // The status read runs on a pool thread and is abandoned after 5 seconds; if it
                // ends later its result is ignored.
                var read = Task.Run(() => SsmsWindowFinder.TryReadStatusText(Window.Title));
                var done = await Task.WhenAny(read, Task.Delay(TimeSpan.FromSeconds(5)));
                return done == read ? await read : null;
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Could not read the SSMS status text");
                return null;
            }
        }

        private string BuildBody(string headline, string? resultText = null)
        {
            var lines = new List<string>
            {
                headline,
                string.Empty,
                $"Window: {Window.FileName}",
                $"Server: {Window.Server}{(Window.Database.Length > 0 ? $"   Database: {Window.Database}" : string.Empty)}",
                $"Login: {Window.Login} (session {Window.Spid})",
            };
            if (_tracker.StartedAt is { } started)
                lines.Add($"Started: {started.LocalDateTime:yyyy-MM-dd HH:mm:ss}");
            if (_tracker.EndedAt is { } ended)
                lines.Add($"Ended: {ended.LocalDateTime:yyyy-MM-dd HH:mm:ss}");
            if (_tracker.Duration is { } total)
                lines.Add($"Duration: {FormatDuration(total)}");
            if (!string.IsNullOrWhiteSpace(resultText))
                lines.Add($"SSMS says: {resultText}");
            return string.Join(Environment.NewLine, lines);
        }

        /// <summary>"42s", "3m 12s", or "1h 5m 9s" for the status text and the email body.</summary>
        public static string FormatDuration(TimeSpan d)
        {
            // Hours are cast from TotalHours so spans over a day keep counting, e.g. 26h 3m 0s
            // rather than wrapping to 2h.
            if (d.TotalHours >= 1)
                return $"{(int)d.TotalHours}h {d.Minutes}m {d.Seconds}s";
            if (d.TotalMinutes >= 1)
                return $"{d.Minutes}m {d.Seconds}s";
            // Math.Max keeps a negative span from showing as a negative number of seconds.
            return $"{Math.Max(0, d.Seconds)}s";
        }
    }
}

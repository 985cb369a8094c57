using System.Collections.Concurrent;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using NotifyMeWhen.Monitoring;
using NotifyMeWhen.Notifications;
using Serilog;

namespace NotifyMeWhen.Watches;

/// <summary>
/// Runs the monitoring watches. One background timer wakes up every second and runs the watches
/// that are due, each check on its own short-lived task so one slow check doesn't hold up the rest.
///
/// Results are logged and kept for the dashboard; only a change reported by the watch (or a
/// lasting problem with the check itself) becomes an email.
/// </summary>
public sealed class WatchEngine : BackgroundService
{
    /// <summary> How often the set of watches is re-read even when no change was reported. </summary>
    private static readonly TimeSpan ConfigReloadInterval = TimeSpan.FromSeconds(60);

    /// <summary>
    /// How long one check may run before it's cut off. Longer-running watch types can ask for more
    /// through ILongRunningWatchRuntime.CheckTimeout, never for less.
    ///
    /// Without it a check that hangs would keep its InFlight guard set and the watch would stop
    /// running without anyone being told.
    /// </summary>
    private static readonly TimeSpan CheckTimeout = TimeSpan.FromMinutes(2);

    /// <summary> How many checks in a row failing before the watch emails about it. </summary>
    private const int ErrorsBeforeReport = 5;

    private readonly IServiceScopeFactory _scopes;
    private readonly ConcurrentDictionary<string, Runtime> _runtimes = new();

    public WatchEngine(IServiceScopeFactory scopes)
    {
        _scopes = scopes;
        WatchMail.Sender = new RelayMailSender(scopes, null);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // -1 forces a load on the first tick, as long as the store's counter never reports -1.
        var seenCounter = -1;
        // MinValue also makes the first interval check true, so the first tick always reads the
        // store.
        var lastLoad = DateTime.MinValue;

        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));

        try
        {
            while (await timer.WaitForNextTickAsync(stoppingToken))
            {
                try
                {
                    // Re-read only when the store reports a change, and at least once a minute anyway.
                    if (seenCounter != WatchStore.ChangeCounter || DateTime.UtcNow - lastLoad > ConfigReloadInterval)
                    {
                        seenCounter = WatchStore.ChangeCounter;
                        lastLoad = DateTime.UtcNow;

                        SyncRuntimes(await WatchStore.GetAllAsync());
                    }

                    // Without a monitoring licence no watch runs.
                    if (!NotifyMeWhen.Licensing.MonitoringGate.Allowed())
                    {
                        // The watches already loaded stay in memory while the gate is closed; they
                        // just aren't run until it opens again.
                        continue;
                    }

                    var now = DateTimeOffset.UtcNow;
                    foreach (var rt in _runtimes.Values)
                    {
                        if (!rt.Config.Enabled || now < rt.NextDue)
                        {
                            continue;
                        }

                        // Never two checks of the same watch at once.
                        if (Interlocked.CompareExchange(ref rt.InFlight, 1, 0) != 0)
                        {
                            continue;
                        }

                        // NextDue is set before the task starts, so the next tick skips this
                        // watch. The interval counts from when the check started, not from when it
                        // ended. With CheckSeconds 30 and a check taking 40 seconds, the next due
                        // time has already passed when it ends, and the InFlight guard is what
                        // keeps a second run from starting.
                        rt.NextDue = now.AddSeconds(rt.Config.CheckSeconds);

                        // Fire and forget: this loop never awaits the check. CheckOnceAsync
                        // catches its own exceptions and clears InFlight in its finally block, so
                        // a failure here can't stop the watch for good.
                        _ = Task.Run(() => CheckOnceAsync(rt, stoppingToken), stoppingToken);
                    }
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // One bad iteration, such as a store read that throws, is logged and the timer
                    // keeps ticking. Cancellation is let through so shutdown still ends the loop.
                    Log.Error(ex, "Watch engine loop iteration failed");
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Shutting down.
        }
    }

    /// <summary> Make the running watches match what's stored: add, replace, remove. </summary>
    private void SyncRuntimes(List<WatchConfig> stored)
    {
        var ids = stored.Select(c => c.Id).ToHashSet();

        // ToList takes a snapshot of the keys before any removal, so the dictionary isn't changed
        // while it is being enumerated.
        foreach (var id in _runtimes.Keys.Where(id => !ids.Contains(id)).ToList())
        {
            if (_runtimes.TryRemove(id, out var rt))
            {
                // A check may still be running on this runtime. Its result is later dropped by the
                // ReferenceEquals test in CheckOnceAsync.
                rt.Dispose();
            }
        }

        foreach (var config in stored)
        {
            // The whole serialized config is the change key, so any edit to any field replaces the
            // runtime. That resets its state, error count and email throttle.
            var key = Newtonsoft.Json.JsonConvert.SerializeObject(config);

            if (_runtimes.TryGetValue(config.Id, out var existing) && existing.Key == key)
            {
                continue; // Unchanged - keep running undisturbed.
            }

            var type = WatchTypeRegistry.Find(config.Type);
            if (type == null)
            {
                Log.Warning("Watch {Name} has unknown type {Type}; skipped", config.Name, config.Type);
                continue;
            }

            try
            {
                // The new runtime is fully built before anything is swapped. If building it
                // throws, the old runtime stays in place and keeps running.
                var runnable = WatchStore.ForRuntime(config, type.GetInfo());

                var rt = new Runtime
                {
                    Config = runnable,
                    Key = key,
                    Type = type,
                    Instance = type.CreateRuntime(runnable)
                };

                // Replacing a running watch: dispose the old one.
                if (_runtimes.TryGetValue(config.Id, out var old))
                {
                    old.Dispose();
                }

                // The old runtime is disposed before this assignment, so a check already in flight
                // on it may be running against a disposed instance. It finds itself no longer
                // current and returns without sending anything.
                _runtimes[config.Id] = rt;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Could not set up watch {Name}", config.Name);
            }
        }
    }

    /// <summary>
    /// One check, end to end, bounded by its time limit: run it, record the new state, send any email.
    ///
    /// Every rule here:
    ///   - A check that throws or runs out of time counts as an Error state. After
    ///     ErrorsBeforeReport errors in a row one "can't run" email goes out, and one
    ///     "is working again" once it stops failing.
    ///   - Emails beyond the hourly limit are dropped and logged.
    ///   - If the config changed while the check was running, this result is thrown away;
    ///     the replacement watch is already checking with the new config.
    /// </summary>
    private async Task CheckOnceAsync(Runtime rt, CancellationToken stopping)
    {
        try
        {
            // The timeout can only go up: a watch type asking for less than CheckTimeout still
            // gets CheckTimeout.
            var timeout = rt.Instance is ILongRunningWatchRuntime longRunning && longRunning.CheckTimeout > CheckTimeout
                ? longRunning.CheckTimeout
                : CheckTimeout;

            using var cts = CancellationTokenSource.CreateLinkedTokenSource(stopping);
            cts.CancelAfter(timeout);

            var context = new WatchContext
            {
                Config = rt.Config,
                State = new SqliteWatchStateStore(rt.Config.Id)
            };

            var now = DateTimeOffset.UtcNow;

            WatchCheckResult result;

            try
            {
                result = await rt.Instance.CheckAsync(context, now, cts.Token);
            }
            catch (OperationCanceledException) when (!stopping.IsCancellationRequested)
            {
                // Only THIS check's timeout, not the service shutting down: turn the check being
                // cut off into an ordinary error, so it is handled and reported like any other
                // problem with the check.
                result = WatchCheckResult.Error($"The check took longer than {(int)timeout.TotalMinutes} minutes and was cancelled.");
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                Log.Warning(ex, "Watch {Name} ({Type}) check failed", rt.Config.Name, rt.Config.Type);
                result = WatchCheckResult.Error(ex.Message);
            }

            // A copy is taken so that the alerts added below don't change the result's own list.
            var events = new List<WatchEvent>(result.Events ?? new List<WatchEvent>());
            var errorReport = false;
            var recovered = false;

            lock (rt.Gate)
            {
                if (rt.State != result.State)
                {
                    // Since marks when the current state began. A repeated state leaves it as it
                    // was.
                    rt.Since = now;
                }

                rt.State = result.State;
                rt.Detail = result.Detail;
                rt.LastCheckAt = now;

                if (result.State == "Error")
                {
                    rt.ConsecutiveErrors++;
                    // The test is == and not >=, together with ErrorReported, so exactly one email
                    // goes out per run of errors. The 6th and later errors in a row send nothing
                    // more.
                    if (rt.ConsecutiveErrors == ErrorsBeforeReport && !rt.ErrorReported)
                    {
                        rt.ErrorReported = true;
                        errorReport = true;
                    }
                }
                else
                {
                    // "Working again" is only sent when a "can't run" email went out. Fewer than 5
                    // errors followed by a success stay silent.
                    recovered = rt.ErrorReported;
                    rt.ConsecutiveErrors = 0;
                    rt.ErrorReported = false;
                }
            }

            // The config changed mid-check: the new runtime owns this watch now.
            if (!_runtimes.TryGetValue(rt.Config.Id, out var current) || !ReferenceEquals(current, rt))
            {
                return;
            }

            if (errorReport)
            {
                events.Add(WatchText.Alert(context, "can't run",
                    result.Detail ?? "unknown error",
                    $"This watch has failed {ErrorsBeforeReport} checks in a row, so it is not watching anything right now."));
            }

            if (recovered)
            {
                events.Add(WatchText.Alert(context, "is working again", null));
            }

            foreach (var ev in events)
            {
                // Every email, including the error and recovery alerts, counts against the same
                // per-watch throttle.
                var decision = rt.Throttle.TryAcquire(now);

                if (decision == ThrottleDecision.Suppressed)
                {
                    Log.Warning("Watch {Name}: email suppressed, too many in the last hour: {Subject}",
                        rt.Config.Name, ev.Subject);
                    continue;
                }

                // AllowedLast marks the last email the hour allows, so the recipients learn why
                // further emails stop arriving.
                var html = decision == ThrottleDecision.AllowedLast
                    ? ev.Html + "<p><i>This watch has sent several emails in the last hour. Further ones in the next hour will not be emailed.</i></p>"
                    : ev.Html;

                await NotifyAsync(rt.Config, ev.Subject, html);
            }
        }
        catch (OperationCanceledException)
        {
            // Shutting down.
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Log.Error(ex, "Watch {Name} failed unexpectedly", rt.Config.Name);
        }
        finally
        {
            // Always cleared, whatever happened, or the watch would never be picked up again.
            Interlocked.Exchange(ref rt.InFlight, 0);
        }
    }

    /// <summary> Put the email on the bus; the relay service sends it. </summary>
    private async Task NotifyAsync(WatchConfig config, string subject, string html)
    {
        try
        {
            using var scope = _scopes.CreateScope();
            var bus = scope.ServiceProvider.GetRequiredService<Wolverine.IMessageBus>();

            await NotificationPublisher.PublishAsync(bus, "Email", config.Recipients, subject, html);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Could not queue the notification for watch {Name}", config.Name);
        }
    }

    /// <summary> What the dashboard and the debug page see. </summary>
    public async Task<List<WatchView>> GetViewsAsync()
    {
        var stored = await WatchStore.GetAllAsync();

        var views = new List<WatchView>(stored.Count);

        foreach (var config in stored)
        {
            var type = WatchTypeRegistry.Find(config.Type);

            if (type == null)
            {
                // Settings are blanked for a watch of unknown type, since no type info exists to
                // build a display form from them.
                views.Add(new WatchView(config with { Settings = new Dictionary<string, string>() }, config.Type, "Error", "Unknown watch type.", null, null));

                continue;
            }

            var info = type.GetInfo();
            var display = WatchStore.ForDisplay(config, info);

            // Without a monitoring licence the loop runs nothing; the view says why.
            if (config.Enabled && !NotifyMeWhen.Licensing.MonitoringGate.Allowed())
            {
                views.Add(new WatchView(display, info.DisplayName, WatchStates.Error, NotifyMeWhen.Licensing.MonitoringGate.NotLicensedError, null, null));

                continue;
            }

            // A missing runtime, or one built from an older config, shows as "Starting" until the
            // loop catches up. That takes at most about a second after a change is reported.
            if (!_runtimes.TryGetValue(config.Id, out var rt) || rt.Key != Newtonsoft.Json.JsonConvert.SerializeObject(config))
            {
                views.Add(new WatchView(display, info.DisplayName, config.Enabled ? "Starting" : "Disabled", null, null, null));

                continue;
            }

            lock (rt.Gate)
            {
                // The fields are read under Gate so that State, Detail and the times shown all
                // come from the same check.
                views.Add(new WatchView(display, info.DisplayName,
                    config.Enabled ? rt.State : "Disabled", rt.Detail, rt.Since, rt.LastCheckAt));
            }
        }

        return views;
    }

    /// <summary>
    /// Runs one watch once and says what it found, without saving it, running it on a timer or
    /// emailing anything. For the "test" button only.
    ///
    /// Bounded by 45 seconds on top of the caller's cancellation token.
    /// </summary>
    public static async Task<WatchTestResult> TestAsync(WatchConfig runnable, IWatchType type, CancellationToken ct)
    {
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(TimeSpan.FromSeconds(45));

            var instance = type.CreateRuntime(runnable);
            try
            {
                // State throwaway and the config as given: this has to check the config on
                // screen, not what was saved before it.
                var context = new WatchContext { Config = runnable, State = new MemoryWatchStateStore(), IsTest = true };
                var result = await instance.CheckAsync(context, DateTimeOffset.UtcNow, cts.Token);

                var events = (result.Events ?? new List<WatchEvent>()).Select(e => e.Subject).ToList();

                return new WatchTestResult(result.State != "Error", result.State, result.Detail, events,
                    result.State == "Error" ? result.Detail : null);
            }
            finally
            {
                (instance as IDisposable)?.Dispose();
            }
        }
        catch (OperationCanceledException)
        {
            // This covers both the 45-second limit and the caller cancelling, and both get the
            // same message.
            return new WatchTestResult(false, "Error", null, [], "The test took longer than 45 seconds and was cancelled.");
        }
        catch (Exception ex)
        {
            return new WatchTestResult(false, "Error", null, [], ex.Message);
        }
    }

    /// <summary> One running watch. </summary>
    private sealed class Runtime : IDisposable
    {
        public required WatchConfig Config { get; init; }
        public required string Key { get; init; }
        public required IWatchType Type { get; init; }
        public required IWatchRuntime Instance { get; init; }

        /// <summary>
        /// At most 6 emails per watch in any one hour.
        /// </summary>
        public readonly NotificationThrottle Throttle = new(6, TimeSpan.FromHours(1));
        public readonly object Gate = new();
        /// <summary>
        /// MinValue makes a new or replaced runtime due on the first tick after it is added.
        /// </summary>
        public DateTimeOffset NextDue = DateTimeOffset.MinValue;
        public int InFlight;

        // These are shared between the check task and the dashboard's reads.
        public string State = "Starting";
        public string? Detail;
        public DateTimeOffset? Since;
        public DateTimeOffset? LastCheckAt;
        public int ConsecutiveErrors;
        public bool ErrorReported;

        public void Dispose()
        {
            (Instance as IDisposable)?.Dispose();
        }
    }
}

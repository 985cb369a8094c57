using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.ServiceProcess;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using NotifyMeWhen.Licensing;
using NotifyMeWhen.Notifications;
using Serilog;
using Wolverine;

namespace NotifyMeWhen.Monitoring;

/// <summary>
/// Watches for a Windows service or named application starting and stopping, and emails the watch's
/// recipients when it changes. This polls a live probe rather than reading events, and carries no saved
/// baseline: whatever state it finds on its first check is the state it watches, so there is no alarm flood
/// at install.
///
/// A "Service" is probed through the service control manager. Any other kind is probed by process name,
/// which is looser: it means "this program is running", not "the window is open". The notification says which
/// kind it watched.
/// </summary>
public sealed class StartStopWatchHostedService : Microsoft.Extensions.Hosting.BackgroundService
{
    // Windows error code for "the specified service does not exist as an installed service", which is what
    // ServiceController reports for a name that resolves to nothing.
    private const int ErrorServiceDoesNotExist = 1060;

    /// <summary>
    /// One probe's outcome. NotInstalled is set only for a service name the service control manager
    /// does not know, so the status view can tell that apart from an ordinary stop.
    /// </summary>
    public sealed record ProbeResult(WatchedState State, string Detail, string? DisplayName = null,
        bool NotInstalled = false);

    /// <summary>
    /// The mutable state for one watch, alongside the config that created it. None of this can live on
    /// <see cref="StartStopWatchConfig"/> itself: the store builds a fresh config on every read, so anything
    /// the check loop wrote onto a config object would be lost on the next reload.
    /// </summary>
    private sealed class Runtime
    {
        /// <summary>
        /// The config snapshot this runtime was built from; the check loop reads Enabled,
        /// CheckSeconds and the notify flags from here, not from the store.
        /// </summary>
        public required StartStopWatchConfig Config { get; init; }
        // The serialised form of the config this runtime was built from. Comparing serialised forms is how the
        // watcher notices an edit without needing the config to implement value equality.
        public required string Key { get; init; }
        public required StateChangeTracker Tracker { get; init; }
        // Caps how many confirmed changes per hour for this watch: exactly 6 go out, the 6th carries the cap
        // notice, the rest are counted and left at that. Guards against a service or app crash-looping into
        // hundreds of emails.
        public readonly NotificationThrottle Throttle = new(6, TimeSpan.FromHours(1));

        // 0/1, claimed with an atomic CAS so two ticks cannot both start a probe for the same watch while one
        // is still running. A probe is normally milliseconds; OpenService can stall on a slow machine.
        public int InFlight;

        // Lock for the fields the check task writes and the status read takes: without it, detail could be
        // from one check and lastCheckAt from the next.
        public readonly object Gate = new();

        /// <summary>
        /// MinValue makes a newly built runtime due on the first tick that sees it, so a new or
        /// edited watch is probed within about a second.
        /// </summary>
        public DateTimeOffset NextDue = DateTimeOffset.MinValue;
        /// <summary>
        /// Null until the first probe finishes; the status view uses that to show "Starting"
        /// instead of "Unknown".
        /// </summary>
        public DateTimeOffset? LastCheckAt;
        public string? Detail;
        public bool NotInstalled;
    }

    private readonly IServiceScopeFactory _scopes;
    /// <summary>
    /// Keyed by config Id. The check tasks read it concurrently with the loop's SyncRuntimes, hence
    /// the concurrent dictionary.
    /// </summary>
    private readonly ConcurrentDictionary<string, Runtime> _runtimes = new();
    /// <summary>
    /// Upper bound on how stale the runtimes can get if a change is missed by the counter, for
    /// example an edit made to the database file by something other than the store.
    /// </summary>
    private static readonly TimeSpan ConfigReloadInterval = TimeSpan.FromSeconds(60);

    public StartStopWatchHostedService(IServiceScopeFactory scopes)
    {
        _scopes = scopes;
    }

    /// <inheritdoc />
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Synced on a load cadence, with a change counter on top for edits: ticking at 1 s and
        // re-reading the database each time would cost a connection open per second for settings that change
        // a handful of times a year.
        int seenCounter = -1;
        // MinValue forces a load on the first tick, as does the -1 counter, since the store's
        // counter starts at 0.
        DateTime lastLoad = DateTime.MinValue;
        using PeriodicTimer timer = new(TimeSpan.FromSeconds(1));
        try
        {
            while (await timer.WaitForNextTickAsync(stoppingToken))
            {
                try
                {
                    if (seenCounter != StartStopWatchStore.ChangeCounter
                        || DateTime.UtcNow - lastLoad > ConfigReloadInterval)
                    {
                        // The counter is read before the load, so a write landing during the load
                        // bumps it again and triggers one more reload on the next tick instead of
                        // being missed.
                        seenCounter = StartStopWatchStore.ChangeCounter;
                        lastLoad = DateTime.UtcNow;
                        SyncRuntimes(await StartStopWatchStore.GetAllAsync());
                    }

                    // The whole check loop is gated. While monitoring is not allowed the runtimes simply are not
                    // probed.
                    if (!MonitoringGate.Allowed())
                    {
                        continue;
                    }

                    DateTimeOffset now = DateTimeOffset.UtcNow;
                    foreach (Runtime rt in _runtimes.Values)
                    {
                        // A disabled watch keeps its runtime and tracker, so re-enabling it, which
                        // changes the serialised config, still builds a fresh runtime through
                        // SyncRuntimes.
                        if (!rt.Config.Enabled || now < rt.NextDue)
                        {
                            continue;
                        }

                        // Skip a tick that finds the previous probe still running rather than starting a
                        // second one. Under a tick cadence this is rare, but costs nothing to be safe.
                        if (Interlocked.CompareExchange(ref rt.InFlight, 1, 0) != 0)
                        {
                            continue;
                        }

                        // NextDue is advanced here, at dispatch, rather than by the check task: the loop sees
                        // NextDue before the task has a chance to run, so doing it there would queue the same
                        // watch up over and over.
                        rt.NextDue = now.AddSeconds(rt.Config.CheckSeconds);
                        // Fire-and-forget: CheckOnceAsync catches everything and always clears
                        // InFlight, so a faulted task never leaves the watch stuck.
                        _ = Task.Run(() => CheckOnceAsync(rt, stoppingToken), stoppingToken);
                    }
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // A config or small db read can fail transiently; the next tick retries.
                    Log.Error(ex, "Start/stop watch loop iteration failed");
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    // Keeps _runtimes in step with the store. Existing entries keep their state across a reload unless the
    // config itself changed, in which case they restart from scratch.
    private void SyncRuntimes(List<StartStopWatchConfig> configs)
    {
        HashSet<string> ids = configs.Select(c => c.Id).ToHashSet();
        // ToList takes a snapshot of the keys to remove before removing any of them.
        foreach (string id in _runtimes.Keys.Where(id => !ids.Contains(id)).ToList())
        {
            _runtimes.TryRemove(id, out _);
        }

        foreach (StartStopWatchConfig config in configs)
        {
            // Any field change, including Enabled, recipients or the notify flags, produces a
            // different key and so resets the tracker, the throttle and the confirmed state.
            string key = JsonConvert.SerializeObject(config);
            if (_runtimes.TryGetValue(config.Id, out Runtime? existing) && existing.Key == key)
            {
                continue;
            }

            // Replacing the entry is what makes an in-flight check on the old runtime drop its
            // result at the ReferenceEquals check.
            _runtimes[config.Id] = new Runtime
            {
                Config = config,
                Key = key,
                Tracker = new StateChangeTracker(TimeSpan.FromSeconds(config.ConfirmSeconds)),
            };
        }
    }

    private async Task CheckOnceAsync(Runtime rt, CancellationToken ct)
    {
        try
        {
            // Probe never throws; a failure comes back as Unknown, which the tracker ignores.
            ProbeResult probe = Probe(rt.Config);
            DateTimeOffset now = DateTimeOffset.UtcNow;

            StateTransition transition;
            TimeSpan? previousDuration;
            // Observe and the duration read happen under the same lock as the detail fields, so
            // the status view never sees a transition half applied.
            lock (rt.Gate)
            {
                rt.LastCheckAt = now;
                rt.Detail = probe.Detail;
                rt.NotInstalled = probe.NotInstalled;
                transition = rt.Tracker.Observe(now, probe.State);
                previousDuration = rt.Tracker.PreviousStateDuration;
            }
            if (transition == StateTransition.None)
            {
                return;
            }

            // Confirmed changes always feed the status page, whether or not email is on for them, so a watch
            // with notifications off is still auditable. An edit replaces the whole runtime with a fresh one,
            // so rt may have been swapped out while the probe was running: checking it stops a watch being
            // emailed about its previous configuration.
            if (!_runtimes.TryGetValue(rt.Config.Id, out Runtime? current) || !ReferenceEquals(current, rt))
            {
                return;
            }

            bool started = transition == StateTransition.Started;
            Log.Information("Watch {Name}: {Kind} {Target} {Event}",
                rt.Config.Name, rt.Config.Kind, rt.Config.Target, started ? "started" : "stopped");

            if (started ? !rt.Config.NotifyOnStart : !rt.Config.NotifyOnStop)
            {
                return;
            }

            // The throttle is touched only from this method, and InFlight keeps one check per
            // runtime at a time, so its queue is never used concurrently.
            ThrottleDecision decision = rt.Throttle.TryAcquire(now);
            if (decision == ThrottleDecision.Suppressed)
            {
                Log.Warning("Watch {Name}: email suppressed, too many changes in the last hour", rt.Config.Name);
                return;
            }

            (string subject, string body) = StartStopNotificationText.Build(rt.Config, started,
                Environment.MachineName, probe, rt.Tracker.ConfirmedSince ?? now, previousDuration,
                lastAllowed: decision == ThrottleDecision.AllowedLast);
            // A failure to queue the email is logged inside NotifyAsync; the transition stays
            // confirmed and is not retried.
            await NotifyAsync(rt.Config, (subject, body));
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Start/stop watch {Name} failed unexpectedly", rt.Config.Name);
        }
        finally
        {
            // Cleared in finally so the next due tick can dispatch even after an exception or a
            // cancellation.
            Interlocked.Exchange(ref rt.InFlight, 0);
        }
    }

    /// <summary>
    /// One look at the watched target. Deliberately its own method, with its own catch, so a probe failure
    /// becomes an Unknown observation rather than an exception: silence from the SCM is not the same as a
    /// stopped service, and treating it as "stopped" is what would email on every transient SCM hiccup.
    /// </summary>
    public static ProbeResult Probe(StartStopWatchConfig config)
    {
        try
        {
            // The Kind comparison is exact and case-sensitive: any value other than "Service" is
            // treated as a process name.
            return config.Kind == "Service"
                ? ProbeService(config.Target)
                : ProbeProcess(config.Target);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Could not check {Kind} {Target}", config.Kind, config.Target);
            return new ProbeResult(WatchedState.Unknown, $"Could not check: {ex.Message}");
        }
    }

    // A service stuck in StartPending/StopPending, or paused, is not in either of the two states we watch for,
    // so it reports as Unknown rather than being coerced to Running or Stopped. That is deliberate; see
    // StateChangeTracker.
    private static ProbeResult ProbeService(string serviceName)
    {
        try
        {
            using ServiceController sc = new(serviceName);
            // Reading Status is where an unknown service name surfaces, as an
            // InvalidOperationException wrapping the Win32 error.
            ServiceControllerStatus status = sc.Status;
            string displayName = sc.DisplayName;
            WatchedState state = status switch
            {
                ServiceControllerStatus.Stopped => WatchedState.Stopped,
                ServiceControllerStatus.Running => WatchedState.Running,
                _ => WatchedState.Unknown,
            };
            return new ProbeResult(state, status.ToString(), displayName);
        }
        catch (InvalidOperationException ex) when (ex.InnerException is Win32Exception { NativeErrorCode: ErrorServiceDoesNotExist })
        {
            // Not installed counts as stopped, and the UI says so. The alternative, Unknown, would mean a
            // watcher on a service that is later uninstalled sits forever reporting nothing.
            return new ProbeResult(WatchedState.Stopped, "Not installed", NotInstalled: true);
        }
    }

    /// <summary>
    /// Running means at least one process with this name exists.
    /// </summary>
    private static ProbeResult ProbeProcess(string processName)
    {
        // Fetched outside the try because the finally block needs the array. For example, 12
        // matches shows the 10 lowest PIDs followed by " (+2 more)".
        Process[] matches = Process.GetProcessesByName(processName);
        try
        {
            if (matches.Length == 0)
            {
                return new ProbeResult(WatchedState.Stopped, "Not running");
            }

            // Process objects hold OS handles, so they must be disposed individually.
            string pids = string.Join(", ", matches.Select(p => p.Id).Order().Take(10));
            string more = matches.Length > 10 ? $" (+{matches.Length - 10} more)" : string.Empty;
            return new ProbeResult(WatchedState.Running, $"{matches.Length} running: PID {pids}{more}");
        }
        finally
        {
            foreach (Process process in matches)
            {
                process.Dispose();
            }
        }
    }

    private async Task NotifyAsync(StartStopWatchConfig config, (string Subject, string Body) text)
    {
        try
        {
            using IServiceScope scope = _scopes.CreateScope();
            IMessageBus bus = scope.ServiceProvider.GetRequiredService<IMessageBus>();
            // A fresh scope per send, since this hosted service is a singleton and the message bus
            // is resolved per scope.
            await NotificationPublisher.PublishAsync(bus, "Email", config.Recipients, text.Subject, text.Body);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Could not queue the notification for watch {Name}", config.Name);
        }
    }

    /// <summary>
    /// The status view: every configured watch with its current confirmed state. This is what makes the
    /// no-baseline design livable, since otherwise there would be no way to see that a watch had quietly
    /// latched on the wrong state; the state and how long it has been there are both visible here. A watch
    /// the watcher has not checked yet (just added) shows as starting rather than guessing.
    /// </summary>
    public async Task<List<StartStopWatchView>> GetViewsAsync()
    {
        List<StartStopWatchConfig> configs = await StartStopWatchStore.GetAllAsync();
        List<StartStopWatchView> views = new(configs.Count);
        foreach (StartStopWatchConfig config in configs)
        {
            // A key mismatch means the store has been edited since the last sync; the old
            // runtime's state belongs to the old config, so the watch shows as Starting.
            if (!_runtimes.TryGetValue(config.Id, out Runtime? rt) || rt.Key != JsonConvert.SerializeObject(config))
            {
                views.Add(new StartStopWatchView(config, config.Enabled ? "Starting" : "Disabled", null, null, null));
                continue;
            }

            lock (rt.Gate)
            {
                // The NotInstalled check comes before the confirmed state, so an uninstalled
                // service shows "Not installed" even though it is tracked as Stopped.
                string state = !config.Enabled ? "Disabled"
                    : rt.NotInstalled ? "Not installed"
                    : rt.Tracker.Confirmed switch
                    {
                        WatchedState.Running => "Running",
                        WatchedState.Stopped => "Stopped",
                        _ => rt.LastCheckAt.HasValue ? "Unknown" : "Starting",
                    };
                views.Add(new StartStopWatchView(
                    config, state, rt.Tracker.ConfirmedSince, rt.LastCheckAt, rt.Detail));
            }
        }
        return views;
    }
}

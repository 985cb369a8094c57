/*
 * Runs a once-per-second loop that reloads monitor settings from PingMonitorStore when its change
 * counter moves or a minute has passed. It keeps one Runtime per monitor id in a concurrent
 * dictionary and starts a ping for each enabled monitor whose next due time has arrived. Each
 * Runtime holds the saved config, a JSON snapshot of it used to spot edits, a PingFailureWindow
 * and the latest ping outcome. GetViewsAsync reads that same shared state for the dashboard, and
 * email notifications are queued on the Wolverine message bus from a fresh DI scope per call.
 */
using System.Collections.Concurrent;
using System.Net.NetworkInformation;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

using NotifyMeWhen.Notifications;

using Serilog;

using Wolverine;

namespace NotifyMeWhen.Monitoring;

/// <summary>
/// Runs every configured ping monitor: one Ping per interval per monitor, concurrently (one slow
/// host never delays the others), evaluated through <see cref="PingFailureWindow"/>.
/// </summary>
public sealed partial class PingMonitorHostedService : BackgroundService
{
    /// <summary>
    /// Reloads happen at least this often even when the change counter has not moved.
    /// </summary>
    private static readonly TimeSpan ConfigReloadInterval = TimeSpan.FromSeconds( 60 );
    private static readonly TimeSpan AlertCooldown = TimeSpan.FromMinutes( 5 );

    private readonly IServiceScopeFactory _scopes;
    /// <summary>
    /// Keyed by monitor id. The ping loop replaces and removes entries while dashboard calls read
    /// them, hence a concurrent dictionary.
    /// </summary>
    private readonly ConcurrentDictionary<string, Runtime> _runtimes = new();

    public PingMonitorHostedService( IServiceScopeFactory scopes )
    {
        _scopes = scopes;
    }

    protected override async Task ExecuteAsync( CancellationToken stoppingToken )
    {
        var configs = new List<PingMonitorConfig>();
        // -1 never equals the store's counter, which starts at 0 and only increments, so the first
        // tick always loads the configuration.
        var seenCounter = -1;
        var lastLoad = DateTime.MinValue;

        using var timer = new PeriodicTimer( TimeSpan.FromSeconds( 1 ) );

        try
        {
            while ( await timer.WaitForNextTickAsync( stoppingToken ) )
            {
                try
                {
                    // UI edits land via the shared change counter; the periodic reload is the
                    // safety net for anything that bypassed the store.
                    if ( seenCounter != PingMonitorStore.ChangeCounter || DateTime.UtcNow - lastLoad > ConfigReloadInterval )
                    {
                        seenCounter = PingMonitorStore.ChangeCounter;
                        lastLoad = DateTime.UtcNow;
                        configs = await PingMonitorStore.GetAllAsync();
                        SyncRuntimes( configs );
                    }

                    // When this installation isn't entitled to monitoring, skip pinging
                    // entirely - the saved configuration is untouched.
                    if ( !Licensing.MonitoringGate.Allowed() )
                    {
                        continue;
                    }

                    var now = DateTimeOffset.UtcNow;

                    foreach ( var rt in _runtimes.Values )
                    {
                        // NextDue starts at DateTimeOffset.MinValue, so a new or rebuilt monitor
                        // is pinged on the first tick after it appears.
                        if ( !rt.Config.Enabled || now < rt.NextDue )
                            continue;

                        // Atomically sets InFlight from 0 to 1. Any other previous value means a
                        // ping for this monitor is still running, so this tick skips it rather
                        // than stacking a second one.
                        if ( Interlocked.CompareExchange( ref rt.InFlight, 1, 0 ) != 0 )
                            continue; // previous ping still in progress

                        // The interval is measured from dispatch, not from completion. With
                        // IntervalSeconds 30, the next ping is due 30 s after this tick even if
                        // this ping takes 5 s.
                        rt.NextDue = now.AddSeconds( rt.Config.IntervalSeconds );

                        // Each ping runs on its own thread-pool task and is not awaited, so the
                        // one-second loop keeps its pace no matter how long a ping takes.
                        _ = Task.Run( () => PingOnceAsync( rt, stoppingToken ), stoppingToken );
                    }
                }
                catch ( Exception ex ) when ( ex is not OperationCanceledException )
                {
                    Log.Error( ex, "Ping monitor loop iteration failed" );
                }
            }
        }
        catch ( OperationCanceledException )
        {
            // Normal shutdown.
        }
    }

    private void SyncRuntimes( List<PingMonitorConfig> configs )
    {
        var ids = configs.Select( c => c.Id ).ToHashSet();

        // Drop runtimes for deleted monitors.
        foreach ( var id in _runtimes.Keys.Where( id => !ids.Contains( id ) ).ToList() )
            _runtimes.TryRemove( id, out _ );

        foreach ( var config in configs )
        {
            // The whole config serialized to JSON acts as a change fingerprint. Editing any field,
            // even just the Name or the Recipients, produces a new key, which rebuilds the runtime
            // and discards its failure history and down state.
            var key = Newtonsoft.Json.JsonConvert.SerializeObject( config );

            if ( !_runtimes.TryGetValue( config.Id, out var rt ) || rt.Key != key )
            {
                // New, or the configuration changed: rebuild with a fresh window and state.
                _runtimes[config.Id] = new Runtime
                {
                    Config = config,
                    Key = key,
                    Window = new PingFailureWindow( config.FailureThreshold, TimeSpan.FromSeconds( config.WindowSeconds ) )
                };
            }
        }
    }

    private static async Task<(bool Success, string? Error)> PingAsync( string host, int timeoutMs, CancellationToken ct )
    {
        try
        {
            using var ping = new Ping();
            var reply = await ping.SendPingAsync( host, TimeSpan.FromMilliseconds( timeoutMs ), null, null, ct );

            return reply.Status == IPStatus.Success ? (true, null) : (false, reply.Status.ToString());
        }
        catch ( OperationCanceledException )
        {
            throw;
        }
        catch ( Exception ex )
        {
            // A failure that wraps another exception reports the inner message, which usually
            // names the real cause. A non-success reply reports the IPStatus name instead, for
            // example "TimedOut".
            return (false, ex.InnerException?.Message ?? ex.Message);
        }
    }

    /// <summary>Publishes one ping-monitor email on its own DI scope; failures are logged, never thrown.</summary>
    private async Task NotifyAsync( PingMonitorConfig config, (string Subject, string Body) text )
    {
        try
        {
            // The service keeps only the scope factory, so the message bus is resolved from a
            // short-lived scope that is disposed after the publish.
            using var scope = _scopes.CreateScope();
            var bus = scope.ServiceProvider.GetRequiredService<IMessageBus>();
            await NotificationPublisher.PublishAsync( bus, "Email", config.Recipients, text.Subject, text.Body );
        }
        catch ( Exception ex )
        {
            Log.Error( ex, "Could not queue the notification for ping monitor {Name}", config.Name );
        }
    }

    /// <summary>
    /// Live state for the UI dashboard: configuration plus the last observed ping outcome
    /// and the current up/down state of each monitor.
    /// </summary>
    public async Task<List<PingMonitorView>> GetViewsAsync()
    {
        var configs = await PingMonitorStore.GetAllAsync();
        var views = new List<PingMonitorView>( configs.Count );

        foreach ( var config in configs )
        {
            // A missing runtime, or one built from an older config than the store now holds, means
            // the loop has not synced yet. Such monitors show "Starting", or "Disabled", with no
            // ping data.
            if ( !_runtimes.TryGetValue( config.Id, out var rt ) || rt.Key != Newtonsoft.Json.JsonConvert.SerializeObject( config ) )
            {
                views.Add( new PingMonitorView( config, config.Enabled ? "Starting" : "Disabled", null, null, null, 0, null ) );
                continue;
            }

            lock ( rt.Gate )
            {
                // Checked in priority order: Disabled, then DOWN, then Starting before any ping
                // result exists, then Failing when some failures sit in the window below the
                // threshold, and otherwise Up.
                var status = !config.Enabled
                    ? "Disabled"
                    : rt.Window.IsDown
                        ? "DOWN"
                        : rt.LastOk is null
                            ? "Starting"
                            : rt.Window.FailuresInWindow > 0 ? "Failing" : "Up";

                views.Add( new PingMonitorView( config, status, rt.LastPingAt, rt.LastOk, rt.LastError,
                    rt.Window.FailuresInWindow, rt.Window.DownSince ) );
            }
        }

        return views;
    }

    /// <summary>
    /// Per-monitor mutable state shared between the loop, ping tasks and dashboard reads. The Gate
    /// lock groups the ping-outcome fields so they are read together.
    /// </summary>
    private sealed class Runtime
    {
        /// <summary>
        /// 0 means idle and 1 means a ping is in progress. It is a plain int field so it can be
        /// passed by ref to Interlocked.
        /// </summary>
        public int InFlight;
        public DateTimeOffset? LastPingAt;
        public bool? LastOk;
        public string? LastError;
        public DateTimeOffset? LastDownEmailAt;
        public bool DownEmailSent;

        public required PingMonitorConfig Config { get; init; }

        public required string Key { get; init; }

        public required PingFailureWindow Window { get; init; }

        public readonly object Gate = new();
        public DateTimeOffset NextDue = DateTimeOffset.MinValue;
    }
}

/*
 * Reports Windows services that stay in one pending state (starting, stopping, resuming or
 * pausing) for at least a configured number of minutes. ServiceStuckWatchType describes the
 * settings and builds a ServiceStuckRuntime. On each check the runtime reads all services, keeps
 * the pending ones that match the name filter, and times each service-and-state pair in _since. It
 * then passes the ones over the limit to a ProblemSet, which decides when a new alert or an
 * all-clear is due.
 */
using NotifyMeWhen.Monitoring;
using System.ComponentModel;
using System.ServiceProcess;

namespace NotifyMeWhen.Watches
{
    /// <summary>What a service is doing.</summary>
    public sealed record ServiceReading(string Name, string DisplayName, ServiceControllerStatus Status);

    /// <summary>A service sitting in a pending state - Starting,
    /// Stopping, ContinuePending, PausePending - for too long.
    ///
    /// Those states are supposed to be brief. A service stuck in
    /// Starting is usually a host that won't come up; one in
    /// StopPending is a shutdown that is hanging the machine.</summary>
    public sealed class ServiceStuckWatchType : IWatchType
    {
        public string Type => "svcstuck";

        public WatchTypeInfo GetInfo() => new(
            Type,
            "Service stuck starting or stopping",
            "Email when a Windows service stays in the Starting, Stopping, Pausing or Continuing state for too long.",
            DefaultCheckSeconds: 30, MinCheckSeconds: WatchTypeInfo.MinimumIntervalSeconds, DefaultTimeoutSeconds: 10,
            Fields: new()
            {
                new("Names", "Only services whose name contains (optional)", "Text",
                    Hint: "Comma-separated. Empty means every service on this PC."),
                new("Minutes", "Alert when it has been in between for more than (minutes)", "Number",
                    Default: "5", Required: true, Min: 1, Max: 1440,
                    Hint: "Some services legitimately take a minute or two, especially just after boot."),
                SqlWatchFields.Details("service names", defaultOn: true)
            },
            Notice: "The service names are not secret, but they do leave this PC through the SOLMEVIO email relay. Nothing is restarted or stopped.");

        public string? Validate(WatchConfig config) => null;

        public IWatchRuntime CreateRuntime(WatchConfig config) => new ServiceStuckRuntime(config);
    }

    public sealed class ServiceStuckRuntime : IWatchRuntime
    {
        /// <summary>
        /// The filter is split on commas, trimmed, and empty entries are dropped. An empty array
        /// means every service is checked.
        /// </summary>
        private readonly string[] _filter;
        private readonly TimeSpan _limit;
        private readonly bool _names;
        private readonly Func<IReadOnlyList<ServiceReading>> _read;

        /// <summary>
        /// Maps each "Name|Status" key to the first time that pair was seen pending. Both this map
        /// and _problems live only in this instance, not in ctx.Data.
        /// </summary>
        private readonly Dictionary<string, DateTimeOffset> _since = new(StringComparer.OrdinalIgnoreCase);
        private readonly ProblemSet _problems = new();

        public ServiceStuckRuntime(WatchConfig config, Func<IReadOnlyList<ServiceReading>>? read = null)
        {
            var cfg = new WatchSettings(config);
            _filter = cfg.Str("Names", "").Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
            // The minute value is clamped to between 1 and 1440.
            _limit = TimeSpan.FromMinutes(Math.Clamp(cfg.Int("Minutes", 5), 1, 1440));
            _names = cfg.Bool("IncludeDetails", true);
            _read = read ?? ReadServices;
        }

        private static IReadOnlyList<ServiceReading> ReadServices()
        {
            // Copies the three values out, then disposes each controller. ToList reads them all
            // before returning.
            return ServiceController.GetServices()
                .Select(sc => { using (sc) { return new ServiceReading(sc.ServiceName, sc.DisplayName, sc.Status); } })
                .ToList();
        }

        private static bool IsPending(ServiceControllerStatus s) => s switch
        {
            ServiceControllerStatus.StartPending or ServiceControllerStatus.StopPending
                or ServiceControllerStatus.ContinuePending or ServiceControllerStatus.PausePending => true,
            _ => false
        };

        /// <summary>
        /// This is only called for pending services, so the default branch covers PausePending.
        /// </summary>
        private static string Describe(ServiceControllerStatus s) => s switch
        {
            ServiceControllerStatus.StartPending => "starting",
            ServiceControllerStatus.StopPending => "stopping",
            ServiceControllerStatus.ContinuePending => "resuming",
            _ => "pausing"
        };

        public Task<WatchCheckResult> CheckAsync(WatchContext ctx, DateTimeOffset now, CancellationToken ct)
        {
            IReadOnlyList<ServiceReading> all;
            try
            {
                all = _read();
            }
            catch (Exception e) when (e is InvalidOperationException or Win32Exception)
            {
                // A failed read returns an error and leaves _since and _problems as they were, so
                // the timers survive the failure.
                return Task.FromResult(WatchCheckResult.Error("Couldn't read the services: " + WatchText.Clip(e.Message, 160)));
            }

            // A filter entry matches part of either the service name or the display name, ignoring
            // case, so "sql" matches "MSSQLSERVER".
            var pending = all
                .Where(s => IsPending(s.Status))
                .Where(s => _filter.Length == 0 ||
                            _filter.Any(f => s.Name.Contains(f, StringComparison.OrdinalIgnoreCase)
                                          || s.DisplayName.Contains(f, StringComparison.OrdinalIgnoreCase)))
                .ToList();

            // Keyed on the name AND the state, so a service that moves
            // from "starting" to "stopping" starts its clock again.
            var keyed = pending.ToDictionary(s => s.Name, s => $"{s.Name}|{s.Status}", StringComparer.OrdinalIgnoreCase);

            // ToList takes a snapshot before removal, because the dictionary cannot be changed
            // while it is being enumerated. A pair that stops pending loses its time.
            foreach (var gone in _since.Keys.Where(k => !keyed.ContainsValue(k)).ToList()) _since.Remove(gone);
            // TryAdd keeps the first-seen time for a pair that is still pending, so its clock
            // keeps running.
            foreach (var key in keyed.Values) _since.TryAdd(key, now);

            // Example: a service first seen starting at 10:00 and still starting at 10:05 has 5
            // minutes pending. With a 5-minute limit, 5 is at least 5, so it counts as stuck.
            var stuck = pending.Where(s => now - _since[keyed[s.Name]] >= _limit).ToList();

            var change = _problems.Update(stuck.Select(s => keyed[s.Name]));

            var evidence = pending.Count == 0
                ? "No service is starting or stopping."
                : $"{pending.Count} service(s) in between, {stuck.Count} for over {WatchText.Duration(_limit)}";

            if (change.New.Count > 0)
            {
                // Only the newly stuck services go into the email. Services reported before are
                // left out.
                var fresh = stuck.Where(s => change.New.Contains(keyed[s.Name], StringComparer.OrdinalIgnoreCase)).ToList();

                var lines = new List<string> { "Limit: " + WatchText.Duration(_limit) };
                // With details off, only a count is sent, so no service names go into the email.
                lines.AddRange(_names
                    ? WatchText.Capped(fresh.Select(s => $"{s.DisplayName} ({s.Name}) has been {Describe(s.Status)} for {WatchText.Duration(now - _since[keyed[s.Name]])}").ToList(), 10)
                    : new[] { $"{fresh.Count} service(s)" });

                return Task.FromResult(WatchCheckResult.Alert(evidence,
                    new List<WatchEvent> { WatchText.Alert(ctx, $"{fresh.Count} service(s) are stuck", lines) }));
            }

            // An all-clear still returns Ok, but carries one event saying the problem has ended.
            if (change.AllClear)
                return Task.FromResult(WatchCheckResult.Ok(evidence,
                    new List<WatchEvent> { WatchText.Alert(ctx, "no service is stuck any more") }));

            // Still stuck, already reported. Not an event, so no second email.
            return Task.FromResult(stuck.Count > 0
                ? WatchCheckResult.Alert(evidence, null)
                : WatchCheckResult.Ok(evidence));
        }
    }
}

/*
 * Measures one named program, summed over every running copy, and raises alerts when it passes a
 * fixed limit, grows too much within a time window, or stops running. ProcessLeakWatchType
 * describes the settings and checks them, then hands the config to ProcessLeakRuntime. Each
 * CheckAsync takes one measurement, adds it to a history kept in ctx.Data under TrendKey, and asks
 * WatchAnalytics for a trend verdict. It then sends the limit, growth and not-running conditions
 * through one ConditionSet, so an email is produced only when that set reports a condition as
 * raised or cleared.
 */
using NotifyMeWhen.Monitoring;
using System.ComponentModel;
using System.Diagnostics;
using SysProcess = System.Diagnostics.Process;

namespace NotifyMeWhen.Watches
{
    /// <summary>A program whose memory, handle count or thread count is
    /// going the wrong way.
    ///
    /// The real job is catching a leak, which is a slow climb rather
    /// than a crash, so this has a <b>trend</b>: it compares the latest
    /// reading with what the program was doing some time ago, and says
    /// so when it has gained a lot over a while.
    ///
    /// A limit works too, for the simpler question of whether it is
    /// above a number right now.</summary>
    public sealed class ProcessLeakWatchType : IWatchType
    {
        public const string MetricMemory = "Private memory (MB)";
        public const string MetricHandles = "Handles";
        public const string MetricThreads = "Threads";

        public static readonly string[] Metrics = { MetricMemory, MetricHandles, MetricThreads };

        /// <summary>Where the reading history is kept.</summary>
        public const string TrendKey = "leakTrend";

        public string Type => "procleak";

        public WatchTypeInfo GetInfo() => new(
            Type,
            "Program leaking (memory, handles, threads)",
            "Email when a program keeps growing over hours, or passes a hard limit. Catches leaks long before the machine runs out.",
            DefaultCheckSeconds: 300, MinCheckSeconds: 30,
            Fields: new()
            {
                new("Process", "Program name", "Text", Required: true,
                    Hint: "The name in Task Manager's Details tab without .exe, e.g. sqlservr or w3wp. If several copies run, they are added together."),
                new("Metric", "Measure", "Choice", Default: MetricMemory, Choices: Metrics.ToList()),
                new("GrowthAmount", "Alert when it grows by more than", "Number", Default: "500",
                    Min: 0, Max: 100000000,
                    Hint: "MB, handles or threads, depending on the measure. 0 turns the growth check off."),
                new("WindowHours", "...within (hours)", "Number", Default: "6", Min: 1, Max: 720),
                new("Limit", "Alert when it passes (hard limit)", "Number", Default: "0",
                    Min: 0, Max: 100000000, Hint: "0 turns the limit off."),
                new("AlertNotRunning", "Also tell me when it is not running", "Bool", Default: "false")
            },
            Notice: "A restart of the program starts the measurement again. The growth check needs half the window of readings before it can judge.");

        /// <summary>
        /// Returns null when the settings are acceptable, or otherwise the message to show.
        /// </summary>
        public string? Validate(WatchConfig config)
        {
            var cfg = new WatchSettings(config);
            var name = cfg.Str("Process", "");
            // Rejects anything over 100 characters or containing path or wildcard characters,
            // because the value must be a bare process name and not a path.
            if (name.Length > 100 || name.IndexOfAny(new[] { '\\', '/', ':', '*', '?', '"', '<', '>', '|' }) >= 0)
                return "Enter just the program name, like sqlservr.";
            if (cfg.ChoiceIndex("Metric", Metrics) < 0) return "Choose what to measure.";
            // If both checks are 0, the watch could never alert.
            if (cfg.Int("GrowthAmount", 500) == 0 && cfg.Int("Limit", 0) == 0)
                return "Turn on the growth check, the limit, or both.";
            return null;
        }

        public IWatchRuntime CreateRuntime(WatchConfig config) => new ProcessLeakRuntime(config);
    }

    public sealed class ProcessLeakRuntime : IWatchRuntime
    {
        private readonly string _process;
        private readonly string _metric;
        private readonly double _growth;
        private readonly double _limit;
        private readonly TimeSpan _window;
        private readonly bool _notRunning;
        private readonly Func<string, string, (int Count, double Value)> _measure;

        private readonly ConditionSet _conditions = new(raiseAfter: 2, clearAfter: 2);

        public ProcessLeakRuntime(WatchConfig config, Func<string, string, (int, double)>? measure = null)
        {
            var cfg = new WatchSettings(config);
            // Strips a trailing ".exe" in any letter case, so "w3wp.EXE" becomes "w3wp", which is
            // the form GetProcessesByName expects.
            _process = cfg.Str("Process", "").EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                ? cfg.Str("Process", "")[..^4]
                : cfg.Str("Process", "");
            _metric = cfg.Str("Metric", ProcessLeakWatchType.MetricMemory);
            // Negative values are raised to 0, which turns that check off.
            _growth = Math.Max(0, cfg.Int("GrowthAmount", 500));
            _limit = Math.Max(0, cfg.Int("Limit", 0));
            // Out-of-range hours are clamped, so 0 becomes a one-hour window.
            _window = TimeSpan.FromHours(Math.Clamp(cfg.Int("WindowHours", 6), 1, 720));
            _notRunning = cfg.Bool("AlertNotRunning", false);
            // A caller can pass its own measure function in place of reading real processes.
            _measure = measure ?? Measure;
        }

        /// <summary>Adds the processes that share the name. Readings are
        /// taken from the process itself, which is cheap, unlike WMI,
        /// so this does not need the watch timeout's help.</summary>
        private static (int Count, double Value) Measure(string name, string metric)
        {
            var procs = SysProcess.GetProcessesByName(name);
            double total = 0;
            var count = 0;
            foreach (var p in procs)
            {
                using (p)
                {
                    try
                    {
                        // Any metric other than handles or threads is read as private memory. For
                        // example, two copies at 300 MB and 200 MB return (2, 500).
                        total += metric switch
                        {
                            ProcessLeakWatchType.MetricHandles => p.HandleCount,
                            ProcessLeakWatchType.MetricThreads => p.Threads.Count,
                            _ => p.PrivateMemorySize64 / (1024.0 * 1024.0) // MB
                        };
                        count++;
                    }
                    catch (Exception e) when (e is InvalidOperationException or Win32Exception)
                    {
                        // Exited between the list and the read.
                    }
                }
            }
            // Count includes only the copies that were actually read, so a copy that exits partway
            // through is neither counted nor summed.
            return (count, total);
        }

        public Task<WatchCheckResult> CheckAsync(WatchContext ctx, DateTimeOffset now, CancellationToken ct)
        {
            var events = new List<WatchEvent>();

            // Adds an event only when the ConditionSet reports that the key was raised or cleared.
            // Any other result adds nothing.
            void Apply(string key, bool holds, string raised, IEnumerable<string>? lines, string cleared)
            {
                switch (_conditions.Update(key, holds))
                {
                    case LatchChange.Raised: events.Add(WatchText.Alert(ctx, raised, lines)); break;
                    case LatchChange.Cleared: events.Add(WatchText.Alert(ctx, cleared)); break;
                }
            }

            // Memory is shown with no decimals and an MB suffix, so 512.4 becomes "512 MB". Other
            // measures are shown as bare numbers.
            string M(double v) => _metric == ProcessLeakWatchType.MetricMemory ? $"{v:0} MB" : $"{v:0}";

            var (count, value) = _measure(_process, _metric);

            var stopped = _notRunning && count == 0;
            // This runs every cycle even when AlertNotRunning is off. In that case holds is always
            // false.
            Apply("notrunning", stopped, $"{_process} has stopped running", null, $"{_process} is running again");

            if (count == 0)
            {
                // The measurement starts again once it is back.
                ctx.Data.Remove(ProcessLeakWatchType.TrendKey);

                var gone = _process + " is not running.";
                // An event wins. With no event, a stop that is still in effect stays an alert
                // without a new email.
                return Task.FromResult(events.Count > 0 ? WatchCheckResult.Alert(gone, events)
                     : stopped ? WatchCheckResult.Alert(gone, null)
                     : WatchCheckResult.Ok(gone));
            }

            const string lastKey = "__ProcessLeakRuntime.LastCount";
            const string stableKey = "__ProcessLeakRuntime.StableCount";
            const string restartedKey = "__ProcessLeakRuntime.Restarted";
            // Records the reading in the history, which is trimmed to the window. The two count
            // keys are passed as loseState.
            var sample = WatchAnalytics.Sample(ctx.Data, ProcessLeakWatchType.TrendKey, now, value,
                loseState: new[] { lastKey, stableKey },
                betweenWrites: TimeSpan.FromSeconds(WatchAnalytics.DefaultWriteEverySeconds), keep: _window);
            // Example: with a stored value of 0, a Restarted sample whose Value is 3 sets
            // restarted and stores 3. The next Restarted sample with Value 3 is not greater, so
            // restarted is false and 0 is stored again.
            var restarted = sample.Lost == WatchAnalytics.Lost.Restarted && sample.Value > ctx.Data.GetDouble(restartedKey);
            ctx.Data.Set(restartedKey, restarted ? sample.Value : 0);
            var history = sample.History;
            // With no history yet, start equals the current value, so the growth check sees zero
            // growth.
            var start = history.Count > 0 ? history[0].Value : value;

            // Asks for an upward trend across the window. Judge can also publish its own state
            // through ctx.SetState.
            var verdict = WatchAnalytics.Judge(history, now, _window, direction: 'u', startupScreamForPercent: double.MaxValue, setState: ctx.SetState);

            ctx.SetState("LeakTrend", verdict.Label);
            ctx.SetState(_metric + " now", $"{M(value)}  (was {M(start)})");

            // The limit is inclusive: with a limit of 2000 and a reading of 2000, the program is
            // over the limit.
            var overLimit = _limit > 0 && value >= _limit;
            // All four conditions must hold. The growth comparison is strict: a start of 1200, a
            // reading of 1700 and a GrowthAmount of 500 do not count, because 500 is not more than
            // 500.
            var growing = _growth > 0 && !restarted
                          && verdict.Kind == WatchAnalytics.Kind.Upward
                          && value - start > _growth;

            Apply("limit", overLimit, $"{_process} has passed its limit",
                new[] { $"Limit: {M(_limit)}", $"Now: {M(value)}" }, $"{_process} is back under its limit");
            Apply("growth", growing, $"{_process} keeps growing",
                new[] { verdict.Text, $"Grew from {M(start)} to {M(value)}" }, $"{_process} has stopped growing");

            var evidence = $"{_process} is {M(value)} now";
            // As in the not-running case, a condition that is still true but already reported
            // keeps the result an alert, with no event.
            return Task.FromResult(events.Count > 0 ? WatchCheckResult.Alert(evidence, events)
                 : overLimit || growing ? WatchCheckResult.Alert(evidence, null)
                 : WatchCheckResult.Ok(evidence));
        }
    }

}

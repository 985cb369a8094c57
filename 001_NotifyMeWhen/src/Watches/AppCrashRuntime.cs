namespace NotifyMeWhen.Watches;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using NotifyMeWhen.Monitoring;

/// <summary>
/// Reads the crashes and hangs the Application log gained since the last look, and the windows
/// that are not responding right now. The two readers can be swapped, so the rules can be tested
/// without Windows.
/// </summary>
public sealed class AppCrashRuntime : IWatchRuntime
{
    // The bookmark is the time of the newest crash read; the first look only sets it.
    private const string LastKey = "crashLastUtc";
    private static readonly TimeSpan MaxCatchUp = TimeSpan.FromHours(24);
    private const int MaxEventsPerCheck = 500;

    private readonly string _program;
    private readonly bool _crashes, _wer, _frozen, _names, _details;
    private readonly Func<DateTime, bool, CancellationToken, List<CrashEvent>> _readCrashes;
    private readonly Func<WindowSweep> _sweep;
    private readonly int _frozenChecks;
    // One latch per window seen: raised after that many frozen looks in a row, cleared by one good look.
    private Dictionary<string, AlertLatch> _windows = new(StringComparer.Ordinal);

    public AppCrashRuntime(WatchConfig config,
        Func<DateTime, bool, CancellationToken, List<CrashEvent>>? readCrashes = null, Func<WindowSweep>? sweep = null)
    {
        var f = new WatchSettings(config);
        _program = f.Str("Program");
        _crashes = f.Bool("CheckCrashes", true);
        _wer = f.Bool("AlsoWindowsErrorReports", false);
        _frozen = f.Bool("CheckNotResponding", true);
        _frozenChecks = Math.Clamp(f.Int("NotRespondingChecks", 2), 1, 100);
        _names = f.Bool("IncludeNames", true);
        _details = f.Bool("IncludeDetails", false);
        _readCrashes = readCrashes ?? ReadCrashes;
        _sweep = sweep ?? SweepWindows;
    }

    public async Task<WatchCheckResult> CheckAsync(WatchContext ctx, DateTimeOffset now, CancellationToken ct)
    {
        var events = new List<WatchEvent>();
        var status = new List<string>();
        var alert = false;

        if (_crashes)
        {
            var nowUtc = now.UtcDateTime;
            var firstCheck = !DateTime.TryParse(ctx.State.Get(LastKey), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var lastUtc);
            if (firstCheck) lastUtc = nowUtc;
            else if (nowUtc - lastUtc > MaxCatchUp) lastUtc = nowUtc - MaxCatchUp;
            // The first look counts the last 24 hours; later ones overlap the bookmark slightly.
            var sinceUtc = firstCheck ? nowUtc - MaxCatchUp : lastUtc.AddSeconds(-2);
            var read = (await Task.Run(() => _readCrashes(sinceUtc, _wer, ct), ct)).Where(Matches).ToList();

            if (firstCheck)
            {
                ctx.State.Set(LastKey, nowUtc.ToString("O"));
                status.Add($"{read.Count} crash(es) or hang(s) in the last 24 hours (not reported)");
            }
            else
            {
                // Only crashes newer than the bookmark, which then moves to the newest one read.
                var fresh = read.Where(e => e.TimeUtc > lastUtc).OrderBy(e => e.TimeUtc).ToList();
                if (fresh.Count > 0)
                {
                    ctx.State.Set(LastKey, fresh.Max(e => e.TimeUtc).ToString("O"));
                    alert = true;
                    var what = _names && fresh.Select(e => e.Program).Distinct(StringComparer.OrdinalIgnoreCase).Count() == 1
                        ? $"{fresh[0].Program} {(fresh.Count == 1 ? KindText(fresh[0].Kind) : $"crashed or hung {fresh.Count} times")}"
                        : $"{fresh.Count} program crash(es) or hang(s)";
                    events.Add(WatchText.Alert(ctx, what, _names
                        ? WatchText.Capped(fresh.Select(Describe).ToList(), 10)
                        : [$"{fresh.Count} crash(es) or hang(s). Turn on 'Include the program names' to see which."]));
                }
                status.Add($"{fresh.Count} new crash(es) or hang(s)");
            }
        }

        if (_frozen)
        {
            var sweep = await Task.Run(_sweep, ct);
            var frozen = new List<string>();
            var kept = new Dictionary<string, AlertLatch>(StringComparer.Ordinal);
            foreach (var w in sweep.Windows.Where(w => Matches(w.Name)))
            {
                // Process id and start time together, so a new program that reuses an id is a new
                // window; a window that is gone drops its latch.
                var key = $"{w.Id}:{w.Started?.UtcTicks}";
                var latch = kept[key] = _windows.GetValueOrDefault(key) ?? new AlertLatch(_frozenChecks, 1);
                if (latch.Update(!w.Responding) == LatchChange.Raised) frozen.Add(w.Name);
                alert |= latch.Active;
            }
            _windows = kept;
            if (frozen.Count > 0)
                events.Add(WatchText.Alert(ctx, _names && frozen.Count == 1 ? $"{frozen[0]} is not responding" : $"{frozen.Count} program window(s) not responding",
                    _names ? WatchText.Capped(frozen, 10) : [$"{frozen.Count} window(s). Turn on 'Include the program names' to see which."]));
            // Says what could be seen, not that everything is fine.
            status.Add($"{sweep.Windows.Count} window(s) visible to the service{(sweep.Partial ? " (some programs could not be looked at)" : "")}, "
                + $"{sweep.Windows.Count(w => !w.Responding)} not responding");
        }

        var detail = string.Join("; ", status) + ".";
        return alert ? WatchCheckResult.Alert(detail, events) : WatchCheckResult.Ok(detail, events);
    }

    private bool Matches(CrashEvent e) => Matches(e.Program);

    private bool Matches(string program) => _program.Length == 0 || program.Contains(_program, StringComparison.OrdinalIgnoreCase);

    private static string KindText(string kind) => kind switch { "hang" => "hung", "report" => "crashed (error report)", _ => "crashed" };

    private string Describe(CrashEvent e)
    {
        var line = $"{e.TimeUtc.ToLocalTime():yyyy-MM-dd HH:mm}  {e.Program} {KindText(e.Kind)}";
        if (!_details) return line;
        var parts = new[] { e.Module.Length > 0 ? "module " + e.Module : "", e.Code.Length > 0 ? "code " + e.Code : "", e.Path }.Where(p => p.Length > 0);
        return line + " (" + WatchText.Clip(string.Join(", ", parts), 200) + ")";
    }

    /// <summary>
    /// XPath for Application Error 1000 and Application Hang 1002, and with reports Windows Error
    /// Reporting 1001, written since the given time.
    /// </summary>
    internal static string BuildXPath(DateTime sinceUtc, bool reports)
    {
        var sources = "(Provider[@Name='Application Error'] and EventID=1000) or (Provider[@Name='Application Hang'] and EventID=1002)";
        if (reports) sources += " or (Provider[@Name='Windows Error Reporting'] and EventID=1001)";
        return $"*[System[({sources}) and TimeCreated[@SystemTime>='{sinceUtc.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture)}']]]";
    }

    /// <summary>
    /// One event's fields by position: Application Error gives program 0, module 3, code 6 and
    /// path 10; Application Hang program 0 and path 5; an error report its event name 2 and
    /// P1 (program) 5, P4 (module) 8 and P7 (code) 11. Reports that are not about a program
    /// crashing or hanging give null.
    /// </summary>
    public static CrashEvent? ToCrash(long recordId, DateTime timeUtc, int eventId, IReadOnlyList<object?> p)
    {
        string At(int i) => i < p.Count ? p[i] switch
        {
            null => "",
            uint u => "0x" + u.ToString("x8", CultureInfo.InvariantCulture),
            int n => "0x" + n.ToString("x8", CultureInfo.InvariantCulture),
            var v => WatchText.Clip(Convert.ToString(v, CultureInfo.InvariantCulture), 260),
        } : "";
        return eventId switch
        {
            1000 => new CrashEvent(recordId, timeUtc, eventId, At(0), "crash", At(3), At(6), At(10)),
            1002 => new CrashEvent(recordId, timeUtc, eventId, At(0), "hang", "", "", At(5)),
            1001 when At(2) is var name && (name.Contains("crash", StringComparison.OrdinalIgnoreCase)
                || name.Contains("hang", StringComparison.OrdinalIgnoreCase) || name.StartsWith("BEX", StringComparison.OrdinalIgnoreCase))
                => new CrashEvent(recordId, timeUtc, eventId, At(5), "report", At(8), At(11), ""),
            _ => null,
        };
    }

    private static List<CrashEvent> ReadCrashes(DateTime sinceUtc, bool reports, CancellationToken ct)
    {
        var found = new List<CrashEvent>();
        using var reader = new EventLogReader(new EventLogQuery("Application", PathType.LogName, BuildXPath(sinceUtc, reports)));
        while (found.Count < MaxEventsPerCheck && reader.ReadEvent() is { } ev)
        {
            using (ev)
            {
                ct.ThrowIfCancellationRequested();
                var crash = ToCrash(ev.RecordId ?? 0, (ev.TimeCreated ?? DateTime.UtcNow).ToUniversalTime(), ev.Id,
                    ev.Properties.Select(p => p.Value).ToList());
                if (crash is not null) found.Add(crash);
            }
        }
        return found;
    }

    /// <summary>
    /// Every program with a main window this service can see, and whether it answers. A program
    /// that can't be looked at makes the sweep partial.
    /// </summary>
    private static WindowSweep SweepWindows()
    {
        var windows = new List<WindowReading>();
        var partial = false;
        foreach (var p in Process.GetProcesses())
        {
            using (p)
            {
                try
                {
                    if (p.MainWindowHandle == IntPtr.Zero) continue;
                    DateTimeOffset? started = null;
                    try { started = new DateTimeOffset(p.StartTime); }
                    catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception) { }
                    windows.Add(new WindowReading(p.Id, p.ProcessName, started, p.Responding));
                }
                catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception or NotSupportedException)
                {
                    partial = true;
                }
            }
        }
        return new WindowSweep(windows, partial);
    }
}

/*
 * Watches one program name in one of three modes and raises an email only after a condition holds
 * on several checks in a row. Settings are read and clamped once in the constructor. Each
 * CheckAsync call lists matching processes through _read, turns the selected mode into a
 * true/false condition, and feeds it to an AlertLatch. The latch decides when an alert is raised
 * or cleared: a raise returns an alert event, a clear returns a recovery event, and any other call
 * returns a status only. _streak and the latch carry state between calls, so one instance must
 * live for the whole watch.
 */
namespace NotifyMeWhen.Watches;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using NotifyMeWhen.Monitoring;

/// <summary>
/// Watches one program by name: running when it should not be, fewer copies running than wanted, or running past a set time.
/// </summary>
public sealed class ProcessRuntime : IWatchRuntime
{
    private readonly string _name;
    /// <summary>
    /// Compared against exact phrases in CheckAsync; any other text falls through to the "is not
    /// running" branch.
    /// </summary>
    private readonly string _mode;
    private readonly int _min;
    private readonly TimeSpan _limit;
    private readonly int _checks;
    private readonly Func<string, IReadOnlyList<ProcessInstance>> _read;
    private readonly AlertLatch _latch;
    /// <summary>
    /// Counts consecutive hits only for the status text; the latch, not this counter, decides when
    /// to alert.
    /// </summary>
    private int _streak;

    /// <summary>read substitutes the one place that touches the operating system, so the three checks can be tested.</summary>
    public ProcessRuntime(WatchConfig config, Func<string, IReadOnlyList<ProcessInstance>>? read = null)
    {
        var f = new WatchSettings(config);
        _name = ProcessWatchType.Clean(f.Str("ProcessName"));
        _mode = f.Str("Mode", "is not running");
        // Out-of-range values are pulled into range, so a MinInstances of 0 becomes 1, and Minutes
        // is capped at 43200, which is 30 days.
        _min = Math.Clamp(f.Int("MinInstances", 1), 1, 1000);
        _limit = TimeSpan.FromMinutes(Math.Clamp(f.Int("Minutes", 60), 1, 43200));
        _checks = Math.Clamp(f.Int("ConsecutiveChecks", 2), 1, 100);
        // The latch needs the same number of consecutive hits that the status text promises.
        _latch = new AlertLatch(_checks);
        _read = read ?? ReadProcesses;
    }

    private static IReadOnlyList<ProcessInstance> ReadProcesses(string name)
    {
        var found = new List<ProcessInstance>();
        // Every Process returned holds an OS handle, and the using block disposes it even when the
        // loop continues past an exited copy.
        foreach (var p in Process.GetProcessesByName(name))
        {
            using (p)
            {
                // If HasExited cannot be read, the copy is kept and counted as running.
                try { if (p.HasExited) continue; }
                catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception or NotSupportedException) { }

                DateTimeOffset? started = null;
                try { started = new DateTimeOffset(p.StartTime); }
                // A program that has just exited or is protected cannot say when it started; the copy still counts as running.
                catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception or NotSupportedException or ArgumentOutOfRangeException) { }

                found.Add(new ProcessInstance(p.Id, started));
            }
        }

        return found;
    }

    public async Task<WatchCheckResult> CheckAsync(WatchContext ctx, DateTimeOffset now, CancellationToken ct)
    {
        IReadOnlyList<ProcessInstance> list;
        // Runs the blocking enumeration on the thread pool. Exceptions other than the three
        // filtered types, including cancellation, propagate to the caller.
        try { list = await Task.Run(() => _read(_name), ct); }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception or NotSupportedException)
        {
            return WatchCheckResult.Error("Couldn't list the running programs: " + WatchText.Clip(ex.Message));
        }

        var details = new List<string>();
        bool condition;
        string state;
        string problem;
        string recovered;

        switch (_mode)
        {
            case "is running (and should not be)":
                // Any copy at all counts as running in this mode; MinInstances plays no part.
                condition = list.Count > 0;
                state = list.Count == 0 ? _name + " is not running" : _name + " is running (" + Copies(list.Count) + ")";
                problem = _name + " is running";
                recovered = _name + " is no longer running";
                break;

            case "has been running longer than the minutes below":
                // With no copy running the condition is false, so an active latch clears and the
                // "no longer running too long" recovery is sent.
                if (list.Count == 0)
                {
                    condition = false;
                    state = _name + " is not running";
                    problem = _name + " has been running for more than " + WatchText.Duration(_limit);
                    recovered = _name + " is no longer running too long";
                    break;
                }

                // The oldest copy is the one to judge - a second copy started later does not make the first one shorter-lived.
                var known = list.Where(c => c.Started is not null).ToList();
                // Returns before the streak and latch are updated, so an unreadable start time
                // neither advances nor resets the confirmation count.
                if (known.Count == 0)
                {
                    return WatchCheckResult.Error(_name + " is running, but Windows won't say when it started, so its running time can't be judged.");
                }

                var oldest = known.Min(c => c.Started!.Value);
                // A start time later than now, from clock skew, counts as zero. Example: started
                // 10:00, now 11:30, limit 60 minutes gives 90 minutes, which is over the limit, so
                // the condition is true.
                var running = now > oldest ? now - oldest : TimeSpan.Zero;
                condition = running > _limit;
                state = _name + " has been running for " + WatchText.Duration(running) + " (limit " + WatchText.Duration(_limit) + ")";
                if (known.Count < list.Count) state += "; the start time of " + (list.Count - known.Count) + " other copy(ies) can't be read";
                details.Add("Running since " + oldest.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.CurrentCulture));

                problem = _name + " has been running for more than " + WatchText.Duration(_limit);
                recovered = _name + " is no longer running too long";
                break;

            default: // "is not running"
                // Example: with _min 3 and 2 copies running, the condition is true and the problem
                // text reads "only 2 of the 3 expected copies…".
                condition = list.Count < _min;
                state = _min == 1
                    ? (list.Count == 0 ? _name + " is not running" : _name + " is running (" + Copies(list.Count) + ")")
                    : _name + ": " + Copies(list.Count) + " running, at least " + _min + " expected";
                problem = _min == 1 ? _name + " is not running" : "only " + list.Count + " of the " + _min + " expected copies of " + _name + " are running";
                recovered = _min == 1 ? _name + " is running again" : _name + " has its " + _min + " copies again";
                break;
        }

        _streak = condition ? _streak + 1 : 0;
        var change = _latch.Update(condition);

        var result = condition ? state : state;
        // The hint appears only while the condition holds, the latch is not yet active, and more
        // than one check is required. With _checks at 2, the first hit shows "seen 1 time(s) in a
        // row".
        if (condition && !_latch.Active && _checks > 1) result += " (seen " + _streak + " time(s) in a row; an email follows after " + _checks + ")";

        switch (change)
        {
            case LatchChange.Raised:
                var what = new List<string> { state };
                what.AddRange(details);
                // details is filled only in the running-too-long mode, which reports the start
                // time instead of the confirmation line.
                if (_mode != "has been running longer than the minutes below") what.Add("Confirmed on " + _checks + " check(s) in a row.");
                return WatchCheckResult.Alert(result, new List<WatchEvent> { WatchText.Alert(ctx, problem, what) });

            case LatchChange.Cleared:
                // A recovery is returned as Ok but still carries an event, so the user gets a
                // "running again" style email.
                return WatchCheckResult.Ok(result, new List<WatchEvent> { WatchText.Alert(ctx, recovered, new[] { state }) });

            default:
                // While the latch stays active, every check keeps reporting Alert without a new
                // event, so no repeat email is produced here.
                return _latch.Active ? WatchCheckResult.Alert(result) : WatchCheckResult.Ok(result);
        }
    }

    private static string Copies(int n) => n == 1 ? "1 copy" : n + " copies";
}

/*
 * Checks three groups of Windows health signals on each poll: how long a restart has been pending,
 * the Windows Update install history, and Defender status. The watch type describes the settings
 * form and rejects a config with every check off, then builds a runtime that reads the same keys
 * and defaults. Each poll asks a probe for raw facts, turns each enabled check into a yes/no
 * condition, and feeds it to a shared latch set that emits an email event only when a condition
 * turns on or off. The runtime keeps state between polls: the latch set, a cached update history,
 * and the first time a restart was seen pending, saved in the watch's persisted state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NotifyMeWhen.Monitoring;

namespace NotifyMeWhen.Watches;

/// <summary>
/// Watches the PC's own update and protection health: a restart that has been waiting too long,
/// Windows Update that stops installing or keeps failing, and Defender that is off or out of date.
/// No program names or user data are read or sent: it reads Windows' own update history, restart
/// flags and Defender status.
/// </summary>
public sealed class WindowsHealthWatchType : IWatchType
{
    public string Type => "winhealth";

    /// <summary>
    /// Each Bool field switches a check and the Number after it is its threshold; the keys and
    /// defaults here must match the ones the runtime reads, or the form and the behaviour drift
    /// apart.
    /// </summary>
    public WatchTypeInfo GetInfo()
    {
        return new WatchTypeInfo(
            Type: Type,
            DisplayName: "Windows Update and Defender health",
            Description: "Email when a restart has been waiting too long, Windows Update stops installing or keeps failing, or Defender is off or out of date.",
            MinCheckSeconds: 60,
            DefaultCheckSeconds: 3600,
            Fields:
            [
                new WatchField(
                    Key: "CheckReboot",
                    Label: "Restart pending too long",
                    Kind: "Bool",
                    Default: "true"
                ),
                new WatchField(
                    Key: "RebootHours",
                    Label: "...pending for more than (hours)",
                    Kind: "Number",
                    Default: "72",
                    Min: 1,
                    Max: 24 * 365
                ),
                new WatchField(
                    Key: "CheckUpdateAge",
                    Label: "No update installed for a long time",
                    Kind: "Bool",
                    Default: "true"
                ),
                new WatchField(
                    Key: "UpdateDays",
                    Label: "...no update for (days)",
                    Kind: "Number",
                    Default: "45",
                    Min: 1,
                    Max: 365 * 10,
                    Hint: "Defender definition updates are not counted."
                ),
                new WatchField(
                    Key: "CheckUpdateFailures",
                    Label: "Updates keep failing",
                    Kind: "Bool",
                    Default: "true"
                ),
                new WatchField(
                    Key: "UpdateFailures",
                    Label: "...at least this many failures in 7 days",
                    Kind: "Number",
                    Default: "3",
                    Min: 1,
                    Max: 100
                ),
                new WatchField(
                    Key: "CheckDefender",
                    Label: "Defender turned off",
                    Kind: "Bool",
                    Default: "true",
                    Hint: "Turn this and the next one off if another antivirus product protects this PC."
                ),
                new WatchField(
                    Key: "CheckSignatures",
                    Label: "Defender definitions out of date",
                    Kind: "Bool",
                    Default: "true"
                ),
                new WatchField(
                    Key: "SignatureDays",
                    Label: "...older than (days)",
                    Kind: "Number",
                    Default: "3",
                    Min: 1,
                    Max: 365
                )
            ],
            Notice: "Reads the PC's own update history, restart flags and Defender status. Nothing is changed and no program names or user data are sent."
        );
    }

    public string? Validate(WatchConfig config)
    {
        WatchSettings s = new WatchSettings(config);
        // Each flag defaults to true, so a missing key counts as on; only a config with all five
        // explicitly off is rejected.
        bool any = s.Bool("CheckReboot", true) || s.Bool("CheckUpdateAge", true)
                   || s.Bool("CheckUpdateFailures", true) || s.Bool("CheckDefender", true)
                   || s.Bool("CheckSignatures", true);
        return any ? null : "Turn on at least one check.";
    }

    public IWatchRuntime CreateRuntime(WatchConfig config) => new WindowsHealthRuntime(config);
}

/// <summary>
/// One runtime per watch, kept across polls: the latch set and the history cache live in its
/// fields, so recreating it forgets which alerts were already sent.
/// </summary>
public sealed class WindowsHealthRuntime : IWatchRuntime
{
    private const string RebootSinceKey = "rebootPendingSinceUtc";

    /// <summary>
    /// Update returns Raised or Cleared when a key's state flips, and Condition turns only those
    /// into events.
    /// </summary>
    private readonly ConditionSet _conditions = new(raiseAfter: 1, clearAfter: 1);

    /// <summary>
    /// A caller may pass its own probe; otherwise SystemHealthProbe reads the real machine.
    /// </summary>
    private readonly IWindowsHealthProbe _probe;
    private readonly bool _reboot;
    private readonly bool _updateAge;
    private readonly bool _updateFailures;
    private readonly bool _defender;
    private readonly bool _signatures;
    private readonly TimeSpan _rebootAfter;
    private readonly int _updateDays;
    private readonly int _failureLimit;
    private readonly int _signatureDays;

    /// <summary>
    /// Cached rather than read on every cycle: the update history is slow to read and changes slowly.
    /// </summary>
    private IReadOnlyList<UpdateHistoryEntry>? _history;
    /// <summary>
    /// MinValue together with a null list makes the first History call read the probe.
    /// </summary>
    private DateTimeOffset _historyAt = DateTimeOffset.MinValue;

    public WindowsHealthRuntime(WatchConfig config, IWindowsHealthProbe? probe = null)
    {
        WatchSettings s = new WatchSettings(config);
        _probe = probe ?? new SystemHealthProbe();
        _reboot = s.Bool("CheckReboot", true);
        _updateAge = s.Bool("CheckUpdateAge", true);
        _updateFailures = s.Bool("CheckUpdateFailures", true);
        _defender = s.Bool("CheckDefender", true);
        _signatures = s.Bool("CheckSignatures", true);
        // Values below 1, such as 0 or a negative number, are raised to 1; the default 72 gives a
        // 3-day limit.
        _rebootAfter = TimeSpan.FromHours(Math.Max(1, s.Int("RebootHours", 72)));
        _updateDays = Math.Max(1, s.Int("UpdateDays", 45));
        _failureLimit = Math.Max(1, s.Int("UpdateFailures", 3));
        _signatureDays = Math.Max(1, s.Int("SignatureDays", 3));
    }

    // Titles Windows uses for Defender's own definition and platform packages. These are not counted
    // as Windows updates; Defender's health is this watch's other two checks' business.
    private static readonly string[] DefinitionTitles =
    [
        "Security Intelligence", "Definition Update", "Antimalware Platform", "Antivirus"
    ];

    /// <summary>
    /// A title with no space at all, including an empty one, is treated as a definition update and
    /// so is left out of both update checks, as is any title holding one of the listed phrases in
    /// any letter case.
    /// </summary>
    internal static bool IsDefinitionUpdate(string title)
    {
        return !title.Contains(' ')
               || DefinitionTitles.Any(t => title.Contains(t, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Each group has its own try so a failure in one still lets the others run and report;
    /// cancellation is not caught and reaches the caller.
    /// </summary>
    public Task<WatchCheckResult> CheckAsync(WatchContext ctx, DateTimeOffset now, CancellationToken ct)
    {
        List<WatchEvent> events = new();
        List<string> lines = new();
        List<string> problems = new();

        if (_reboot)
        {
            try
            {
                bool pending = _probe.RebootPending();
                DateTimeOffset? since = null;
                if (pending)
                {
                    // The first pending time survives between polls in ctx.State. If nothing
                    // parsable is stored (first sighting, or the empty string left when a restart
                    // finished), now is used and saved. Example: first seen at 10:00 and still
                    // pending at 13:00 gives 3 hours.
                    since = DateTimeOffset.TryParse(ctx.State.Get(RebootSinceKey),
                        CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var parsed)
                        ? parsed : now;
                    if (parsed == default)
                        ctx.State.Set(RebootSinceKey, now.ToString("O"));
                }
                else if (!string.IsNullOrEmpty(ctx.State.Get(RebootSinceKey)))
                {
                    // Blanking the stored time makes the next pending restart start its clock
                    // afresh.
                    ctx.State.Set(RebootSinceKey, string.Empty);
                }

                // since is null only when no restart is pending, so the duration is zero then.
                TimeSpan pendingFor = since.HasValue ? now - since.Value : TimeSpan.Zero;
                lines.Add(pending ? "restart pending for " + WatchText.Duration(pendingFor) : "no restart pending");
                // Raised only when the restart is pending and has waited at least the limit; with
                // 72 hours, a flag first seen 80 hours ago raises it.
                Condition("reboot", pending && pendingFor >= _rebootAfter, events, ctx,
                    "a Windows restart has been waiting for a long time",
                    [
                        "Pending for " + WatchText.Duration(pendingFor) + "; limit " + WatchText.Duration(_rebootAfter)
                    ],
                    cleared: "the pending Windows restart is done");
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                problems.Add("restart flag: " + ex.Message);
            }
        }

        if (_updateAge || _updateFailures)
        {
            try
            {
                IReadOnlyList<UpdateHistoryEntry> history = History(now);
                if (_updateAge)
                {
                    DateTime? lastGood = history
                        .Where(h => h.IsInstall && h.Succeeded && !IsDefinitionUpdate(h.Title))
                        .Select(h => (DateTime?)h.WhenUtc).Max();

                    // When the history holds no Windows update at all, measure from its oldest
                    // entry and say so in the summary.
                    bool neverSeen = lastGood is null && history.Count > 0;
                    // Example: 20 entries, all Defender definitions, the oldest 60 days old; age
                    // becomes 60 days, which meets the default 45 and raises the alert.
                    if (neverSeen)
                        lastGood = history.Min(h => h.WhenUtc);

                    // Only an empty history reaches here; the updateAge condition is then left as
                    // it was.
                    if (lastGood is null)
                    {
                        lines.Add("no update history");
                    }
                    else
                    {
                        // lastGood is a DateTime taken from WhenUtc, so it is subtracted from
                        // now's UTC DateTime.
                        TimeSpan age = now.UtcDateTime - lastGood.Value;
                        lines.Add(neverSeen
                            ? $"no Windows update in the last {history.Count} history entries (since {WatchText.Duration(age)} ago)"
                            : "last update installed " + WatchText.Duration(age) + " ago");
                        Condition("updateAge", age.TotalDays >= _updateDays, events, ctx,
                            "Windows has not installed an update for a long time",
                            ["Last successful install: " + lastGood.Value.ToLocalTime().ToString("yyyy-MM-dd"),
                             $"Limit: {_updateDays} days"],
                            cleared: "Windows installed an update again");
                    }
                }

                // An entry exactly 7 days old still counts, because the test is less than or
                // equal.
                if (_updateFailures)
                {
                    // "keeps failing" is several failures close together: only the last week counts.
                    int recent = history.Count(h =>
                        h.IsInstall && h.Failed && !IsDefinitionUpdate(h.Title)
                        && now.UtcDateTime - h.WhenUtc <= TimeSpan.FromDays(7));
                    lines.Add($"{recent} update failure(s) in 7 days");
                    Condition("updateFailures", recent >= _failureLimit, events, ctx,
                        $"Windows Update keeps failing ({recent} failures in 7 days)",
                        [$"Limit: {_failureLimit} failures in 7 days"],
                        cleared: "Windows Update is no longer failing");
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                problems.Add("Windows Update history: " + ex.Message);
            }
        }

        if (_defender || _signatures)
        {
            try
            {
                // A null status skips both Defender conditions, so whatever they last latched
                // stays as it was.
                DefenderStatus? defender = _probe.Defender();
                if (defender is null)
                {
                    // Defender isn't managing this PC, e.g. another antivirus product replaced it.
                    lines.Add("Defender isn't managing this PC");
                }
                else
                {
                    if (_defender)
                    {
                        // Either switch off is enough: antivirus on with real-time off still
                        // counts as off.
                        bool off = !defender.AntivirusEnabled || !defender.RealTimeEnabled;
                        lines.Add(off ? "Defender protection is off" : "Defender on");
                        Condition("defender", off, events, ctx,
                            "Microsoft Defender protection is turned off",
                            ["Antivirus " + (defender.AntivirusEnabled ? "on" : "off")
                             + ", real-time protection " + (defender.RealTimeEnabled ? "on" : "off")],
                            cleared: "Microsoft Defender protection is back on");
                    }

                    if (_signatures)
                    {
                        lines.Add($"definitions {defender.SignatureAgeDays} day(s) old");
                        // With the default 3, definitions exactly 3 days old already raise this.
                        Condition("signatures", defender.SignatureAgeDays >= _signatureDays, events, ctx,
                            "Microsoft Defender definitions are out of date",
                            [$"Definitions are {defender.SignatureAgeDays} day(s) old; limit {_signatureDays}"],
                            cleared: "Microsoft Defender definitions are up to date again");
                    }
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                problems.Add("Defender: " + ex.Message);
            }
        }

        string summary = string.Join("; ", lines);
        // Only when something failed to read and no alert is active or changing is the whole poll
        // reported as an error; otherwise the readable parts still go out with the failures
        // appended.
        if (problems.Count > 0 && !_conditions.AnyActive && events.Count == 0)
        {
            return Task.FromResult(WatchCheckResult.Error("Couldn't read: " + string.Join("; ", problems)));
        }

        if (problems.Count > 0)
            summary += " (couldn't read: " + string.Join("; ", problems) + ")";

        // AnyActive covers conditions latched on earlier polls too, so the status stays ALERT
        // until each one clears.
        return Task.FromResult(new WatchCheckResult(
            _conditions.AnyActive ? "ALERT" : "OK",
            summary,
            events));
    }

    /// <summary>
    /// Adds an event only on a transition: a raise carries the detail lines, a clear carries none,
    /// and an unchanged condition adds nothing.
    /// </summary>
    private void Condition(string key, bool holds, List<WatchEvent> events, WatchContext ctx,
        string raised, IEnumerable<string> lines, string cleared)
    {
        switch (_conditions.Update(key, holds))
        {
            case LatchChange.Raised:
                events.Add(WatchText.Alert(ctx, raised, lines));
                return;
            case LatchChange.Cleared:
                events.Add(WatchText.Alert(ctx, cleared, null));
                return;
        }
    }

    /// <summary>
    /// Example: read at 12:00, reused at 12:20, read again at 12:31. If the probe throws, the old
    /// list and time stay, so the next poll tries again.
    /// </summary>
    private IReadOnlyList<UpdateHistoryEntry> History(DateTimeOffset now)
    {
        // Re-read on its own slow clock, not on every poll: at most every 30 minutes.
        // A clock that has been wound back also re-reads, or the cache would be held indefinitely.
        if (_history is null || now - _historyAt > TimeSpan.FromMinutes(30) || now < _historyAt)
        {
            _history = _probe.UpdateHistory();
            _historyAt = now;
        }

        return _history;
    }
}

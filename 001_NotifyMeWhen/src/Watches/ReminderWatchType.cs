using System.Globalization;
using NotifyMeWhen.Monitoring;

namespace NotifyMeWhen.Watches;

/// <summary>
/// The reminder watch: nothing is watched outside, a time comes around and you are emailed
/// what you asked to be reminded about. "Every day at 9:00 buy milk." "Every Monday at nine
/// send the report." "The 15th of every month do the upkeep." "Christmas Eve, 17:00."
/// </summary>
public sealed class ReminderWatchType : IWatchType
{
    /// <summary>
    /// The longest reminder message in characters. It goes into the email's subject and body.
    /// </summary>
    public const int MaxMessageLength = 300;

    // The schedule choices, in the order the watch's form shows them.
    public const string Daily = "Every day";
    public const string Weekly = "Every week on";
    public const string MonthDay = "Every month on day";
    public const string MonthNth = "The Nth weekday of every month (e.g. first Monday)";
    public const string OnceOn = "Once, on a date";

    public static readonly string[] Schedules =
    [
        Daily,
        Weekly,
        MonthDay,
        MonthNth,
        OnceOn,
    ];

    /// <summary>Monday first, all week.</summary>
    public static readonly string[] Weekdays =
    [
        "Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday", "Sunday",
    ];

    /// <summary>
    /// 1 to 28 (every month has one) and 'last day' (whichever of the 28th to 31st ends the
    /// month).
    /// </summary>
    public static readonly string[] Days = [.. Enumerable.Range(1, 28).Select(n => n.ToString(CultureInfo.InvariantCulture)), "last day"];

    /// <summary>Which of that weekday in the month: first to fourth, or 'last'.</summary>
    public static readonly string[] Nths = [ "first", "second", "third", "fourth", "last" ];

    public string Type => "reminder";

    public WatchTypeInfo GetInfo()
    {
        int checkSeconds = 60;
        int maxCheckSeconds = 30;
        List<WatchField> fields =
        [
            new WatchField("Message", "Message", WatchFieldKind.Text, "", Required: true, Hint:
                $"What the email says, up to {MaxMessageLength} characters."),
            new WatchField("Schedule", "Remind me", WatchFieldKind.Choice, Daily, Schedules.ToList()),
            new WatchField("Weekday", "Weekday", WatchFieldKind.Choice, "Monday", Weekdays.ToList(), Hint:
                "Used by 'Every week on' and 'The Nth weekday of every month'."),
            new WatchField("DayOfMonth", "Day of the month", WatchFieldKind.Choice, "1", Days.ToList(), Hint:
                "Used by 'Every month on day'. 'last day' is the 28th, 29th, 30th or 31st, whichever ends the month."),
            new WatchField("Nth", "Which one", WatchFieldKind.Choice, "first", Nths.ToList(), Hint:
                "Used by 'The Nth weekday of every month': 'last' is the last of that weekday in the month."),
            new WatchField("TimeOfDay", "Time of day", WatchFieldKind.Text, "09:00", Required: true, Hint:
                "24-hour clock as HH:mm, in the time zone of this PC, e.g. 09:00 or 17:30."),
            new WatchField("Date", "Date", WatchFieldKind.Text, "", Hint:
                "Only for 'Once, on a date': yyyy-MM-dd, e.g. 2026-12-24."),
            new WatchField("GraceHours", "If the service was stopped, still send it up to this many hours late", WatchFieldKind.Number, "12", Min: 1, Max: 720,
                Hint:
                    "A reminder that came due while the service or the PC was off is sent when it returns, but only within this window; " +
                    "an older one is skipped."),
        ];

        return new WatchTypeInfo(Type, "Recurring reminder",
            "Email yourself a reminder with a message of your own: every day, every week, on a day of the month, on the first Monday " +
            "of the month, or once.",
            checkSeconds, maxCheckSeconds, fields,
            "Each reminder is sent once. Starting (or editing) the watch never sends one for a time that has already passed, so " +
            "there is no first 'baseline' email. Times are this PC's local time. A time the clock skips when it moves forward is " +
            "sent right after the gap, and a time it shows twice is sent once, the first time. The message and the watch name go in " +
            "the email as you typed them. The check runs every minute, so a reminder arrives within about a minute of its time."
        );
    }

    /// <summary>
    /// This runs the same parse the runtime uses, so a watch that passes validation builds the same
    /// rule at check time.
    /// </summary>
    public string Validate(WatchConfig config)
        => ReminderSettings.Parse(new WatchSettings(config), out _);

    public IWatchRuntime CreateRuntime(WatchConfig config)
        => new ReminderRuntime(config, zone: null);
}

/// <summary>The reminder watch's settings, turned into a schedule rule.</summary>
public static class ReminderSettings
{
    /// <summary>Parses the watch's settings. null on success, otherwise the reason.</summary>
    public static string Parse(WatchSettings s, out ReminderRule? rule)
    {
        rule = null;

        string message = s.Str("Message");
        if (message.Length == 0)
        {
            return "Enter the message to be emailed.";
        }
        if (message.Length > ReminderWatchType.MaxMessageLength)
        {
            return $"The message is too long (up to {ReminderWatchType.MaxMessageLength} characters).";
        }

        int schedule = s.ChoiceIndex("Schedule", ReminderWatchType.Schedules);
        if (schedule < 0)
        {
            return "Choose when to be reminded.";
        }
        string timeOfDay = s.Str("TimeOfDay");
        // 24:00 is turned away before parsing, so midnight can only be written as 00:00 and no
        // time of day falls outside 00:00 to 23:59.
        if (timeOfDay.StartsWith("24", StringComparison.Ordinal)
            || !TimeOnly.TryParseExact(timeOfDay, ["HH:mm", "H:mm"], CultureInfo.InvariantCulture, DateTimeStyles.None, out var time))
        {
            return "Time of day must look like 09:00 or 17:30 (24-hour clock).";
        }

        int weekday = s.ChoiceIndex("Weekday", ReminderWatchType.Weekdays);
        // Monday stands in when no weekday is chosen. Only the weekly and Nth-weekday schedules
        // read it, and both return an error first if it is missing.
        DayOfWeek dayOfWeek = weekday < 0 ? DayOfWeek.Monday : WeekdayOf(weekday);

        // The cases follow the index order of Schedules. Reordering that array without changing
        // these cases would change which rule each choice builds.
        switch (schedule)
        {
            case 0:
                // Fields a kind does not use are still filled with fixed values (Monday, 1, 1, no
                // date). This keeps every rule complete whatever its kind.
                rule = new ReminderRule(ReminderKind.Daily, time, DayOfWeek.Monday, 1, 1, null);
                return null;
            case 1:
            {
                if (weekday < 0)
                {
                    return "Choose the weekday.";
                }
                rule = new ReminderRule(ReminderKind.Weekly, time, dayOfWeek, 1, 1, null);
                return null;
            }
            case 2:
            {
                // Index 0 to 27 are days 1 to 28 and index 28 is 'last day'. For example, index 14
                // becomes day 15, and index 28 becomes 0.
                int day = s.ChoiceIndex("DayOfMonth", ReminderWatchType.Days);
                if (day < 0)
                {
                    return "Choose the day of the month (1 to 28, or 'last day').";
                }
                // 'last day' has no day number: 0 is the rule's name for "the last day of the month".
                rule = new ReminderRule(ReminderKind.MonthlyDay, time, DayOfWeek.Monday, day == 28 ? 0 : day + 1, 1, null);
                return null;
            }
            case 3:
            {
                // Index 0 to 3 become 1 to 4 (first to fourth), and index 4 ('last') becomes 0.
                // For example, 'third' is index 2, which becomes 3.
                int nth = s.ChoiceIndex("Nth", ReminderWatchType.Nths);
                if (weekday < 0)
                {
                    return "Choose the weekday.";
                }
                if (nth < 0)
                {
                    return "Choose which one: first, second, third, fourth or last.";
                }
                rule = new ReminderRule(ReminderKind.MonthlyNth, time, dayOfWeek, 1, nth == 4 ? 0 : nth + 1, null);
                return null;
            }
            default:
            {
                // Only the exact yyyy-MM-dd form is accepted. A date already in the past still
                // parses; the runtime then simply finds no upcoming time.
                if (!DateOnly.TryParseExact(s.Str("Date"), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
                {
                    return "Date must look like 2026-12-24 (year-month-day).";
                }
                rule = new ReminderRule(ReminderKind.Once, time, DayOfWeek.Monday, 1, 1, date);
                return null;
            }
        }
    }

    // The options list Monday..Sunday, DayOfWeek runs Sunday=0..Saturday=6, so +1 (mod 7) turns an
    // option index into a DayOfWeek.
    private static System.DayOfWeek WeekdayOf(int index) => (System.DayOfWeek)((index + 1) % 7);
}

/// <summary>
/// The watching done once a minute: if a scheduled time has come around since the last look,
/// email the message, once.
///
/// <para>The watch's whole memory is one stored number, reminderLast: the newest scheduled time at
/// or before the last check, in Unix seconds. A check sends when the newest scheduled time at or
/// before now is later than that number. The first check, with no number stored yet, only saves
/// it and sends nothing, so there is no "it started" email and no reminder for a time that had
/// already passed.</para>
///
/// <para>A daily 9:00 reminder whose service was stopped from 8:50 to 9:05 is sent at 9:05, and is
/// skipped rather than sent if it is older than the grace hours.</para>
/// </summary>
public sealed class ReminderRuntime : IWatchRuntime
{
    private const string LastKey = "reminderLast";

    private readonly ReminderRule? _rule;
    private readonly string? _error;
    private readonly string _message;
    private readonly TimeSpan _grace;
    private readonly TimeSpan _lateAfter;
    private readonly TimeZoneInfo _zone;

    public ReminderRuntime(WatchConfig config, TimeZoneInfo? zone = null)
    {
        var s = new WatchSettings(config);
        // A bad setting is not thrown here. It is kept and reported as an error by every check, so
        // the watch stays listed and shows why it does nothing.
        _error = ReminderSettings.Parse(s, out _rule);
        _message = s.Str("Message");
        // This is clamped to the same 1 to 720 hours as the form field, so a hand-edited value
        // cannot widen or remove the window.
        _grace = TimeSpan.FromHours(Math.Clamp(s.Int("GraceHours", 12), 1, 720));
        // Past three checks (and at least three minutes) a reminder counts as late, and the email says so.
        _lateAfter = TimeSpan.FromSeconds(Math.Max(180, 3 * Math.Max(config.CheckSeconds, 30)));
        _zone = zone ?? TimeZoneInfo.Local;
    }

    public Task<WatchCheckResult> CheckAsync(WatchContext ctx, DateTimeOffset now, CancellationToken ct)
    {
        if (_error != null || _rule == null)
        {
            return Task.FromResult(WatchCheckResult.Error(_error ?? "The reminder isn't set up."));
        }

        // Both times are worked out in _zone, so daylight-saving gaps and repeats are handled
        // where the schedule is calculated, not here.
        DateTimeOffset? previous = ReminderSchedule.PreviousOccurrence(now, _rule, _zone);
        DateTimeOffset? upcoming = ReminderSchedule.NextOccurrence(now, _rule, _zone);
        string status = upcoming.HasValue
            ? $"Next: {Local(upcoming.Value)} (in {WatchText.Duration(upcoming.Value - now)})."
            : "No more reminders: the date has passed.";

        long? last = LoadLast(ctx);
        long? previousUnix = previous?.ToUnixTimeSeconds();

        // The first check: arm silently. No email, and no due time sent late afterwards.
        if (last == null)
        {
            // A test run never writes state, so testing a watch does not arm it and does not use
            // up a due reminder.
            if (!ctx.IsTest)
            {
                // With no earlier occurrence (a once-only date still ahead), 0 is stored. LoadLast
                // reads 0 as armed, not as a first check, so the first real occurrence is later
                // than 0 and is sent.
                ctx.State.Set(LastKey, previousUnix.GetValueOrDefault().ToString(CultureInfo.InvariantCulture));
            }
            string armed = ctx.IsTest ? "Test: the reminder would be sent like this. " + status : "Watching. " + status;
            // The test email shows the next due time, or now when none is left.
            var armedEvents = ctx.IsTest ? new List<WatchEvent> { Email(ctx, upcoming ?? now, late: false) } : null;
            return Task.FromResult(WatchCheckResult.Ok(armed, armedEvents));
        }

        // The newest due time has not moved past the saved one, so this occurrence has already
        // been sent or skipped. This is what keeps each reminder to one email.
        if (previous == null || previousUnix <= last)
        {
            return Task.FromResult(WatchCheckResult.Ok(status));
        }

        // It is here: save it, then send it or say why not.
        DateTimeOffset due = previous.Value;
        // The time is saved before the grace check. A reminder skipped as too old is therefore
        // marked done and is not weighed again at the next check.
        if (!ctx.IsTest)
        {
            ctx.State.Set(LastKey, previousUnix.Value.ToString(CultureInfo.InvariantCulture));
        }

        // For example, with 12 grace hours, a 09:00 reminder found at 20:59 is sent marked late,
        // and one found at 21:01 is skipped.
        TimeSpan age = now - due;
        if (age > _grace)
        {
            return Task.FromResult(WatchCheckResult.Ok(
                $"Skipped the reminder that was due {Local(due)}: it is {WatchText.Duration(age)} ago, more than the " +
                $"{WatchText.Duration(_grace)} allowed, so nothing was sent. {status}"));
        }

        // Only the newest missed time is sent. Several times missed during one outage produce a
        // single email.
        bool lateArrival = age > _lateAfter;
        return Task.FromResult(WatchCheckResult.Ok($"Reminder sent (it was due " + Local(due) + "). " + status,
            [Email(ctx, due, lateArrival)]));
    }

    /// <summary>
    /// The reminder email. A test sends exactly this, to prove the sending works.
    /// The heading is the message, clipped; when it is sent late that is said too.
    /// </summary>
    private WatchEvent Email(WatchContext ctx, DateTimeOffset due, bool late)
    {
        var detail = new List<string> { _message, "Due: " + Local(due) };
        if (late)
        {
            detail.Add("Sent late: this PC or the NotifyMeWhen service was not running at that time.");
        }
        return WatchText.Alert(ctx, "reminder: " + WatchText.Clip(_message, 100), detail);
    }

    private string Local(DateTimeOffset at)
        => TimeZoneInfo.ConvertTime(at, _zone).ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);

    /// <summary>
    /// The saved newest scheduled time at or before the last check; null (also for a missing,
    /// unreadable or negative value) is the first check.
    /// </summary>
    private static long? LoadLast(WatchContext ctx)
        => long.TryParse(ctx.State.Get(LastKey), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
           && value >= 0
            ? value
            : null;
}

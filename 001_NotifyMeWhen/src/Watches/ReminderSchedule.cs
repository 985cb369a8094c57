namespace NotifyMeWhen.Watches;

public enum ReminderKind
{
    Daily = 0,
    /// <summary>Every week on one day.</summary>
    Weekly = 1,
    /// <summary>One day of every month.</summary>
    MonthlyDay = 2,
    /// <summary>The Nth weekday of every month.</summary>
    MonthlyNth = 3,
    /// <summary>One specific date.</summary>
    Once = 4,
}

/// <summary>
/// When one reminder fires. The day is the rule; the hour is when it fires.
/// </summary>
public sealed record ReminderRule(
    ReminderKind Kind,
    TimeOnly Time,
    DayOfWeek Weekday = DayOfWeek.Monday,
    int DayOfMonth = 1,
    int Nth = 1,
    DateOnly? Date = null);

/// <summary>
/// Turns a rule into real dates. Example: "the 3rd Friday of each month,
/// 09:00" needs this, since there's no date to set.
/// </summary>
public static class ReminderSchedule
{
    const int LookAheadDays = 400;
    const int LookBackDays = 70;

    public static bool Matches(DateOnly day, ReminderRule rule) => rule.Kind switch
    {
        ReminderKind.Daily => true,
        ReminderKind.Weekly => day.DayOfWeek == rule.Weekday,
        ReminderKind.MonthlyDay => day.Day == Math.Min(
            rule.DayOfMonth <= 0 ? DateTime.DaysInMonth(day.Year, day.Month) : rule.DayOfMonth,
            DateTime.DaysInMonth(day.Year, day.Month)),
        ReminderKind.MonthlyNth => day == NthWeekday(day.Year, day.Month, rule.Weekday, rule.Nth),
        ReminderKind.Once => rule.Date == day,
        _ => false,
    };

    /// <summary>Nth (1-4) weekday of a month. Any other Nth = the last one.</summary>
    public static DateOnly NthWeekday(int year, int month, DayOfWeek weekday, int nth)
    {
        if (nth < 1 || nth > 4)
        {
            // Last <weekday> of the month.
            var last = new DateOnly(year, month, DateTime.DaysInMonth(year, month));
            // Steps back from the month's last day to the weekday, e.g. last day Wednesday (3),
            // weekday Friday (5): (3-5+7)%7 = 5 days back.
            return last.AddDays(-((int)last.DayOfWeek - (int)weekday + 7) % 7);
        }

        var first = new DateOnly(year, month, 1);
        // Days forward from the 1st to the first such weekday, plus whole weeks, e.g. 1st on
        // Tuesday (2), 3rd Friday (5): 3 + 14 = day 18.
        return first.AddDays(((int)weekday - (int)first.DayOfWeek + 7) % 7 + 7 * (nth - 1));
    }

    /// <summary>A day and an hour on <paramref name="zone"/>, as an instant.</summary>
    public static DateTimeOffset InstantOn(DateOnly day, TimeOnly time, TimeZoneInfo zone)
    {
        var wall = day.ToDateTime(time);
        // In a repeated hour the larger offset is the earlier instant, so the reminder fires on
        // the first pass. A skipped hour keeps the standard offset and lands after the gap.
        var offset = zone.IsAmbiguousTime(wall)
            ? zone.GetAmbiguousTimeOffsets(wall).Max()
            : zone.GetUtcOffset(wall);
        return TimeZoneInfo.ConvertTime(new DateTimeOffset(wall, offset), zone);
    }

    /// <summary>
    /// The first time this rule fires after <paramref name="after"/>, reading
    /// the rule in <paramref name="zone"/> (local time by default). Null for a
    /// one-time date that has already passed.
    /// </summary>
    public static DateTimeOffset? NextOccurrence(DateTimeOffset after, ReminderRule rule, TimeZoneInfo? zone = null)
    {
        zone ??= TimeZoneInfo.Local;

        try
        {
            if (rule.Kind == ReminderKind.Once)
            {
                if (rule.Date is not { } date) return null;
                var fired = InstantOn(date, rule.Time, zone);
                return fired > after ? fired : null;
            }

            // Starting a day early covers a zone whose local date lags the instant's date; fired >
            // after still rejects past times.
            var start = DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(after, zone).DateTime).AddDays(-1);
            // 400 days reaches any monthly rule; a Feb 29 Once rule is handled above, not here.
            for (var i = 0; i <= LookAheadDays; i++)
            {
                var day = start.AddDays(i);
                if (!Matches(day, rule)) continue;

                var fired = InstantOn(day, rule.Time, zone);
                if (fired > after) return fired;
            }
            return null;
        }
        catch (ArgumentOutOfRangeException)
        {
            return null;
        }
    }

    /// <summary>
    /// The most recent time this rule fired at or before
    /// <paramref name="upTo"/>.
    /// </summary>
    public static DateTimeOffset? PreviousOccurrence(DateTimeOffset upTo, ReminderRule rule, TimeZoneInfo? zone = null)
    {
        zone ??= TimeZoneInfo.Local;

        try
        {
            if (rule.Kind == ReminderKind.Once)
            {
                if (rule.Date is not { } date) return null;
                var fired = InstantOn(date, rule.Time, zone);
                return fired <= upTo ? fired : null;
            }

            // Starting a day late mirrors NextOccurrence; fired <= upTo rejects future times.
            var start = DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(upTo, zone).DateTime).AddDays(1);
            // 70 days back covers any weekly or monthly rule.
            for (var i = 0; i <= LookBackDays; i++)
            {
                var day = start.AddDays(-i);
                if (!Matches(day, rule)) continue;

                var fired = InstantOn(day, rule.Time, zone);
                if (fired <= upTo) return fired;
            }
            return null;
        }
        catch (ArgumentOutOfRangeException)
        {
            return null;
        }
    }
}

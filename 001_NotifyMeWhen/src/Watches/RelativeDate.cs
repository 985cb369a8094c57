using System.Globalization;
using System.Text.RegularExpressions;

namespace NotifyMeWhen.Watches;

/// <summary>
/// A report parameter can name a date relative to today ("today", "7 days ago", "start of this month").
/// Such a date is worked out again on every check, from the day the check runs, while an explicit date is
/// left exactly as it was.
/// </summary>
public static partial class RelativeDate
{
    /// <summary>The furthest back an "ago" date may reach, about a hundred years.</summary>
    public const int MaxDaysBack = 36_600;

    /// <summary>
    /// The 250 ms timeout on this and the other patterns limits how long one match can run; every
    /// caller turns a timeout into a plain "not a date".
    /// </summary>
    [GeneratedRegex(@"^(start|end) of (this|last|next) (week|month|year)$", RegexOptions.CultureInvariant, 250)]
    private static partial Regex StartEndPattern();

    [GeneratedRegex(@"^(\d{1,5}) (day|days|week|weeks|month|months) ago$", RegexOptions.CultureInvariant, 250)]
    private static partial Regex AgoPattern();

    [GeneratedRegex(@"\s+", RegexOptions.CultureInvariant, 250)]
    private static partial Regex Spaces();

    /// <summary>Today in the watch's time zone — the zone the schedule runs in.</summary>
    public static DateOnly Today(DateTimeOffset instant, TimeZoneInfo zone)
    {
        return DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(instant, zone).DateTime);
    }

    /// <summary>True when <paramref name="text"/> is a date a report parameter can hold: a keyword, a
    /// start/end of week/month/year, or a number of days/weeks/months ago.</summary>
    public static bool TryResolve(string text, DateOnly today, DayOfWeek weekStart, out DateOnly date)
    {
        date = default;
        // Input is capped at 40 characters before any regex runs. No accepted form is anywhere
        // near that long, so longer text can be rejected without matching.
        if (string.IsNullOrWhiteSpace(text) || text.Length > 40)
        {
            return false;
        }
        string trimmed;
        try
        {
            // Runs of whitespace become one space and case is folded, so "7   Days  ago" matches
            // the same patterns as "7 days ago".
            trimmed = Spaces().Replace(text.Trim().ToLowerInvariant(), " ");
        }
        catch (RegexMatchTimeoutException)
        {
            return false;
        }
        switch (trimmed)
        {
            case "today":
                date = today;
                return true;
            case "yesterday":
                date = today.AddDays(-1);
                return true;
            case "tomorrow":
                date = today.AddDays(1);
                return true;
        }
        try
        {
            var match = StartEndPattern().Match(trimmed);
            if (match.Success)
            {
                var start = match.Groups[1].Value == "start";
                // "this" and any other group value give offset 0. Last and next shift the bound by
                // one whole week, month or year.
                var offset = match.Groups[2].Value switch { "last" => -1, "next" => 1, _ => 0 };
                date = match.Groups[3].Value switch
                {
                    "week" => WeekBound(today, weekStart, offset, start),
                    "month" => MonthBound(today, offset, start),
                    _ => YearBound(today, offset, start),
                };
                return true;
            }
            match = AgoPattern().Match(trimmed);
            if (match.Success && int.TryParse(match.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var amount))
            {
                // Trimming the trailing 's' lets "day" and "days" (and the other singular and
                // plural units) share one branch.
                var unit = match.Groups[2].Value.TrimEnd('s');
                // For this limit only, a month counts as 31 days, so the cap stays on the cautious
                // side. For example, "1181 months ago" is 36 611 days and is refused. The date
                // itself still comes from AddMonths.
                long days = unit switch { "week" => amount * 7L, "month" => amount * 31L, _ => amount };
                if (days > MaxDaysBack)
                {
                    return false;
                }
                // AddMonths clamps to the month's last day: 31 March minus one month gives 29
                // February in a leap year. An ArgumentOutOfRangeException from either Add call is
                // caught below and gives false.
                date = unit == "month" ? today.AddMonths(-amount) : today.AddDays((int)-days);
                return true;
            }
        }
        catch (RegexMatchTimeoutException)
        {
            return false;
        }
        catch (ArgumentOutOfRangeException)
        {
            return false;
        }
        return false;
    }

    private static DateOnly WeekBound(DateOnly today, DayOfWeek weekStart, int offset, bool start)
    {
        // This is the number of days since the week began. For a Wednesday with weekStart Monday
        // it is (3 - 1 + 7) % 7 = 2, so the week starts two days back. The + 7 keeps the value
        // non-negative when weekStart falls later in the week than today, as Saturday does.
        var weekday = ((int)today.DayOfWeek - (int)weekStart + 7) % 7;
        var first = today.AddDays(-weekday + 7 * offset);
        return start ? first : first.AddDays(6);
    }

    private static DateOnly MonthBound(DateOnly today, int offset, bool start)
    {
        // Starting from day 1 means AddMonths never clamps. The end of the month is the first of
        // the following month minus a day, for example 29 February 2024.
        var first = new DateOnly(today.Year, today.Month, 1).AddMonths(offset);
        return start ? first : first.AddMonths(1).AddDays(-1);
    }

    private static DateOnly YearBound(DateOnly today, int offset, bool start)
    {
        var first = new DateOnly(today.Year + offset, 1, 1);
        return start ? first : new DateOnly(today.Year + offset, 12, 31);
    }

    /// <summary>
    /// Only "Sunday" and "Saturday" are recognised, matched exactly as written after trimming.
    /// Anything else, including null, gives Monday.
    /// </summary>
    public static DayOfWeek ParseWeekStart(string? value) => value?.Trim() switch
    {
        "Sunday" => DayOfWeek.Sunday,
        "Saturday" => DayOfWeek.Saturday,
        _ => DayOfWeek.Monday,
    };
}

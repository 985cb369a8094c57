using System;
using System.Globalization;
using Quartz;

namespace NotifyMeWhen.Watches
{
    /// <summary>Outcome of one scheduler tick (pure) for a report with a schedule.</summary>
    public sealed record ReportScheduleDecision(
        bool RunNow,
        DateTimeOffset? Occurrence,
        DateTimeOffset? NextDue,
        bool Store,
        string? Error = null);

    /// <summary>
    /// Cron front end for report schedules - a thin layer over Quartz. <see cref="Check"/> validates an
    /// expression at save time; <see cref="Decide"/> is the scheduler pass's pure decision; <see cref="Format"/> /
    /// <see cref="ParseStored"/> give the round-trip instant one exact canonical representation.
    /// </summary>
    public static class ReportSchedule
    {
        /// <summary>
        /// The minimum gap allowed between two consecutive runs, so a report can run at most every five
        /// minutes.
        /// </summary>
        public static readonly TimeSpan MinimumGap = TimeSpan.FromMinutes(5);

        /// <summary>
        /// Parses <paramref name="expression"/> into a cron via <paramref name="zone"/>. Returns null and sets
        /// <paramref name="error"/> when it is not a valid cron expression. A value longer than 200 chars is
        /// rejected before <see cref="CronExpression"/> parses it.
        /// </summary>
        public static CronExpression? TryCreate(string? expression, TimeZoneInfo zone, out string? error)
        {
            error = null;
            // Null and whitespace-only input both become empty and hit the first error.
            string expr = (expression ?? string.Empty).Trim();
            if (expr.Length == 0)
            {
                error = "Enter a schedule (a cron expression, or use Build...).";
                return null;
            }
            // The length cap runs before Quartz parses, so oversized input never reaches the
            // parser.
            if (expr.Length > 200)
            {
                error = "The schedule is too long.";
                return null;
            }
            try
            {
                return new CronExpression(expr, zone);
            }
            catch (FormatException ex)
            {
                // The parser's message is clipped to 160 characters before it is shown to the
                // user.
                error = "The schedule isn't a valid cron expression: " + WatchText.Clip(ex.Message, 160);
                return null;
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or IndexOutOfRangeException)
            {
                error = "The schedule isn't a valid cron expression (seconds minutes hours day-of-month month day-of-week [year]).";
                return null;
            }
        }

        /// <summary>
        /// null when <paramref name="expression"/> is a valid cron that will run - and that can never beat
        /// <see cref="MinimumGap"/> - otherwise why not, for the UI and the service's save gate. Probes up to
        /// 20 consecutive due times: a degenerate expression (`0 0-4 * * *`, minutes 0 through 4) must be
        /// rejected at save.
        /// </summary>
        public static string? Check(string? expression, TimeZoneInfo zone, DateTimeOffset now)
        {
            CronExpression? cron = TryCreate(expression, zone, out string? error);
            if (cron == null)
                return error;
            DateTimeOffset? previous = cron.GetNextValidTimeAfter(now);
            if (previous == null)
                return "The schedule never runs again.";
            DateTimeOffset anchor = previous.Value;
            // Twenty gaps are probed rather than one, because a cron such as minutes 0 through 4
            // has a one-minute gap and then an hour's wait; a single probe could land on the long
            // gap and pass.
            for (int i = 0; i < 20; i++)
            {
                DateTimeOffset? next = cron.GetNextValidTimeAfter(anchor);
                if (next == null)
                    break;                              // never dues again - fine
                if (next.Value - anchor < MinimumGap)
                    return "A report can run at most every 5 minutes.";
                anchor = next.Value;
            }
            return null;
        }

        /// <summary>
        /// The scheduler pass's pure decision from the cron, the stored next-due and the clock.
        /// With no stored instant it only computes and stores the next one; before the stored instant nothing
        /// runs; once due it runs once for that instant and records the next instant after the clock.
        /// </summary>
        public static ReportScheduleDecision Decide(CronExpression cron, DateTimeOffset? storedNextDue, DateTimeOffset now)
        {
            // A missing instant includes one that ParseStored could not read, so a garbled value
            // is replaced without starting a run.
            if (storedNextDue == null)
            {
                // First decision after enabling: compute the NEXT due instant, start nothing.
                DateTimeOffset? computed = cron.GetNextValidTimeAfter(now);
                return computed == null
                    ? new ReportScheduleDecision(false, null, null, false, "The schedule never runs again.")
                    : new ReportScheduleDecision(false, null, computed.Value, true);
            }
            // Nothing needs storing here, since the stored instant is handed back unchanged.
            if (now < storedNextDue.Value)
                return new ReportScheduleDecision(false, null, storedNextDue, false);       // not due yet
            // The recorded occurrence is the stored due instant, not the clock, so a late pass
            // still reports the time the run was meant for.
            DateTimeOffset occurrence = storedNextDue.Value;
            // Next is computed after the clock, not after the occurrence, so after downtime the
            // missed instants are skipped and only one run happens per pass. Next may be null when
            // the schedule has ended; Store stays true so that null is still recorded.
            DateTimeOffset? next = cron.GetNextValidTimeAfter(now);
            return new ReportScheduleDecision(true, occurrence, next, true);
        }

        /// <summary>Canonical round-trip instant for the entity's NextRunDueAt column: one fixed culture, offset kept.</summary>
        public static string Format(DateTimeOffset value) => value.ToString("O", CultureInfo.InvariantCulture);

        /// <summary>Parses a stored instant (<see cref="Format"/>'s output); null when absent or garbled.</summary>
        public static DateTimeOffset? ParseStored(string? value)
            => DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTimeOffset parsed) ? parsed : null;
    }
}

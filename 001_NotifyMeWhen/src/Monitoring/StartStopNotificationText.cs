/*
 * Builds the subject and HTML body of one start/stop email from a watch's config, the probe result
 * that confirmed the change, and the throttle's last-allowed flag, using Duration to format how
 * long the previous state lasted.
 */
using System.Net;

namespace NotifyMeWhen.Monitoring;

public static class StartStopNotificationText
{
    public static (string Subject, string Body) Build(StartStopWatchConfig c, bool started, string machine,
        StartStopWatchHostedService.ProbeResult probe, DateTimeOffset since, TimeSpan? previousDuration,
        bool lastAllowed)
    {
        // Only the exact, case-sensitive Kind "Service" gets the service label; any other value
        // reads as an application, matching the test Probe uses to choose between the service and
        // process checks.
        string what = c.Kind == "Service" ? "Service" : "Application";
        string verb = started ? "STARTED" : "STOPPED";
        string subject = $"[NotifyMeWhen] {c.Name} {verb} on {machine}";

        // For a service, Target is the short name and DisplayName the long one: showing both is what lets the
        // watcher recognise "wuauserv" when they know it as something else. An application has no display
        // name, so Target is all there is.
        string shown = c.Kind == "Service" && !string.IsNullOrWhiteSpace(probe.DisplayName) && probe.DisplayName != c.Target
            ? $"{Enc(probe.DisplayName)} ({Enc(c.Target)})"
            : Enc(c.Target);

        string verbPast = started ? "started" : "stopped";
        // The previous state is the opposite of the new one, so a start reports how long the
        // target had been stopped; the line is left out when the tracker has no earlier duration.
        string uptimeLine = previousDuration.HasValue
            ? $"It had been {(started ? "stopped" : "running")} for {Duration(previousDuration.Value)}.<br/>"
            : string.Empty;
        // Config and probe text are HTML-encoded before going into the body, and since is shown in
        // this machine's local time with its offset.
        string body = $"<p><b>{what} {shown}</b> {verbPast} on <b>{Enc(machine)}</b>.</p>"
            + $"<p>First seen: {since.ToLocalTime():yyyy-MM-dd HH:mm:ss zzz}<br/>"
            + uptimeLine
            + $"Now: {Enc(probe.Detail)}</p>"
            + (lastAllowed
                ? "<p><i>This watch changed state several times in the last hour. Further changes in the next hour will not be emailed.</i></p>"
                : string.Empty);

        return (subject, body);
    }

    private static string Enc(string value) => WebUtility.HtmlEncode(value);

    /// <summary>
    /// Uses the largest unit that reaches one and truncates the rest. For example, 26h 3m 4s gives
    /// "1d 2h 3m", 90 minutes gives "1h 30m" and 75 seconds gives "1m 15s"; any negative span falls
    /// through to "0s".
    /// </summary>
    public static string Duration(TimeSpan d)
    {
        if (d.TotalDays >= 1)
        {
            return $"{(int)d.TotalDays}d {d.Hours}h {d.Minutes}m";
        }

        if (d.TotalHours >= 1)
        {
            return $"{(int)d.TotalHours}h {d.Minutes}m";
        }

        if (d.TotalMinutes >= 1)
        {
            return $"{d.Minutes}m {d.Seconds}s";
        }

        return $"{Math.Max(0, d.Seconds)}s";
    }
}

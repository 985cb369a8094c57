/*
 * Builds the email subject and HTML body for a monitor going down or recovering, using the config
 * for names and the rule and the evaluation for counts and times. Name, host and error text are
 * HTML-encoded in the body, while the plain-text subject uses them as-is. Times are shown in the
 * server's local zone with offset, or "unknown" when absent.
 */
using System.Net;

namespace NotifyMeWhen.Monitoring;

/// <summary>Subject/body for ping monitor down/recovery emails.</summary>
public static class PingNotificationText
{
    public static (string Subject, string Body) Down( PingMonitorConfig c, PingEvaluation e )
    {
        var subject = $"[NotifyMeWhen] DOWN: {c.Name} ({c.Host})";
        var body = $"<p><b>{Enc( c.Name )}</b> ({Enc( c.Host )}) is not answering pings.</p>" +
                   $"<p>{e.FailuresInWindow} ping(s) failed within {Span( c.WindowSeconds )} (alert rule: {c.FailureThreshold} failures within {Span( c.WindowSeconds )}).<br/>" +
                   $"First failure in this window: {Time( e.FirstFailureAt )}<br/>" +
                   $"Latest error: {Enc( e.LastError ?? "unknown" )}</p>" +
                   ( c.NotifyOnRecovery ? "<p>You will get another email when it answers again.</p>" : string.Empty );

        return ( subject, body );
    }

    public static (string Subject, string Body) Recovered( PingMonitorConfig c, PingEvaluation e, DateTimeOffset at )
    {
        var subject = $"[NotifyMeWhen] Recovered: {c.Name} ({c.Host})";
        var body = $"<p><b>{Enc( c.Name )}</b> ({Enc( c.Host )}) is answering pings again.</p>" +
                   $"<p>Recovered at: {Time( at )}<br/>Down since: {Time( e.DownSince )}</p>";

        return ( subject, body );
    }

    private static string Span( int seconds )
    {
        // Uses the largest whole unit that divides evenly. For example, 3600 gives "1 hour", 7200
        // gives "2 hours", 120 gives "2 minutes", and 90 gives "90 seconds" because 90 is not a
        // whole number of minutes.
        return seconds % 3600 == 0 ? seconds / 3600 == 1 ? "1 hour" : $"{seconds / 3600} hours"
            : seconds % 60 == 0 ? seconds / 60 == 1 ? "1 minute" : $"{seconds / 60} minutes"
            : seconds == 1 ? "1 second" : $"{seconds} seconds";
    }

    private static string Enc( string value ) => WebUtility.HtmlEncode( value );

    private static string Time( DateTimeOffset? value ) => value?.ToLocalTime().ToString( "yyyy-MM-dd HH:mm:ss zzz" ) ?? "unknown";
}

using Serilog;

namespace NotifyMeWhen.Monitoring;

public sealed partial class PingMonitorHostedService
{
    /// <summary>
    /// One ping for one monitor: records the result in its <see cref="PingFailureWindow"/> and
    /// sends the Down / Recovered email the window's transition calls for. A Down within
    /// <see cref="AlertCooldown"/> of the last Down email is held back; a recovery is announced only
    /// when its outage's Down email went out. Always clears <see cref="Runtime.InFlight"/>.
    /// </summary>
    private async Task PingOnceAsync( Runtime rt, CancellationToken ct )
    {
        try
        {
            var (success, error) = await PingAsync( rt.Config.Host, rt.Config.TimeoutMs, ct );
            var now = DateTimeOffset.UtcNow;
            (string Subject, string Body)? text = null;

            lock ( rt.Gate )
            {
                rt.LastPingAt = now;
                rt.LastOk = success;
                rt.LastError = error;

                var evaluation = rt.Window.Record( now, success, error );
                if ( evaluation.Transition == PingTransition.Down )
                {
                    Log.Warning( "Ping monitor {Name}: {Host} is down ({Error})", rt.Config.Name, rt.Config.Host, evaluation.LastError );
                    if ( rt.LastDownEmailAt is null || now - rt.LastDownEmailAt >= AlertCooldown )
                    {
                        rt.DownEmailSent = true;
                        rt.LastDownEmailAt = now;
                        text = PingNotificationText.Down( rt.Config, evaluation );
                    }
                }
                else if ( evaluation.Transition == PingTransition.Recovered )
                {
                    Log.Warning( "Ping monitor {Name}: {Host} answers again", rt.Config.Name, rt.Config.Host );
                    if ( rt.DownEmailSent && rt.Config.NotifyOnRecovery )
                        text = PingNotificationText.Recovered( rt.Config, evaluation, now );
                    rt.DownEmailSent = false;
                }
            }

            if ( text is { } notice )
                await NotifyAsync( rt.Config, notice );
        }
        catch ( OperationCanceledException )
        {
            // Shutdown.
        }
        catch ( Exception ex )
        {
            Log.Error( ex, "Ping monitor {Name} ({Host}) check failed", rt.Config.Name, rt.Config.Host );
        }
        finally
        {
            Interlocked.Exchange( ref rt.InFlight, 0 );
        }
    }
}

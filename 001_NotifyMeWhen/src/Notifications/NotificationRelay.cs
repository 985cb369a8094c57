using RabbitMQ.Client.Exceptions;

namespace NotifyMeWhen.Notifications;

/// <summary>
/// Whether this service can reach the message broker right now.
/// </summary>
public static class NotificationRelay
{
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(3);
    /// <summary>
    /// Attempts, ConnectTimeout and RetryDelay aren't read by any code here.
    /// </summary>
    private const int Attempts = 2;

    /// <summary>Whether notifications can be published to the broker right now.</summary>
    public static bool Available { get; set; }

    /// <summary>Why the broker couldn't be reached, when it couldn't.</summary>
    public static string? Reason { get; private set; }

    private static bool IsLoginRefused(Exception ex)
    {
        // Walks the whole inner-exception chain, because a login refusal can arrive wrapped inside
        // another exception.
        for (var e = ex; e is not null; e = e.InnerException)
            if (e is AuthenticationFailureException or PossibleAuthenticationFailureException)
                return true;

        return false;
    }
}

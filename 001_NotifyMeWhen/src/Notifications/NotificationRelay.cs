using RabbitMQ.Client;
using RabbitMQ.Client.Exceptions;
using TelteFen.RabbitMQ.NotifyMeWhen.Contracts;

namespace NotifyMeWhen.Notifications;

/// <summary>
/// Whether this service can reach the message broker right now.
/// </summary>
public static class NotificationRelay
{
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(3);
    /// <summary>
    /// Tries per endpoint in <see cref="ProbeAsync"/>; ConnectTimeout bounds each try and RetryDelay
    /// separates them.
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

    /// <summary>
    /// Tries the endpoints in order, each up to <see cref="Attempts"/> times with
    /// <see cref="RetryDelay"/> between tries and every connect bounded by
    /// <see cref="ConnectTimeout"/>. The first broker that accepts a connection makes the relay
    /// <see cref="Available"/>; otherwise <see cref="Reason"/> tells why the last try failed. A
    /// refused login is not tried again.
    /// </summary>
    public static async Task<bool> ProbeAsync(List<RabbitMqEndpoint> endpoints)
    {
        Available = false;
        Reason = "no RabbitMQ endpoint is configured";

        foreach (var endpoint in endpoints)
        {
            for (var attempt = 1; attempt <= Attempts; attempt++)
            {
                try
                {
                    var factory = new ConnectionFactory
                    {
                        HostName = endpoint.Host,
                        Port = endpoint.Port,
                        RequestedConnectionTimeout = ConnectTimeout,
                        AutomaticRecoveryEnabled = false,
                    };
                    // A blank user name keeps the broker's default login.
                    if (!string.IsNullOrEmpty(endpoint.UserName))
                    {
                        factory.UserName = endpoint.UserName;
                        factory.Password = endpoint.Password ?? "";
                    }

                    using var timeout = new CancellationTokenSource(ConnectTimeout);
                    await using var connection = await factory.CreateConnectionAsync(timeout.Token);
                    Available = true;
                    Reason = null;
                    return true;
                }
                catch (Exception ex)
                {
                    var loginRefused = IsLoginRefused(ex);
                    Reason = loginRefused
                        ? $"{endpoint.Host}:{endpoint.Port} refused the login"
                        : $"{endpoint.Host}:{endpoint.Port}: {ex.InnerException?.Message ?? ex.Message}";
                    if (loginRefused)
                        break;
                    if (attempt < Attempts)
                        await Task.Delay(RetryDelay);
                }
            }
        }

        return false;
    }
}

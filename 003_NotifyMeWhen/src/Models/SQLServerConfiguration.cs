/*
 * Describes one named SQL Server connection as an immutable record: server, authentication type,
 * domain, login and password, with every field defaulting to an empty string.
 */
namespace NotifyMeWhen.Models;

public record SQLServerConfiguration
{
    public string Id { get; init; } = string.Empty;

    public string ConfigName { get; init; } = string.Empty;

    public string SQLServerName { get; init; } = string.Empty;

    public string AuthType { get; init; } = string.Empty;

    public string Domain { get; init; } = string.Empty;

    public string LoginName { get; init; } = string.Empty;

    public string Password { get; init; } = string.Empty;
}

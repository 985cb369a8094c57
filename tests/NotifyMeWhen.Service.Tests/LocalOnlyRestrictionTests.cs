using System.Net;

namespace NotifyMeWhen.Service.Tests;

[Collection("Service")]
public class LocalOnlyRestrictionTests
{
    /// <summary>Remote callers reach only the heartbeat (which answers 404 for an unknown key);
    /// local callers, IPv4, IPv6 or IPv4-mapped loopback, reach everything.</summary>
    [Theory]
    [InlineData("/api/config", "192.0.2.10", 403)]
    [InlineData("/api/config", "127.0.0.1", 200)]
    [InlineData("/api/config", "::1", 200)]
    [InlineData("/api/config", "::ffff:127.0.0.1", 200)]
    [InlineData("/api/heartbeat/remote-caller-key-0001", "192.0.2.11", 404)]
    [InlineData("/API/Heartbeat/remote-caller-key-0002", "192.0.2.12", 404)]
    [InlineData("/api/heartbeatx/remote-caller-key-0003", "192.0.2.13", 403)]
    public async Task Only_the_heartbeat_is_open_to_remote_callers(string path, string remote, int expected)
    {
        await using var app = await LocalOnlyApp.StartAsync();

        Assert.Equal(expected, await LocalOnlyApp.StatusAsync(app, path, IPAddress.Parse(remote)));
    }
}

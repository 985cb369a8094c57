using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.TestHost;
using NotifyMeWhen.Endpoints;

namespace NotifyMeWhen.Service.Tests;

[Collection("Service")]
public class HeartbeatEndpointTests(ServiceFactory service)
{
    [Fact]
    public async Task Unknown_key_is_not_found()
    {
        using var http = service.Client();

        var response = await http.PostAsync("/api/heartbeat/no-such-heartbeat-key-0001", null);

        Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
    }

    /// <summary>Each caller gets MaxMisses (10) unknown keys per window; after that every request from it is refused.</summary>
    [Fact]
    public async Task A_caller_past_its_misses_is_refused()
    {
        await using var app = await LocalOnlyApp.StartAsync();
        var caller = IPAddress.Parse("203.0.113.77");

        for (var i = 0; i < 10; i++)
            Assert.Equal(404, await LocalOnlyApp.StatusAsync(app, $"/api/heartbeat/unknown-key-{i:D8}", caller));

        Assert.Equal(429, await LocalOnlyApp.StatusAsync(app, "/api/heartbeat/unknown-key-99999999", caller));
        Assert.Equal(404, await LocalOnlyApp.StatusAsync(app, "/api/heartbeat/unknown-key-99999999", IPAddress.Parse("203.0.113.78")));
    }
}

/// <summary>A test host wired the way Program.cs wires it: the local-only middleware first, then
/// a local-only route and the heartbeat; requests carry the remote address the test gives them.</summary>
internal static class LocalOnlyApp
{
    public static async Task<WebApplication> StartAsync()
    {
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseTestServer();
        var app = builder.Build();
        app.UseLocalOnlyExceptHeartbeat();
        app.MapGet("/api/config", () => "config");
        app.MapHeartbeatEndpoints();
        await app.StartAsync();
        return app;
    }

    public static async Task<int> StatusAsync(WebApplication app, string path, IPAddress remote)
    {
        var context = await app.GetTestServer().SendAsync(c =>
        {
            c.Request.Method = HttpMethods.Get;
            c.Request.Path = path;
            c.Connection.RemoteIpAddress = remote;
        });
        return context.Response.StatusCode;
    }
}

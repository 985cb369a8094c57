using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using NotifyMeWhen.Monitoring;

namespace NotifyMeWhen.Service.Tests;

/// <summary>The ping monitors and start/stop watches through /api/monitors and the hosted services
/// Program registers, licensed by the test's own call.</summary>
[Collection("Service")]
public class MonitorTests(ServiceFactory service)
{
    private static readonly string[] Recipients = ["ops@example.com"];

    [Fact]
    public async Task Ping_monitor_finds_localhost_up_and_an_unresolvable_name_down_with_one_notice()
    {
        using var licence = Outbox.Licensed();
        using var http = service.Client();
        var tag = Guid.NewGuid().ToString("N")[..8];
        var up = await Add(http, "/api/monitors/ping", new { name = $"up-{tag}", host = "localhost", intervalSeconds = 1, timeoutMs = 1000, failureThreshold = 1, windowSeconds = 1, recipients = Recipients });
        var down = await Add(http, "/api/monitors/ping", new { name = $"down-{tag}", host = "nmw-no-such-host.invalid", intervalSeconds = 1, timeoutMs = 1000, failureThreshold = 1, windowSeconds = 1, recipients = Recipients });

        async Task<string?> State(string id) =>
            (await http.GetFromJsonAsync<List<PingMonitorView>>("/api/monitors/ping"))!.SingleOrDefault(v => v.Config.Id == id)?.State;
        Assert.True(await Outbox.Eventually(async () => await State(up) == "Up" && await State(down) == "DOWN"));
        await Task.Delay(2500); // more failed pings: still one notice

        Assert.Equal(1, Outbox.Count($"[NotifyMeWhen] DOWN: down-{tag} (nmw-no-such-host.invalid)"));
        Assert.Equal(0, Outbox.Count($"[NotifyMeWhen] DOWN: up-{tag}"));
        Assert.Equal(HttpStatusCode.NoContent, (await http.DeleteAsync($"/api/monitors/ping/{up}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await http.DeleteAsync($"/api/monitors/ping/{up}")).StatusCode);
        Assert.Null(await State(up));
        await http.DeleteAsync($"/api/monitors/ping/{down}");
    }

    /// <summary>While the licence stand-in refuses, a monitor is stored and listed but never pinged.</summary>
    [Fact]
    public async Task Unlicensed_ping_monitor_is_kept_but_not_checked()
    {
        using var http = service.Client();
        var name = "unlicensed-" + Guid.NewGuid().ToString("N")[..8];
        var id = await Add(http, "/api/monitors/ping", new { name, host = "nmw-no-such-host.invalid", intervalSeconds = 1, timeoutMs = 1000, failureThreshold = 1, windowSeconds = 1, recipients = Recipients });

        await Task.Delay(3000);

        var view = (await http.GetFromJsonAsync<List<PingMonitorView>>("/api/monitors/ping"))!.Single(v => v.Config.Id == id);
        Assert.Equal(("Starting", null), (view.State, view.LastPingAt));
        Assert.Equal(0, Outbox.Count($"DOWN: {name}"));
        await http.DeleteAsync($"/api/monitors/ping/{id}");
    }

    [Fact]
    public async Task Start_stop_watch_notices_a_process_starting_and_stopping()
    {
        using var licence = Outbox.Licensed();
        using var http = service.Client();
        var name = "nmw" + Guid.NewGuid().ToString("N")[..10];
        var program = Path.Combine(Path.GetTempPath(), name);
        File.Copy("/bin/sleep", program, true);
        var id = await Add(http, "/api/monitors/startstop", new { name, kind = "process", target = name + ".exe", checkSeconds = 1, confirmSeconds = 0, recipients = Recipients });
        async Task<string?> State() =>
            (await http.GetFromJsonAsync<List<StartStopWatchView>>("/api/monitors/startstop"))!.Single(v => v.Config.Id == id).State;
        Assert.True(await Outbox.Eventually(async () => await State() == "Stopped"));

        using var process = Process.Start(program, "60");
        Assert.True(await Outbox.Eventually(() => Task.FromResult(Outbox.Count($"[NotifyMeWhen] {name} STARTED on") == 1)));
        process.Kill();
        Assert.True(await Outbox.Eventually(() => Task.FromResult(Outbox.Count($"[NotifyMeWhen] {name} STOPPED on") == 1)));

        Assert.Equal(HttpStatusCode.NoContent, (await http.DeleteAsync($"/api/monitors/startstop/{id}")).StatusCode);
        File.Delete(program);
    }

    /// <summary>Bad input answers 400 with the 002 validators' message.</summary>
    [Theory]
    [InlineData("ping", """{"name":"n","host":"","recipients":["ops@example.com"]}""", "Host must be a host name or IP address")]
    [InlineData("ping", """{"name":"n","host":"0.0.0.0","recipients":["ops@example.com"]}""", "Host can't be an unspecified address")]
    [InlineData("ping", """{"name":"n","host":"h","intervalSeconds":60,"timeoutMs":1000,"failureThreshold":5,"windowSeconds":120,"recipients":["ops@example.com"]}""", "Timeframe is too short: 5 failures at one ping every 60s needs at least 300s")]
    [InlineData("ping", """{"name":"n","host":"h","recipients":["not-an-address"]}""", "'not-an-address' is not a valid email address.")]
    [InlineData("startstop", """{"name":"n","kind":"Process","target":"C:\\apps\\tool.exe","recipients":["ops@example.com"]}""", "Application name should be just the program name")]
    [InlineData("startstop", """{"name":"n","kind":"Service","target":"svc","notifyOnStart":false,"notifyOnStop":false,"recipients":["ops@example.com"]}""", "Choose at least one of")]
    [InlineData("startstop", """{"name":"n","kind":"Driver","target":"x","recipients":["ops@example.com"]}""", "Type must be a Windows service or an application.")]
    [InlineData("startstop", """{"name":"n","kind":"Process","target":"tool","recipients":[" "]}""", "At least one email recipient is required.")]
    public async Task Bad_monitor_is_refused_with_the_validator_message(string kind, string json, string error)
    {
        using var http = service.Client();

        var response = await http.PostAsync($"/api/monitors/{kind}", new StringContent(json, System.Text.Encoding.UTF8, "application/json"));

        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.StartsWith(error, JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement.GetProperty("error").GetString());
    }

    /// <summary>Down once the threshold of failures falls inside the window (older ones age out);
    /// Recovered only after two good pings in a row; one Down per outage.</summary>
    [Theory]
    [InlineData("F0 F10 F20", "None None Down")]
    [InlineData("F0 F40 F80 F90", "None None None Down")]
    [InlineData("F0 F1 F2 F3 S4 F5 S6 S7", "None None Down None None None None Recovered")]
    public void Failure_window_turns_down_and_recovers(string pings, string transitions)
    {
        var window = new PingFailureWindow(3, TimeSpan.FromSeconds(60));
        var start = DateTimeOffset.UtcNow;

        var seen = pings.Split(' ').Select(p =>
            window.Record(start.AddSeconds(int.Parse(p[1..])), p[0] == 'S', p[0] == 'F' ? "TimedOut" : null).Transition);

        Assert.Equal(transitions, string.Join(' ', seen));
    }

    private static async Task<string> Add(HttpClient http, string route, object config)
    {
        var response = await http.PostAsJsonAsync(route, config);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement.GetProperty("id").GetString()!;
    }
}

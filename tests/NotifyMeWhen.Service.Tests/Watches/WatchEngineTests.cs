/*
 * Tests the watch engine and the /api/watches routes through the shared running service. It covers
 * a licensed engine noticing a file change and sending one alert, the full route cycle on an
 * unlicensed service, and two types checked directly through WatchEngine.TestAsync. Watches are
 * posted as anonymous objects shaped like the route's JSON, and each test removes the watch and
 * the temporary folder it made.
 */
using System.Net;
using System.Net.Http.Json;
using NotifyMeWhen.Licensing;
using NotifyMeWhen.Monitoring;
using NotifyMeWhen.Watches;

namespace NotifyMeWhen.Service.Tests.Watches;

/// <summary>The watch engine and the /api/watches routes as Program wires them.</summary>
[Collection("Service")]
public class WatchEngineTests(ServiceFactory service)
{
    /// <summary>
    /// A file watch checked every 5 seconds on the given folder and mode, shaped as posted to the
    /// route.
    /// </summary>
    private static object FileWatch(string name, string folder, string mode) => new
    {
        type = "file", name, checkSeconds = 5, recipients = new[] { "ops@example.com" },
        settings = new Dictionary<string, string> { ["Path"] = folder, ["Mode"] = mode },
    };

    /// <summary>
    /// Finds the listed view whose config has this id, or null once the watch is gone.
    /// </summary>
    private static async Task<WatchView?> View(HttpClient http, string id) =>
        (await http.GetFromJsonAsync<List<WatchView>>("/api/watches"))!.SingleOrDefault(v => v.Config.Id == id);

    [Fact]
    public async Task Licensed_engine_checks_a_due_watch_and_publishes_its_alert()
    {
        using var licence = Outbox.Licensed();
        using var http = service.Client();
        // A unique name lets the outbox count only this watch's alerts.
        var name = "nmw-file-" + Guid.NewGuid().ToString("N")[..8];
        var folder = Directory.CreateTempSubdirectory("nmw").FullName;
        var saved = await (await http.PostAsJsonAsync("/api/watches", FileWatch(name, folder, FileWatchType.ModeChanged)))
            .Content.ReadFromJsonAsync<WatchConfig>();

        // The first check takes the folder as it is; the file written after it is the change.
        Assert.True(await Outbox.Eventually(async () => (await View(http, saved!.Id))?.LastCheckAt != null));
        await File.WriteAllTextAsync(Path.Combine(folder, "drop.csv"), "x");
        // Exactly one message tagged with the watch name and a colon is expected once the file
        // appears.
        Assert.True(await Outbox.Eventually(() => Task.FromResult(Outbox.Count(name + ": ") == 1), 20));

        await http.DeleteAsync($"/api/watches/{saved!.Id}");
        Directory.Delete(folder, true);
    }

    [Fact]
    public async Task Watch_routes_list_types_refuse_bad_input_save_list_test_history_and_delete()
    {
        using var http = service.Client();
        var types = await http.GetFromJsonAsync<List<WatchTypeInfo>>("/api/watches/types");
        // The route lists types in registry order.
        Assert.Equal(WatchTypeRegistry.All.Select(t => t.Type), types!.Select(t => t.Type));

        // procleak with no settings lacks its required program name, so the save is refused.
        var bad = await http.PostAsJsonAsync("/api/watches", new { type = "procleak", name = "n", recipients = new[] { "ops@example.com" } });
        Assert.Equal(HttpStatusCode.BadRequest, bad.StatusCode);
        Assert.Contains("'Program name' is required.", await bad.Content.ReadAsStringAsync());

        var folder = Directory.CreateTempSubdirectory("nmw").FullName;
        await File.WriteAllTextAsync(Path.Combine(folder, "a.csv"), "x");
        var saved = await (await http.PostAsJsonAsync("/api/watches", FileWatch("nmw-routes", folder, FileWatchType.ModeStale)))
            .Content.ReadFromJsonAsync<WatchConfig>();

        // Unlicensed: listed, never checked, and the view says why.
        await Task.Delay(1500);
        // After the delay the engine has had time to run, but without a licence the view shows
        // Error with the not-licensed text and no last check time.
        var view = await View(http, saved!.Id);
        Assert.Equal((WatchStates.Error, MonitoringGate.NotLicensedError, null), (view!.State, view.Detail, view.LastCheckAt));

        // The test route checks the watch once even without a licence, and the folder's a.csv
        // makes stale mode report its newest file.
        var test = await (await http.PostAsJsonAsync("/api/watches/test", saved)).Content.ReadFromJsonAsync<WatchTestResult>();
        Assert.Equal((true, WatchStates.Ok), (test!.Ok, test.State));
        Assert.StartsWith("Newest file is", test.Detail);

        Assert.Equal("[]", await http.GetStringAsync($"/api/watches/{saved.Id}/history"));
        // Deleting twice returns 204 the first time and 404 once the watch is gone.
        Assert.Equal(HttpStatusCode.NoContent, (await http.DeleteAsync($"/api/watches/{saved.Id}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await http.DeleteAsync($"/api/watches/{saved.Id}")).StatusCode);
        Assert.Null(await View(http, saved.Id));
        Directory.Delete(folder, true);
    }

    /// <summary>procleak and sql.linkedserver through the registry and the engine's check path: this test's own
    /// process measured against a 1 MB limit; a linked-server check stops at the missing SQL Server configuration.</summary>
    [Theory]
    [InlineData("procleak", "Limit=1", "ALERT", " MB now")]
    [InlineData("sql.linkedserver", "ServerConfig=nmw-none", "Error", "The saved SQL Server configuration 'nmw-none' no longer exists.")]
    public async Task Type_checks_through_the_engine(string type, string setting, string state, string detail)
    {
        // Process is set in both cases, so procleak measures this test's own process. The case's
        // single key=value pair is split on = and added.
        var settings = new Dictionary<string, string> { ["Process"] = System.Diagnostics.Process.GetCurrentProcess().ProcessName };
        settings[setting.Split('=')[0]] = setting.Split('=')[1];
        // TestAsync runs one check outside the schedule. A failed check puts its message in Error,
        // which is why the expected text is matched against Error when Detail is null.
        var result = await WatchEngine.TestAsync(new WatchConfig { Type = type, Name = "w", Settings = settings }, WatchTypeRegistry.Find(type)!, CancellationToken.None);
        Assert.Equal(state, result.State);
        Assert.EndsWith(detail, result.Detail ?? result.Error);
    }
}

using System.Net;
using NotifyMeWhen.Monitoring;
using NotifyMeWhen.Watches;

namespace NotifyMeWhen.Service.Tests;

[Collection("Service")]
public class HeartbeatKnownKeyTests(ServiceFactory service)
{
    [Fact]
    public async Task Known_key_answers_and_stamps_its_watch()
    {
        var id = Guid.NewGuid().ToString("N");
        var key = "known-heartbeat-" + Guid.NewGuid().ToString("N");
        await WatchStore.UpsertAsync(
            new WatchConfig { Id = id, Type = "heartbeat", Name = "test heartbeat", Settings = new() { ["Key"] = key } },
            new HeartbeatWatchType().GetInfo());
        try
        {
            using var http = service.Client();

            var response = await http.GetAsync($"/api/heartbeat/{key}");

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.NotNull(new SqliteWatchStateStore(id).Get("heartbeatLastUtc"));
        }
        finally
        {
            await WatchStore.DeleteAsync(id);
        }
    }
}

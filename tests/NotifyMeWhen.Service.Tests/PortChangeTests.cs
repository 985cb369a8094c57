using System.Diagnostics;
using System.Net;
using System.Text;
using System.Text.Json;

namespace NotifyMeWhen.Service.Tests;

/// <summary>POST /api/config/port with the app's body (ServiceApiClient.UpdateServicePortAsync) on
/// the built service as its own process: the port is saved to its settings and the service
/// restarts on it. Its own settings file (environment "PortTests") names the first port.</summary>
public class PortChangeTests
{
    private static readonly string SettingsFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "NotifyMeWhen", "Configs", "appsettings.PortTests.json");

    [Fact]
    public async Task The_service_restarts_on_the_new_port()
    {
        int oldPort = PortFallbackTests.FreePort(), newPort = PortFallbackTests.FreePort();
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile)!);
        File.WriteAllText(SettingsFile, $$"""{ "AppConfiguration": { "ServiceAPIPort": {{oldPort}}, "RabbitMQ_Endpoints": [] } }""");
        var start = new ProcessStartInfo("dotnet") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(typeof(Program).Assembly.Location);
        start.Environment["ASPNETCORE_ENVIRONMENT"] = "PortTests";
        using var first = Process.Start(start)!;
        first.OutputDataReceived += (_, _) => { };
        first.ErrorDataReceived += (_, _) => { };
        first.BeginOutputReadLine();
        first.BeginErrorReadLine();
        int restarted = 0;
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(2) };
        try
        {
            Assert.True(await Answers(http, oldPort), "the service never answered on its first port");

            var answer = await http.PostAsync($"http://localhost:{oldPort}/api/config/port",
                new StringContent(JsonSerializer.Serialize(new { NewPort = newPort }), Encoding.UTF8, "application/json"));

            Assert.Equal(HttpStatusCode.OK, answer.StatusCode);
            var body = JsonDocument.Parse(await answer.Content.ReadAsStringAsync()).RootElement;
            Assert.Equal((oldPort, "5 seconds"), (body.GetProperty("currentPort").GetInt32(), body.GetProperty("restartDelay").GetString()));
            Assert.Contains($"\"ServiceAPIPort\": {newPort}", File.ReadAllText(SettingsFile));
            restarted = ChildOf(first);
            Assert.True(restarted > 0, "the service started no new copy of itself");
            Assert.True(first.WaitForExit(30_000), "the old copy did not stop");
            Assert.True(await Answers(http, newPort), "the service never answered on the new port");
        }
        finally
        {
            if (!first.HasExited) first.Kill();
            if (restarted > 0) try { Process.GetProcessById(restarted).Kill(); } catch (ArgumentException) { }
            File.Delete(SettingsFile);
        }
    }

    private static async Task<bool> Answers(HttpClient http, int port)
    {
        for (var until = DateTime.UtcNow.AddSeconds(90); DateTime.UtcNow < until; await Task.Delay(250))
        {
            try
            {
                var config = JsonDocument.Parse(await http.GetStringAsync($"http://localhost:{port}/api/config")).RootElement;
                return config.GetProperty("serviceAPIPort").GetInt32() == port;
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { }
        }
        return false;
    }

    /// <summary>The process the given one started, read from /proc while it still runs.</summary>
    private static int ChildOf(Process parent)
    {
        for (var until = DateTime.UtcNow.AddSeconds(20); DateTime.UtcNow < until && !parent.HasExited; Thread.Sleep(100))
        {
            try
            {
                foreach (var task in Directory.GetDirectories($"/proc/{parent.Id}/task"))
                    if (File.ReadAllText(Path.Combine(task, "children")).Split(' ', StringSplitOptions.RemoveEmptyEntries) is [var pid, ..])
                        return int.Parse(pid);
            }
            catch (IOException) { }
        }
        return 0;
    }
}

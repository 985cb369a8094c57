using System.Net.Http.Json;
using System.Text.Json;
using NotifyMeWhen.Monitoring;
using NotifyMeWhen.Watches;

namespace NotifyMeWhen.Service.Tests.Watches;

/// <summary>The SQL Server watch types against a saved configuration whose server does not answer (nothing listens on 127.0.0.1 port 1).</summary>
[Collection("Service")]
public class SqlWatchTests(ServiceFactory service)
{
    private const string Unreachable = "nmw-unreachable";

    private static List<string> SqlTypeKeys() => WatchTypeRegistry.All
        .Where(t => t.Type.StartsWith("sql", StringComparison.Ordinal)).Select(t => t.Type).ToList();

    public static TheoryData<string> SqlTypes() => [.. SqlTypeKeys()];

    /// <summary>Saves the configuration the app's SQL Server dialog would (POST /api/config/sqlserver) once.</summary>
    private async Task SaveUnreachableConfig(HttpClient http)
    {
        var saved0 = await http.GetFromJsonAsync<List<JsonElement>>("/api/config/sqlservers");
        if (saved0!.Any(c => c.GetProperty("configName").GetString() == Unreachable)) return;
        var saved = await http.PostAsJsonAsync("/api/config/sqlserver", new Dictionary<string, string>
        {
            ["Action"] = "new", ["ConfigID"] = Guid.NewGuid().ToString(), ["ConfigurationName"] = Unreachable,
            ["SQLServerName"] = "127.0.0.1,1", ["AuthenticationType"] = "SQLServer", ["Domain"] = "",
            ["Username"] = "watch", ["Password"] = "pw",
        });
        saved.EnsureSuccessStatusCode();
    }

    /// <summary>Values for the required fields that have no default.</summary>
    private static readonly Dictionary<string, string> Filled = new()
    {
        ["ServerConfig"] = Unreachable, ["ServerConfigB"] = Unreachable, ["DatabaseB"] = "Copy", ["Database"] = "App", ["Query"] = "SELECT 1 AS n",
    };

    /// <summary>All the checks are started together on the first case (a refused connection takes SqlClient's
    /// whole 10-second connect timeout), and each case reads its own answer.</summary>
    private static Task<Dictionary<string, (bool Ok, string Body)>>? _answers;

    private async Task<Dictionary<string, (bool Ok, string Body)>> CheckAll()
    {
        using var http = service.Client();
        await SaveUnreachableConfig(http);
        var checks = SqlTypeKeys().Select(async typeKey =>
        {
            var config = new WatchConfig
            {
                Id = Guid.NewGuid().ToString(), Type = typeKey, Name = "t", Enabled = false, CheckSeconds = 3600, Recipients = ["ops@example.com"],
                Settings = WatchTypeRegistry.Find(typeKey)!.GetInfo().Fields.ToDictionary(f => f.Key, f => Filled.GetValueOrDefault(f.Key) ?? f.Default ?? ""),
            };
            var answer = await http.PostAsJsonAsync("/api/watches/test", config);
            return (typeKey, answer.IsSuccessStatusCode, await answer.Content.ReadAsStringAsync());
        });
        return (await Task.WhenAll(checks)).ToDictionary(a => a.typeKey, a => (a.IsSuccessStatusCode, a.Item3));
    }

    [Theory]
    [MemberData(nameof(SqlTypes))]
    public async Task Sql_type_checks_through_its_saved_configuration_and_reports_the_connection_error(string typeKey)
    {
        var (ok, body) = (await (_answers ??= CheckAll()))[typeKey];
        Assert.True(ok, body);
        var result = JsonDocument.Parse(body).RootElement;
        Assert.Equal("Error", result.GetProperty("state").GetString());
        Assert.Contains("error occurred while establishing a connection to SQL Server", result.GetProperty("error").GetString());
    }
}

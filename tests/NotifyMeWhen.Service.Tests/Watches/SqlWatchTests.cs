/*
 * Runs every registered SQL watch type through the running service's watch test route, using a
 * saved SQL Server configuration that points at a loopback port where nothing listens, so each
 * type reaches a real connection attempt and fails. Other tests cover field validation that
 * refuses input before any connection, and the patch watch against a local HTTP server answering
 * as the version service. A further test runs a due scheduled report delivered to local SMTP and
 * webhook listeners, then reads it back through the runs route. Settings are filled from each
 * type's own field list, so a new SQL type is covered without changing these tests.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using NotifyMeWhen.Monitoring;
using NotifyMeWhen.Watches;

namespace NotifyMeWhen.Service.Tests.Watches;

/// <summary>The SQL Server watch types against a saved configuration whose server does not answer (nothing listens on 127.0.0.1 port 1).</summary>
[Collection("Service")]
public class SqlWatchTests(ServiceFactory service)
{
    /// <summary>
    /// The saved configuration name shared by these tests; the service keeps it between tests.
    /// </summary>
    private const string Unreachable = "nmw-unreachable";

    /// <summary>
    /// Every registry type whose key starts with sql, compared ordinally, so a new SQL type joins
    /// the theory below automatically.
    /// </summary>
    private static List<string> SqlTypeKeys() => WatchTypeRegistry.All
        .Where(t => t.Type.StartsWith("sql", StringComparison.Ordinal)).Select(t => t.Type).ToList();

    public static TheoryData<string> SqlTypes() => [.. SqlTypeKeys()];

    /// <summary>Saves the configuration the app's SQL Server dialog would (POST /api/config/sqlserver) once.</summary>
    private async Task SaveUnreachableConfig(HttpClient http)
    {
        // The saved list is read first because the shared service keeps configurations across
        // tests, so the save runs only once per service.
        var saved0 = await http.GetFromJsonAsync<List<JsonElement>>("/api/config/sqlservers");
        if (saved0!.Any(c => c.GetProperty("configName").GetString() == Unreachable)) return;
        // Port 1 on the loopback address is written in SqlClient's host,port form. The login only
        // has to be well formed, since no server answers.
        var saved = await http.PostAsJsonAsync("/api/config/sqlserver", new Dictionary<string, string>
        {
            ["Action"] = "new", ["Id"] = Guid.NewGuid().ToString(), ["ConfigName"] = Unreachable,
            ["SQLServerName"] = "127.0.0.1,1", ["AuthType"] = "SQL", ["Domain"] = "",
            ["LoginName"] = "watch", ["Password"] = "pw",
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

    /// <summary>
    /// Every type's check is posted at once and awaited with Task.WhenAll, so the connect timeouts
    /// overlap instead of adding up. The result maps each type key to whether the route succeeded
    /// and to its body.
    /// </summary>
    private async Task<Dictionary<string, (bool Ok, string Body)>> CheckAll()
    {
        using var http = service.Client();
        await SaveUnreachableConfig(http);
        var checks = SqlTypeKeys().Select(async typeKey =>
        {
            // Enabled is false, so the engine never schedules this watch. Each setting takes the
            // Filled value, then the field default, then an empty string.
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
        // The first case to run starts CheckAll and stores the task; later cases await that same
        // task and pick their own type's answer.
        var (ok, body) = (await (_answers ??= CheckAll()))[typeKey];
        // The route itself succeeds, and the body is shown as the message if it does not. The
        // connection failure is reported inside the result, as state Error with SqlClient's
        // message.
        Assert.True(ok, body);
        var result = JsonDocument.Parse(body).RootElement;
        Assert.Equal("Error", result.GetProperty("state").GetString());
        Assert.Contains("error occurred while establishing a connection to SQL Server", result.GetProperty("error").GetString());
    }

    /// <summary>
    /// Fills settings the same way as CheckAll, then the given pairs overwrite or add entries.
    /// </summary>
    private WatchConfig Config(string typeKey, params (string Key, string Value)[] set)
    {
        var settings = WatchTypeRegistry.Find(typeKey)!.GetInfo().Fields.ToDictionary(f => f.Key, f => Filled.GetValueOrDefault(f.Key) ?? f.Default ?? "");
        foreach (var (key, value) in set) settings[key] = value;
        return new WatchConfig { Id = Guid.NewGuid().ToString(), Type = typeKey, Name = "t", Enabled = false, CheckSeconds = 3600, Recipients = ["ops@example.com"], Settings = settings };
    }

    /// <summary>A field the type refuses is answered with its message before any connection is tried.</summary>
    [Theory]
    [InlineData("sql", "Query", "", "'Query' is required.")]
    [InlineData("sql", "Query", "UPDATE Orders SET Paid = 1", "The query must be one SELECT (or WITH ... SELECT).")]
    [InlineData("sql.quartz", "Prefix", "QRTZ_]; --", "The prefix can only contain letters, digits and _.")]
    [InlineData("sql.hangfire", "Schema", "HangFire].[Job", "The schema can only contain letters, digits and _.")]
    [InlineData("sql.report", "Query", "SELECT * FROM Orders WHERE Day >= @From", "The query uses @From but no value is given under Parameters.")]
    public async Task Sql_fields_are_validated_before_any_connection(string typeKey, string field, string value, string message)
    {
        using var http = service.Client();
        await SaveUnreachableConfig(http);
        // The unreachable configuration is saved first, so only the changed field can cause the
        // BadRequest. The quartz and hangfire cases put ] and ; into names that must contain only
        // letters, digits and _.
        var answer = await http.PostAsJsonAsync("/api/watches/test", Config(typeKey, (field, value)));
        Assert.Equal(HttpStatusCode.BadRequest, answer.StatusCode);
        Assert.Equal(message, (await answer.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString());
    }

    /// <summary>The patch watch sends the server's build to the version service and emails when a newer build is out.</summary>
    [Theory]
    [InlineData("16.0.4135.4", "16.0.4175.1", "ALERT", "t: a newer SQL Server patch is out for prod: 16.0.4175.1")]
    [InlineData("16.0.4175.1", "16.0.4175.1", "OK", null)]
    [InlineData("16.0.4175.1", "16.0.4135.4", "OK", null)]
    public async Task Patch_watch_compares_the_build_with_the_newest_the_version_service_names(string build, string latest, string state, string? subject)
    {
        // The local HTTP server answers every request with this JSON, naming the newest build.
        using var versions = new LocalHttp($$"""{ "latest": "{{latest}}", "name": "CU18" }""");
        // The service URL is a static setting, so it points at the local server here and is
        // cleared in finally whatever the outcome.
        Settings.x.SqlVersionService_Url = versions.Url;
        try
        {
            var config = Config("sql.patch", ("ServerConfig", "prod"));
            // The stub returns the server's build, so no real server is read.
            var patch = new SqlPatchRuntime(config, (sql, ct) => Task.FromResult(SqlWatchRuleTests.Table(["v", "l", "u"], [build, "RTM", "CU14"])));
            var result = await patch.CheckAsync(new WatchContext { Config = config, State = new MemoryWatchStateStore() }, DateTimeOffset.UtcNow, default);

            // Only a newer latest build alerts; equal builds and a server ahead of the service are
            // both OK.
            Assert.Equal(state, result.State);
            Assert.Equal(subject is null ? [] : [subject], (result.Events ?? []).Select(e => e.Subject));
            // A check makes exactly one request, carrying the server's build as the version query
            // value.
            Assert.Equal("/?version=" + build, Assert.Single(versions.Received).Url);
        }
        finally { Settings.x.SqlVersionService_Url = ""; }
    }

    /// <summary>A due report runs its query, builds the file, emails it and posts to its Slack webhook, and the run shows in GET /api/reports/{id}/runs.</summary>
    [Fact]
    public async Task Due_report_runs_delivers_by_webhook_and_is_listed_in_its_runs()
    {
        using var slack = new LocalHttp("ok");
        using var smtp = new LocalSmtp();
        var root = Directory.CreateTempSubdirectory("nmw-report").FullName;
        // Query, delivery settings and file root are all supplied here, so the run reads no
        // database and writes files only under the temporary folder.
        var services = new ReportServices
        {
            Query = (request, ct) => Task.FromResult(SqlWatchRuleTests.Table(["Customer", "Orders"], ["Acme", 7], ["Zoë Ltd", 3])),
            LoadSettings = () => new DeliverySettings { SmtpHost = "127.0.0.1", SmtpPort = smtp.Port, SmtpSecurity = SmtpSecurityModes.None, SmtpFrom = "reports@example.com" },
            FileRoot = () => root,
        };
        // The webhook points at the local server with a hook path, so the Slack post is captured
        // there.
        var config = Config("sql.report", ("Query", "SELECT Customer, Orders FROM Weekly"), ("ReportRecipients", "finance@example.com"), ("PostSlack", "true"), ("SlackWebhook", slack.Url + "hook"));
        var ctx = new WatchContext { Config = config, State = new MemoryWatchStateStore() };
        // Storing a next-due instant one minute in the past makes this check due now.
        ctx.State.Set(ScheduledReportRuntime.NextDueKey, ReportSchedule.Format(DateTimeOffset.UtcNow.AddMinutes(-1)));

        var result = await new ScheduledReportWatchType(services).CreateRuntime(config).CheckAsync(ctx, DateTimeOffset.UtcNow, default);

        Assert.Equal("OK", result.State);
        // The detail gives the row count and lists the channels used.
        Assert.Contains("2 row(s), sent by Email, Slack", result.Detail);
        Assert.Contains("Acme", Assert.Single(slack.Received).Body);
        var mail = await smtp.Message;
        Assert.Contains("To: finance@example.com", mail);
        Assert.Contains("filename=t_", mail);
        using var http = service.Client();
        // The run is read back through the service's own route, so the check must have recorded it
        // where that route reads runs. Each delivery is listed as channel and status.
        var run = Assert.Single(await http.GetFromJsonAsync<List<ReportRunView>>($"/api/reports/{config.Id}/runs") ?? []);
        Assert.Equal(2, run.Rows);
        Assert.Equal(["Email: Sent", "Slack: Sent"], run.Deliveries.Select(d => d.Channel + ": " + d.Status));
        Directory.Delete(root, true);
    }
}

using System.Data;
using NotifyMeWhen.Monitoring;
using NotifyMeWhen.Watches;

namespace NotifyMeWhen.Service.Tests.Watches;

public class WatchRuleTests
{
    /// <summary>The latch raises only after raiseAfter holds in a row (a miss starts the count again) and clears after clearAfter misses.</summary>
    [Theory]
    [InlineData(1, 1, "H", "R")]
    [InlineData(3, 1, "HHMHHH", "-----R")]
    [InlineData(2, 2, "HHMHMM", "-R---C")]
    public void AlertLatch_raises_and_clears_on_consecutive_runs(int raiseAfter, int clearAfter, string runs, string expected)
    {
        var latch = new AlertLatch(raiseAfter, clearAfter);
        var seen = string.Concat(runs.Select(r => latch.Update(r == 'H') switch
        {
            LatchChange.Raised => 'R',
            LatchChange.Cleared => 'C',
            _ => '-',
        }));
        Assert.Equal(expected, seen);
    }

    /// <summary>A saved watch is held to its type's interval minimum and required fields, with the message the app shows.</summary>
    [Theory]
    [InlineData(5, "sqlservr", "Check interval must be between")]
    [InlineData(60, "", "'Program name' is required.")]
    public void Watch_settings_are_checked_against_the_type(int checkSeconds, string processName, string message)
    {
        var type = WatchTypeRegistry.Find("process")!;
        var info = type.GetInfo();
        var config = new WatchConfig
        {
            Type = type.Type, Name = "w", CheckSeconds = checkSeconds, Recipients = ["ops@example.com"],
            Settings = info.Fields.ToDictionary(f => f.Key, f => f.Key == "ProcessName" ? processName : f.Default),
        };
        Assert.StartsWith(message, WatchValidator.Validate(config, info));
    }

    /// <summary>Per linked server, FailChecks failures in a row raise one "Stopped working" email, a pass clears it with "Works again", and a server the deadline left untested keeps its state.</summary>
    [Fact]
    public async Task Linked_servers_alert_per_server_after_failures_in_a_row()
    {
        var table = new DataTable();
        table.Columns.Add("name");
        table.Rows.Add("A");
        table.Rows.Add("B");
        var failing = new HashSet<string> { "A" };
        var config = new WatchConfig { Type = "sql.linkedserver", Name = "w", Settings = new() { ["ServerConfig"] = "s", ["FailChecks"] = "2" } };
        var ctx = new WatchContext { Config = config, State = new MemoryWatchStateStore() };
        async Task<string> Run() =>
            string.Join(",", (await new SqlLinkedServerRuntime(config, (_, _) => Task.FromResult(table),
                (name, _, _) => Task.FromResult(failing.Contains(name) ? "login failed" : null)!)
                .CheckAsync(ctx, DateTimeOffset.UtcNow, CancellationToken.None)).Events?.Select(e => e.Subject) ?? []);

        Assert.Equal("", await Run());
        Assert.Equal("w: Stopped working: A", await Run());
        Assert.Equal("", await Run());
        failing.Clear();
        Assert.Equal("w: Works again: A", await Run());
    }

    /// <summary>A leak is reported once the readings span half the window, the trend is upward and the gain passes the limit; a restart (a reading below half the last) starts the measurement again.</summary>
    [Fact]
    public async Task Process_leak_reports_growth_within_the_window_and_forgets_it_on_restart()
    {
        var config = new WatchConfig { Type = "procleak", Name = "w", Settings = new() { ["Process"] = "p", ["GrowthAmount"] = "500", ["WindowHours"] = "2" } };
        var ctx = new WatchContext { Config = config, State = new MemoryWatchStateStore() };
        double reading = 0;
        var runtime = new ProcessLeakRuntime(config, (_, _) => (1, reading));
        var start = DateTimeOffset.UtcNow;
        var seen = "";
        foreach (var (hours, mb) in new[] { (0.0, 1000.0), (0.5, 1200.0), (1.0, 1400.0), (1.5, 1600.0), (2.0, 1800.0), (2.5, 100.0), (3.0, 120.0) })
        {
            reading = mb;
            var events = (await runtime.CheckAsync(ctx, start.AddHours(hours), CancellationToken.None)).Events;
            seen += events?.Single().Subject switch { "w: p keeps growing" => "G", "w: p has stopped growing" => "S", null => "-", var other => other };
        }
        Assert.Equal("----G-S", seen);
    }

    /// <summary>Per rolling window the first max-1 emails go out, the max-th says more are held back, the rest are dropped until the oldest ages out.</summary>
    [Theory]
    [InlineData(3, new[] { 0, 1, 2, 3 }, "AALS")]
    [InlineData(2, new[] { 0, 1, 61, 62 }, "ALAL")]
    public void Throttle_caps_emails_per_window(int max, int[] minutes, string expected)
    {
        var throttle = new NotificationThrottle(max, TimeSpan.FromHours(1));
        var start = DateTimeOffset.UtcNow;
        Assert.Equal(expected, string.Concat(minutes.Select(m => throttle.TryAcquire(start.AddMinutes(m)) switch
        {
            ThrottleDecision.Allowed => 'A',
            ThrottleDecision.AllowedLast => 'L',
            _ => 'S',
        })));
    }

    /// <summary>A check that never answers is cut off and answered as an error, not left hanging.</summary>
    [Fact]
    public async Task Check_that_hangs_is_cut_off_with_an_error()
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(200));
        var result = await WatchEngine.TestAsync(new WatchConfig { Type = "hang", Name = "w" }, new HangingType(), cts.Token);
        Assert.Equal((false, "Error", "The test took longer than 45 seconds and was cancelled."), (result.Ok, result.State, result.Error));
    }

    private sealed class HangingType : IWatchType, IWatchRuntime
    {
        public string Type => "hang";
        public WatchTypeInfo GetInfo() => throw new NotSupportedException();
        public string? Validate(WatchConfig config) => null;
        public IWatchRuntime CreateRuntime(WatchConfig config) => this;
        public async Task<WatchCheckResult> CheckAsync(WatchContext context, DateTimeOffset now, CancellationToken ct)
        {
            await Task.Delay(Timeout.Infinite, ct);
            return WatchCheckResult.Ok();
        }
    }
}

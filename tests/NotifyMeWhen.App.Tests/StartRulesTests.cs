using NotifyMeWhen.Monitoring;
using NotifyMeWhen.Ssms;
using NotifyMeWhen.UI;

namespace NotifyMeWhen.App.Tests;

[Collection("UI")]
public class StartRulesTests
{
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Discovery_takes_the_registry_port_else_62021(bool registryHoldsPort)
    {
        FakeService? at62021 = null;
        if (!registryHoldsPort)
        {
            // A service already running here on 62021 answers just as well.
            try { at62021 = new FakeService(62021, register: false); }
            catch (Exception ex) when (ex is System.Net.HttpListenerException or System.Net.Sockets.SocketException) { FakeService.ClearRegistry(); }
        }
        using var registered = registryHoldsPort ? new FakeService() : null;
        try
        {
            if (!registryHoldsPort) Assert.Null(Helpers.GetServicePortFromRegistry());
            var url = await ServiceApiClient.DiscoverServiceUrlAsync();
            Assert.Equal(LocalService.BaseUrl(registryHoldsPort ? registered!.Port : 62021), url);
        }
        finally
        {
            at62021?.Dispose();
            ServiceApiClient.InvalidateCache();
        }
    }

    private static readonly PingMonitorConfig Ping = new()
    {
        Name = "ping", Host = "localhost", IntervalSeconds = 10, TimeoutMs = 2000, FailureThreshold = 3,
        WindowSeconds = 60, Recipients = ["ops@example.com"],
    };

    [Theory]
    [InlineData("localhost", true)]
    [InlineData("192.168.1.10", true)]
    [InlineData("fe80::1", true)]
    [InlineData("db-01.corp.example", true)]
    [InlineData("", false)]
    [InlineData("two words", false)]
    [InlineData("http://host/path", false)]
    public void Ping_host_pattern(string host, bool accepted)
    {
        var error = PingMonitorValidator.Validate(Ping with { Host = host });
        if (accepted) Assert.Null(error);
        else Assert.StartsWith("Host must be a host name or IP address", error);
    }

    [Theory]
    [InlineData("notepad", true)]
    [InlineData("my app (x86)", true)]
    [InlineData("notepad.exe", true)]
    [InlineData(@"C:\Windows\notepad", false)]
    [InlineData("evil;rm", false)]
    public void Start_stop_process_name_pattern(string target, bool accepted)
    {
        var config = StartStopWatchValidator.Normalize(new StartStopWatchConfig
        {
            Name = "watch", Kind = "Process", Target = target, Recipients = ["ops@example.com"],
        });
        var error = StartStopWatchValidator.Validate(config);
        if (accepted) Assert.Null(error);
        else Assert.StartsWith("Application name should be just the program name", error);
    }

    [Theory]
    [InlineData(@"query.sql - SERVER.master (DOMAIN\user (57))*", "query.sql", "SERVER", "master", @"DOMAIN\user", 57, true)]
    [InlineData("SQLQuery1.sql - SRV.dom.tempdb (sa (60))", "SQLQuery1.sql", "SRV.dom", "tempdb", "sa", 60, false)]
    [InlineData("SQLQuery2.sql - SRV (sa (61))", "SQLQuery2.sql", "SRV", "", "sa", 61, false)]
    public void Ssms_title_is_parsed(string title, string file, string server, string database, string login, int spid, bool modified)
    {
        Assert.True(SsmsTitleParser.TryParse(title, true, 42, out var w));
        Assert.Equal((file, server, database, login, spid, modified), (w!.FileName, w.Server, w.Database, w.Login, w.Spid, w.IsModified));
    }

    [Theory]
    [InlineData("Microsoft SQL Server Management Studio")]
    [InlineData("query.sql - SERVER.master (sa (x))")]
    [InlineData("")]
    public void Other_titles_are_not_query_windows(string title) =>
        Assert.False(SsmsTitleParser.TryParse(title, false, 1, out _));
}

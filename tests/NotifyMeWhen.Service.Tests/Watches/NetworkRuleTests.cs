/*
 * Unit checks of the rules behind the network watch types, run with no network traffic: OID and
 * MAC parsing, LAN-scan table and subnet logic, JSON paths, feed reading, noise-filtered page
 * diffs, ping figures, adapter error baselines, SNTP offsets and mail DNS records. Where a runtime
 * needs a config, Config builds it from the registered type's field defaults plus the test's
 * overrides. Context pairs that config with an in-memory state store, so checks that count results
 * in a row can be run one after another.
 */
using System.Net;
using System.Text.Json;
using NotifyMeWhen.Monitoring;
using NotifyMeWhen.Watches;

namespace NotifyMeWhen.Service.Tests.Watches;

/// <summary>The rules the network watches rest on, without the network.</summary>
public class NetworkRuleTests
{
    /// <summary>
    /// Starts from every field's default for the type, then appends the given pairs; GroupBy keeps
    /// the last value per key, so an override wins. For example, ("Probes", "4") replaces the
    /// default Probes value, and every field not given keeps its default.
    /// </summary>
    private static WatchConfig Config(string type, params (string Key, string Value)[] settings) => new()
    {
        Type = type, Name = "rules", Recipients = ["ops@example.com"],
        Settings = WatchTypeRegistry.Find(type)!.GetInfo().Fields.ToDictionary(f => f.Key, f => f.Default)
            .Concat(settings.ToDictionary(p => p.Key, p => p.Value)).GroupBy(p => p.Key).ToDictionary(g => g.Key, g => g.Last().Value),
    };

    /// <summary>
    /// A fresh in-memory store per context, so state such as counts of checks in a row lasts only
    /// as long as one test keeps reusing this context.
    /// </summary>
    private static WatchContext Context(WatchConfig config) => new() { Config = config, State = new MemoryWatchStateStore() };

    [Theory]
    [InlineData("1.3.6.1.2.1.1.3.0", "1.3.6.1.2.1.1.3.0")]
    [InlineData(" .1.3.6.1.4.1.9.2.1.58.0 ", "1.3.6.1.4.1.9.2.1.58.0")]
    [InlineData("1.3.6.1", null)]
    [InlineData("1.2.6.1.2", null)]
    [InlineData("1.3.6.1.2..1", null)]
    [InlineData("1.3.6.1.2.-1", null)]
    [InlineData("1.3.6.1.2.4294967296", null)]
    public void Oid_reads_only_numbers_under_1_3_6_1(string text, string? expected)
    {
        // A null problem means the text parsed; only then are the arcs formatted back for
        // comparison.
        var problem = SnmpCodec.TryParseOid(text, out var arcs);
        Assert.Equal(expected, problem is null ? SnmpCodec.FormatOid(arcs) : null);
    }

    /// <summary>
    /// Dash, colon and dotted-group notations all come out as lowercase colon pairs. The all-zero
    /// address, the broadcast address, a multicast address, a five-byte address and non-hex digits
    /// give null.
    /// </summary>
    [Theory]
    [InlineData("AA-BB-CC-DD-EE-0F", "aa:bb:cc:dd:ee:0f")]
    [InlineData("aa:bb:cc:dd:ee:0f", "aa:bb:cc:dd:ee:0f")]
    [InlineData("aabb.ccdd.ee0f", "aa:bb:cc:dd:ee:0f")]
    [InlineData("00:00:00:00:00:00", null)]
    [InlineData("ff-ff-ff-ff-ff-ff", null)]
    [InlineData("01-00-5e-00-00-fb", null)]
    [InlineData("aa:bb:cc:dd:ee", null)]
    [InlineData("zz:bb:cc:dd:ee:ff", null)]
    public void Mac_is_normalised_and_non_devices_dropped(string mac, string? expected) =>
        Assert.Equal(expected, LanScanRuntime.NormalizeMac(mac));

    /// <summary>The neighbour table as /proc/net/arp gives it: incomplete rows, this PC, the broadcast and loopback are no devices; a MAC with two addresses keeps the lowest.</summary>
    [Fact]
    public void Lan_devices_come_from_the_table_without_this_pc_or_broadcast()
    {
        var table = LanScanProbe.ParseProcArp("""
            IP address       HW type     Flags       HW address            Mask     Device
            192.168.1.20     0x1         0x2         aa:bb:cc:dd:ee:01     *        eth0
            192.168.1.9      0x1         0x2         AA:BB:CC:DD:EE:01     *        eth0
            192.168.1.30     0x1         0x0         00:00:00:00:00:00     *        eth0
            192.168.1.255    0x1         0x2         aa:bb:cc:dd:ee:02     *        eth0
            192.168.1.5      0x1         0x2         aa:bb:cc:dd:ee:03     *        eth0
            127.0.0.2        0x1         0x2         aa:bb:cc:dd:ee:04     *        lo
            """);
        var subnets = new[] { new LocalSubnet(IPAddress.Parse("192.168.1.5"), IPAddress.Parse("255.255.255.0")) };
        var devices = LanScanRuntime.Devices(table, subnets);
        Assert.Equal(["aa:bb:cc:dd:ee:01=192.168.1.9"], devices.Select(d => $"{d.Key}={d.Value}"));
    }

    /// <summary>An active look pings the subnet's host addresses only (no network or broadcast address), at most 1,024 of them.</summary>
    [Theory]
    [InlineData("10.0.0.5", "255.255.255.252", "10.0.0.5 10.0.0.6", 2)]
    [InlineData("10.0.0.5", "255.255.255.254", "", 0)]
    [InlineData("10.1.2.3", "255.255.0.0", "10.1.0.1 10.1.0.2", 1024)]
    public void Lan_sweep_covers_the_host_addresses(string address, string mask, string first, int count)
    {
        var hosts = LanScanProbe.HostsOf(new LocalSubnet(IPAddress.Parse(address), IPAddress.Parse(mask))).ToList();
        Assert.Equal(first, string.Join(' ', hosts.Take(2)));
        Assert.Equal(count, hosts.Count);
    }

    /// <summary>
    /// A leading "$." is accepted, and a number keeps its written text ("12.50", not 12.5). An
    /// index past the end is missing rather than bad. An empty segment or a non-numeric index fails
    /// at parse time.
    /// </summary>
    [Theory]
    [InlineData("data.items[1].status", """{"data":{"items":[{"status":"a"},{"status":"b"}]}}""", "b")]
    [InlineData("$.count", """{"count":12.50}""", "12.50")]
    [InlineData("[0][1]", """[[1,true]]""", "true")]
    [InlineData("data.items[2].status", """{"data":{"items":[]}}""", "(missing)")]
    [InlineData("data..x", "{}", "(bad path)")]
    [InlineData("items[x]", "{}", "(bad path)")]
    public void Json_path_finds_the_value(string path, string json, string expected)
    {
        // Parse returns a problem text for a bad path; a bad path must be one the case expects as
        // bad, and the JSON is never read.
        if (JsonPathReader.Parse(path, out var segments) is not null) { Assert.Equal("(bad path)", expected); return; }
        using var document = JsonDocument.Parse(json);
        Assert.Equal(expected, JsonPathReader.TryGet(document.RootElement, segments, out var value) ? JsonPathReader.ToText(value) : "(missing)");
    }

    /// <summary>
    /// RSS items and Atom entries in the Atom namespace both give titles in document order. A
    /// document declaring a DTD with an entity ends in WatchCheckException rather than an empty
    /// list.
    /// </summary>
    [Theory]
    [InlineData("""<rss><channel><item><title>Outage</title><guid>g1</guid></item><item><title>Fixed</title><guid>g2</guid></item></channel></rss>""", "Outage|Fixed")]
    [InlineData("""<feed xmlns="http://www.w3.org/2005/Atom"><entry><title>Maintenance</title><id>e1</id></entry></feed>""", "Maintenance")]
    [InlineData("""<!DOCTYPE x [<!ENTITY a "b">]><rss/>""", "(not a feed)")]
    public void Status_feed_entries_are_read(string body, string expected)
    {
        string titles;
        try { titles = string.Join('|', StatusPageRuntime.ParseFeed(body, "feed.test").Select(e => e.Title)); }
        catch (WatchCheckException) { titles = "(not a feed)"; }
        Assert.Equal(expected, titles);
    }

    /// <summary>Dates, times and counters are noise; the words that really changed are the diff.</summary>
    [Fact]
    public void Page_diff_sees_the_change_not_the_noise()
    {
        // The custom pattern removes the session token. The expected result shows that the
        // timestamps in the second line are masked too, so only the price word differs.
        var noise = NoiseFilter.Create(true, "session \\w+");
        var before = noise.Apply(["Pro plan 10 EUR", "Updated 2024-05-01 10:15", "session abc123"]);
        var after = noise.Apply(["Pro plan 12 EUR", "Updated 2024-06-02 11:20", "session zz9"]);
        var changes = PageDiff.Diff(PageDiff.Words(before), PageDiff.Words(after)).Where(p => p.Op != DiffOp.Same)
            .Select(p => $"{p.Op}:{string.Join(' ', p.Items)}");
        // The word diff reports the single changed word as a removal followed by an addition.
        Assert.Equal(["Removed:10", "Added:12"], changes);
    }

    /// <summary>Loss is over all pings sent, latency over the replies only; either over its limit is a poor connection.</summary>
    [Theory]
    [InlineData("10,10,-,10", 20, "ALERT", "25% lost, average 10 ms")]
    [InlineData("10,10,10,-", 30, "OK", "25% lost, average 10 ms")]
    [InlineData("200,100,300,200", 50, "ALERT", "0% lost, average 200 ms, slowest 300 ms")]
    [InlineData("-,-,-,-", 50, "ALERT", "100% lost (4 pings, no replies)")]
    public async Task Ping_quality_figures(string replies, int maxLoss, string state, string summary)
    {
        // "-" stands for an unanswered ping; the queue hands the probes out in order, one per
        // ping.
        var probes = new Queue<PingProbe>(replies.Split(',').Select(r => r == "-" ? new PingProbe(false, 0) : new PingProbe(true, long.Parse(r))));
        // ConsecutiveChecks=1 lets a single poor check raise the alert.
        var config = Config("ping.quality", ("Host", "h"), ("Probes", "4"), ("MaxLossPercent", maxLoss.ToString()), ("MaxLatencyMs", "150"), ("ConsecutiveChecks", "1"));
        var runtime = new PingQualityRuntime(config, (_, _, _) => Task.FromResult(probes.Dequeue()), TimeSpan.Zero);
        var result = await runtime.CheckAsync(Context(config), DateTimeOffset.UtcNow, CancellationToken.None);
        Assert.Equal(state, result.State);
        Assert.StartsWith(summary, result.Detail);
    }

    /// <summary>An adapter that is gone for one check and comes back with the same error total counts no new errors.</summary>
    [Fact]
    public async Task Adapter_keeps_its_error_baseline_while_it_is_gone()
    {
        var present = true;
        var config = Config("adapter", ("CheckLink", "false"));
        // Both times it is present, the adapter reports the same reading, so its counters do not
        // move.
        var runtime = new NetworkAdapterRuntime(config, () => present ? [new AdapterReading("eth0", "Ethernet", true, 1000, 500)] : []);
        var ctx = Context(config);
        await runtime.CheckAsync(ctx, DateTimeOffset.UtcNow, CancellationToken.None);
        present = false;
        await runtime.CheckAsync(ctx, DateTimeOffset.UtcNow, CancellationToken.None);
        present = true;
        // The alert needs two checks in a row.
        await runtime.CheckAsync(ctx, DateTimeOffset.UtcNow, CancellationToken.None);
        // The adapter was gone on the second check. The fourth check must still be OK: if the
        // baseline were lost while the adapter was absent, the unchanged totals would count as new
        // errors over the two checks after its return.
        Assert.Equal("OK", (await runtime.CheckAsync(ctx, DateTimeOffset.UtcNow, CancellationToken.None)).State);
    }

    /// <summary>The offset is the server's time less this PC's, halfway through the round trip; only a server reply counts.</summary>
    [Theory]
    [InlineData(120, 0x24, "120")]
    [InlineData(-45, 0x24, "-45")]
    [InlineData(0, 0x23, "not a reply")]
    public void Time_drift_offset(int serverAheadSeconds, byte mode, string expected)
    {
        // The same instant is passed as both send and receive time, so the round trip is zero and
        // the offset is just the server's time minus now.
        var now = DateTime.UtcNow;
        var reply = NetworkWatchTests.LocalServers.Sntp(now.AddSeconds(serverAheadSeconds));
        // 0x24 keeps the server mode that Sntp writes. 0x23 sets client mode, which must be
        // refused.
        reply[0] = mode;
        string offset;
        try { offset = Math.Round(TimeDriftRuntime.Offset(reply, now, now).TotalSeconds).ToString(); }
        catch (WatchCheckException) { offset = "not a reply"; }
        Assert.Equal(expected, offset);
    }

    /// <summary>
    /// SPF with a DMARC record gives no problem, and p=none alone is not reported. Two SPF records
    /// are one problem. A TXT that is not SPF with no DMARC record gives two problems.
    /// </summary>
    [Theory]
    [InlineData("v=spf1 -all", "v=DMARC1; p=reject", "")]
    [InlineData("v=spf1 a -all|v=spf1 mx -all", "v=DMARC1; p=none", "2 SPF records")]
    [InlineData("google-site-verification=x", "", "no SPF record|no DMARC record")]
    public void Mail_dns_problems(string domainTxt, string dmarcTxt, string expected)
    {
        // Removing empty entries makes "" an empty list, meaning no records and no problems
        // expected.
        static string[] Split(string text) => text.Split('|', StringSplitOptions.RemoveEmptyEntries);
        var problems = MailDnsRuntime.Problems(Split(domainTxt), Split(dmarcTxt));
        // Each problem is cut to the length of the expected text at the same position, so only its
        // opening words are fixed. The counts must also match.
        Assert.Equal(Split(expected), problems.Select((p, i) => p[..Math.Min(p.Length, Split(expected)[i].Length)]));
    }
}

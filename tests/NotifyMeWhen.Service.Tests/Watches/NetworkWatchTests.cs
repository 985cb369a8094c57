/*
 * End-to-end checks of the network and web watch types: each case posts a WatchConfig to the
 * running service's test endpoint, and the service runs one check against loopback services
 * started here. LocalServers is created once for the class before any case runs. It opens an HTTP
 * listener, a TCP listener, UDP answerers for SNTP, SNMP and DNS (the DNS one on port 53), a port
 * left unused and a temporary folder, and Dispose shuts them all down after the last case.
 * TestAsync fills every field with its default, applies the case's "Key=value" pairs with
 * placeholders such as {http} replaced by these endpoints, and turns a 400 answer into a result
 * whose state is "400".
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using NotifyMeWhen.Monitoring;
using NotifyMeWhen.Watches;

namespace NotifyMeWhen.Service.Tests.Watches;

/// <summary>
/// The network and web watch types through the running service's POST /api/watches/test,
/// each against something this test starts here: an HTTP listener, a TCP listener, DNS / SNTP / SNMP
/// answered on loopback UDP, a folder. Nothing leaves this machine.
/// </summary>
[Collection("Service")]
public class NetworkWatchTests(ServiceFactory service, NetworkWatchTests.LocalServers local) : IClassFixture<NetworkWatchTests.LocalServers>
{
    /// <summary>
    /// Copied into each config with a spread, so one request cannot change the list another sees.
    /// </summary>
    private static readonly string[] Recipients = ["ops@example.com"];

    /// <summary>
    /// Each type checks the thing the test started and says what it found; then a harmless mistake,
    /// which the form refuses (400) or the check reports.
    /// </summary>
    [Theory]
    [InlineData("web", "Target={http}/health;ExpectText=all good", "OK", "HTTP 200, contains \"all good\"")]
    [InlineData("tcpport", "Targets=127.0.0.1:{tcp}", "OK", "1 of 1 answering")]
    [InlineData("ping.quality", "Host=127.0.0.1;Probes=2", "OK", "0% lost")]
    [InlineData("dnsrecord", "Names=shop.nmw.test;Resolver=127.0.0.1", "OK", "1 name(s), 1 A record(s)")]
    [InlineData("maildns", "Domain=nmw.test;DnsServer=127.0.0.1", "OK", "SPF and DMARC records are in place")]
    [InlineData("timedrift", "Server=127.0.0.1:{sntp}", "OK", "This PC's clock is")]
    [InlineData("networkshare", "Path={folder}", "OK", "can be opened")]
    [InlineData("snmp", "Host=127.0.0.1;Port={snmp};Community=public;Oids=1.3.6.1.2.1.1.3.0 > 5 Uptime", "OK", "Uptime = 12345")]
    [InlineData("lanscan", "", "OK", "device(s) right now")]
    [InlineData("adapter", "Adapter=nmw-no-such-adapter", "OK", "No physical network adapter found.")]
    [InlineData("netconfig", "", "OK", "network setting(s) right now")]
    [InlineData("statuspage", "Url={http}", "ALERT", "1 open incident(s)")]
    [InlineData("pagechange", "Url={http}/page", "OK", "15 characters of text")]
    [InlineData("jsonvalue", "Url={http}/value.json;Path=queue.items[1].depth;Value=5", "ALERT", "queue.items[1].depth = 7")]
    [InlineData("synthetic", "Url={http}/login;CheckUrl={http}/home;UserName=alice;Password=secret;MustContain=Welcome alice", "OK", "Signed in and checked the page")]
    [InlineData("rabbitmq", "Url={http};UserName=watcher;Password=secret", "OK", "1 queue(s) checked; no problems")]
    [InlineData("humio", "Url={http};Repository=app;Token=tok-12345678;Query=#type=error | count();Mode=first result field is at least N;FieldName=_count;Threshold=10", "ALERT", "_count = 12 in the last 15 min (limit 10)")]
    // A harmless mistake each:
    [InlineData("web", "Target=http://127.0.0.1:{closed}/;FailuresToAlert=1", "ALERT", "Connection refused")]
    [InlineData("web", "Target={http}/stall;ExpectText=all good;TimeoutSeconds=1;FailuresToAlert=1", "ALERT", "doesn't contain \"all good\"")]
    [InlineData("ping.quality", "Host=bad host!", "400", "The host can only contain")]
    [InlineData("jsonvalue", "Url=", "400", "'Web address' is required.")]
    [InlineData("jsonvalue", "Url={http}/value.json;Path=queue.items[9].depth;Value=5", "Error", "no value at")]
    [InlineData("maildns", "Domain=bare.nmw.test;DnsServer=127.0.0.1;ConsecutiveChecks=1", "ALERT", "no SPF record")]
    [InlineData("timedrift", "Server=127.0.0.1:{closed}", "Error", "127.0.0.1")]
    [InlineData("networkshare", "Path={folder}/missing;ConsecutiveChecks=1", "ALERT", "can't be opened")]
    [InlineData("snmp", "Host=127.0.0.1;Port={snmp};Community=public;Oids=1.2.3 > 5", "400", "must start with 1.3.6.1")]
    [InlineData("synthetic", "Url={http}/login;CheckUrl={http}/home;UserName=alice;Password=wrong;MustContain=Welcome alice;ConsecutiveFailures=1", "ALERT", "Failed at text on the check page")]
    [InlineData("humio", "Url=http://logs.example.test/;Repository=app;Token=tok-12345678;Query=x", "400", "must start with https://")]
    [InlineData("humio", "Url={http};Repository=app;Token=tok-wrong-1;Query=x", "Error", "didn't accept the API token")]
    [InlineData("statuspage", "Url={http}/page", "Error", "doesn't look like a Statuspage.io status page")]
    [InlineData("rabbitmq", "Url={http};UserName=watcher;Password=wrong", "Error", "didn't accept the user name and password")]
    public async Task Type_checks_what_the_test_started_and_reports_mistakes(string type, string settings, string state, string detail)
    {
        var result = await TestAsync(type, settings);
        Assert.True(result.State == state, $"{type}: {result.State} {result.Detail} {result.Error}");
        // A failed check carries its message in Error rather than Detail, and a 400 result carries
        // the response body there, so whichever is present is searched.
        Assert.Contains(detail, result.Detail ?? result.Error);
    }

    private async Task<WatchTestResult> TestAsync(string type, string settings)
    {
        var info = WatchTypeRegistry.Find(type)!.GetInfo();
        var values = info.Fields.ToDictionary(f => f.Key, f => f.Default);
        foreach (var pair in settings.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            // Split at the first '=' only, so a value may itself contain '=': "Query=#type=error |
            // count()" gives the value "#type=error | count()". Pairs are split on ';', so no
            // value can contain one.
            var (key, value) = (pair[..pair.IndexOf('=')], pair[(pair.IndexOf('=') + 1)..]);
            values[key] = value.Replace("{http}", local.Http).Replace("{tcp}", local.TcpPort.ToString())
                .Replace("{sntp}", local.SntpPort.ToString()).Replace("{snmp}", local.SnmpPort.ToString())
                .Replace("{closed}", local.ClosedPort.ToString()).Replace("{folder}", local.Folder);
        }
        using var http = service.Client();
        var config = new WatchConfig { Type = type, Name = "net", CheckSeconds = info.DefaultCheckSeconds, Recipients = [.. Recipients], Settings = values };
        var response = await http.PostAsJsonAsync("/api/watches/test", config);
        // A refused form has no check result, so one is made with state "400" and the response
        // body as its error text, letting the assertions search the refusal message.
        if (response.StatusCode == HttpStatusCode.BadRequest)
            return new WatchTestResult(false, "400", null!, [], await response.Content.ReadAsStringAsync());
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadFromJsonAsync<WatchTestResult>())!;
    }

    /// <summary>The things the checks talk to, all on loopback, for the whole class.</summary>
    public sealed class LocalServers : IDisposable
    {
        /// <summary>
        /// The HTTP server is routed by ServeHttp; the TCP listener only needs to accept
        /// connections for the tcpport check.
        /// </summary>
        private readonly HttpListener _http = new();
        private readonly TcpListener _tcp = new(IPAddress.Loopback, 0);
        /// <summary>
        /// Every UDP answerer is kept here so Dispose can close it.
        /// </summary>
        private readonly List<UdpClient> _udp = [];
        /// <summary>
        /// Cancelled by Dispose; it ends the UDP loops and releases the stalled HTTP response.
        /// </summary>
        private readonly CancellationTokenSource _stop = new();

        public string Http { get; }
        public int TcpPort { get; }
        public int SntpPort { get; }
        public int SnmpPort { get; }
        public int ClosedPort { get; }
        public string Folder { get; } = Directory.CreateTempSubdirectory("nmw-share").FullName;

        public LocalServers()
        {
            // Started but never accepted from: the operating system still completes connections
            // into the backlog, which is enough for the port to count as answering.
            _tcp.Start();
            TcpPort = ((IPEndPoint)_tcp.LocalEndpoint).Port;
            // HttpListener needs a fixed port in its prefix, so a free one is found by binding a
            // throwaway TCP listener to port 0, reading its port and stopping it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Http = $"http://127.0.0.1:{port}";
            _http.Prefixes.Add(Http + "/");
            _http.Start();
            _ = Task.Run(ServeHttp);
            // Bound to take a free port and released at once. Nothing in the fixture listens on
            // that number afterwards, so checks pointed at it get no answer.
            var closed = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            ClosedPort = ((IPEndPoint)closed.Client.LocalEndPoint!).Port;
            closed.Dispose();
            // Each request gets a fresh reply stamped with the current time, so the timedrift
            // check sees a near-zero offset.
            SntpPort = Udp(0, _ => Sntp(DateTime.UtcNow));
            SnmpPort = Udp(0, Snmp);
            // Fixed at 53 because the dnsrecord and maildns settings give the resolver as a bare
            // address with no port.
            Udp(53, Dns);
            // The folder holds a file, so the networkshare check finds it non-empty.
            File.WriteAllText(Path.Combine(Folder, "a.txt"), "a");
        }

        /// <summary>
        /// Binds the port (0 lets the system choose), answers every datagram with the result of
        /// answer, and sends nothing back when answer returns null. It returns the port actually
        /// bound.
        /// </summary>
        private int Udp(int port, Func<byte[], byte[]?> answer)
        {
            var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
            _udp.Add(udp);
            _ = Task.Run(async () =>
            {
                while (!_stop.IsCancellationRequested)
                {
                    var got = await udp.ReceiveAsync(_stop.Token);
                    if (answer(got.Buffer) is { } reply) await udp.SendAsync(reply, got.RemoteEndPoint, _stop.Token);
                }
            });
            return ((IPEndPoint)udp.Client.LocalEndPoint!).Port;
        }

        /// <summary>
        /// Serves one request at a time until the listener closes. The whole request body is read
        /// before routing, because some routes match on it.
        /// </summary>
        private async Task ServeHttp()
        {
            while (_http.IsListening)
            {
                var c = await _http.GetContextAsync();
                var path = c.Request.RawUrl!.Split('?')[0];
                var body = new StreamReader(c.Request.InputStream).ReadToEnd();
                // The cookie is set by a successful /login POST and decides what /home shows.
                var signedIn = c.Request.Headers["Cookie"]?.Contains("s=1") == true;
                if (path == "/stall")
                {
                    // The headers and the start of a longer body, then nothing more while the class runs.
                    c.Response.ContentLength64 = 1000;
                    await c.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes("<html>"));
                    await c.Response.OutputStream.FlushAsync();
                    _ = Task.Delay(Timeout.Infinite, _stop.Token).ContinueWith(_ => c.Response.Abort());
                    // The context is left open on purpose; the abort continuation owns it from
                    // here.
                    continue;
                }
                (int status, string text) = path switch
                {
                    "/health" => (200, "all good"),
                    "/page" => (200, "<html><body><p>Pro plan 10 EUR</p></body></html>"),
                    "/value.json" => (200, """{"queue":{"items":[{"depth":1},{"depth":7}]}}"""),
                    "/api/v2/incidents/unresolved.json" => (200, """{"incidents":[{"id":"i1","name":"API slow","status":"investigating","impact":"minor"}]}"""),
                    "/api/queues/%2F" when c.Request.Headers["Authorization"] == "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("watcher:secret"))
                        => (200, """[{"name":"orders","messages":5,"consumers":1}]"""),
                    "/api/queues/%2F" => (401, """{"error":"not_authorised"}"""),
                    "/api/v1/repositories/app/query" when c.Request.Headers["Authorization"] == "Bearer tok-12345678" && body.Contains("\"start\":\"15m\"")
                        => (200, """[{"_count":"12"}]"""),
                    "/api/v1/repositories/app/query" => (401, ""),
                    "/login" when c.Request.HttpMethod == "POST" && body == "token=t1&username=alice&password=secret" => (302, "/home"),
                    "/login" => (200, """<form method="post" action="/login"><input type="hidden" name="token" value="t1"><input name="username"><input type="password" name="password"></form>"""),
                    "/home" => (200, signedIn ? "Welcome alice" : "Please sign in"),
                    _ => (404, "not here"),
                };
                c.Response.StatusCode = status;
                // For a redirect, the route's text is the Location target, and the redirect also
                // sets the sign-in cookie.
                if (status == 302)
                {
                    c.Response.Headers["Location"] = text;
                    c.Response.Headers["Set-Cookie"] = "s=1; Path=/";
                }
                var bytes = Encoding.UTF8.GetBytes(text);
                await c.Response.OutputStream.WriteAsync(bytes);
                c.Response.Close();
            }
        }

        /// <summary>An SNTP server reply (mode 4) carrying the time given as received and sent.</summary>
        public static byte[] Sntp(DateTime at)
        {
            // A 48-byte SNTP packet. 0x24 is leap indicator 0, version 4, mode 4 (server), and
            // byte 1 is stratum 1.
            var reply = new byte[48];
            reply[0] = 0x24;
            reply[1] = 1;
            var since = at - new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // NTP's 64-bit form: whole seconds since 1900 in the high 32 bits, and the fraction of
            // a second scaled to 32 bits in the low half.
            var stamp = ((ulong)since.TotalSeconds << 32) | (ulong)((since.TotalSeconds % 1) * uint.MaxValue);
            // The same stamp fills the receive (offset 32) and transmit (offset 40) fields.
            System.Buffers.Binary.BinaryPrimitives.WriteUInt64BigEndian(reply.AsSpan(32), stamp);
            System.Buffers.Binary.BinaryPrimitives.WriteUInt64BigEndian(reply.AsSpan(40), stamp);
            return reply;
        }

        /// <summary>A GET answer for community "public": the asked OID as TimeTicks 12345.</summary>
        private static byte[]? Snmp(byte[] q)
        {
            // Tlv writes a single length byte and Take reads one, so every part must stay under
            // 128 bytes. Take returns the whole tag-length-value and moves i past it.
            static byte[] Tlv(byte tag, params byte[][] parts) { var b = parts.SelectMany(p => p).ToArray(); return [tag, (byte)b.Length, .. b]; }
            static byte[] Take(byte[] d, ref int i) { var t = d[i..(i + 2 + d[i + 1])]; i += t.Length; return t; }
            // Skips the outer sequence's tag and length, then the version.
            int i = 2;
            Take(q, ref i);
            var community = Take(q, ref i);
            if (Encoding.ASCII.GetString(community, 2, community.Length - 2) != "public") return null;
            // Skips the PDU tag and length to reach the request id.
            i += 2;
            var id = Take(q, ref i);
            // Skips error-status and error-index (3 bytes each), then the varbind-list and varbind
            // sequence headers (2 bytes each), landing on the OID.
            i += 6 + 4;
            var oid = Take(q, ref i);
            // GetResponse (0xA2) with version 1 (SNMPv2c), the asked community, the same request
            // id, zero error fields and one varbind: the asked OID as TimeTicks 0x3039 = 12345.
            return Tlv(0x30, [2, 1, 1], community, Tlv(0xA2, id, [2, 1, 0], [2, 1, 0], Tlv(0x30, Tlv(0x30, oid, [0x43, 2, 0x30, 0x39]))));
        }

        /// <summary>
        /// The zone nmw.test: shop has an A record, nmw.test its SPF and _dmarc its DMARC TXT, anything
        /// else NXDOMAIN.
        /// </summary>
        private static byte[] Dns(byte[] q)
        {
            var labels = new List<string>();
            // The question name starts right after the 12-byte header as length-prefixed labels
            // ending in a zero byte.
            var end = 12;
            for (; q[end] != 0; end += q[end] + 1) labels.Add(Encoding.ASCII.GetString(q, end + 1, q[end]));
            // The low byte of QTYPE, which is enough to tell A (1) from TXT (16).
            var type = q[end + 2];
            // One length-prefixed string, so a record text must stay under 256 bytes.
            static byte[] Txt(string text) => [(byte)text.Length, .. Encoding.ASCII.GetBytes(text)];
            byte[]? data = (string.Join('.', labels).ToLowerInvariant(), type) switch
            {
                ("shop.nmw.test", 1) => [192, 0, 2, 10],
                ("nmw.test", 16) => Txt("v=spf1 -all"),
                ("_dmarc.nmw.test", 16) => Txt("v=DMARC1; p=none"),
                _ => null,
            };
            // The name, its zero byte, QTYPE and QCLASS, echoed back as the question.
            var question = q[12..(end + 5)];
            // Keeps the query id. 0x81 marks a response with recursion desired. 0x80 adds
            // recursion available, and 0x83 adds NXDOMAIN as well. One question, and one answer
            // only when data was found.
            byte[] header = [q[0], q[1], 0x81, (byte)(data is null ? 0x83 : 0x80), 0, 1, 0, (byte)(data is null ? 0 : 1), 0, 0, 0, 0];
            if (data is null) return [.. header, .. question];
            // The answer's name is a pointer (0xC0, 12) to the question name, followed by the
            // asked type, class IN, a 60-second TTL, the data length and the data.
            return [.. header, .. question, 0xC0, 12, 0, type, 0, 1, 0, 0, 0, 60, 0, (byte)data.Length, .. data];
        }

        public void Dispose()
        {
            // Cancelling first stops the UDP loops and aborts the stalled response before their
            // sockets are closed.
            _stop.Cancel();
            // Closing the listener ends ServeHttp's loop.
            _http.Close();
            _tcp.Stop();
            _udp.ForEach(u => u.Dispose());
            Directory.Delete(Folder, true);
        }
    }
}

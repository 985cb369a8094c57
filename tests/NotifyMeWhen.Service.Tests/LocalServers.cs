using System.Net;
using System.Net.Sockets;
using System.Text;

namespace NotifyMeWhen.Service.Tests;

/// <summary>A web service on 127.0.0.1: answers every request with one status and the text the
/// test holds at the time, and keeps what came (path and query, body).</summary>
internal sealed class LocalHttp : IDisposable
{
    private readonly HttpListener _listener = new();
    public readonly List<(string Url, string Body)> Received = [];
    public string Url { get; }

    public LocalHttp(string answer, int status = 200, string path = "/") : this(() => answer, status, path) { }

    public LocalHttp(Func<string> answer, int status = 200, string path = "/")
    {
        Url = $"http://127.0.0.1:{PortFallbackTests.FreePort()}{path}";
        _listener.Prefixes.Add(Url);
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext call;
                try { call = await _listener.GetContextAsync(); } catch (Exception) { return; }
                using (var reader = new StreamReader(call.Request.InputStream))
                {
                    var body = await reader.ReadToEndAsync();
                    lock (Received) Received.Add((call.Request.Url!.PathAndQuery, body));
                }
                call.Response.StatusCode = status;
                await call.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(answer()));
                call.Response.Close();
            }
        });
    }

    /// <summary>Every body received, in order.</summary>
    public string Bodies { get { lock (Received) return string.Concat(Received.Select(r => r.Body)); } }

    public void Dispose() => _listener.Close();
}

/// <summary>Just enough SMTP on 127.0.0.1 (no encryption, no login) to take one message;
/// <see cref="Message"/> is everything the client sent in that session.</summary>
internal sealed class LocalSmtp : IDisposable
{
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    public readonly Task<string> Message;
    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    public LocalSmtp()
    {
        _listener.Start();
        Message = Task.Run(async () =>
        {
            var received = new StringBuilder();
            using var client = await _listener.AcceptTcpClientAsync();
            using var stream = client.GetStream();
            using var reader = new StreamReader(stream, Encoding.ASCII);
            using var writer = new StreamWriter(stream, Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true };
            await writer.WriteLineAsync("220 localhost ESMTP");
            var inData = false;
            while (await reader.ReadLineAsync() is { } line)
            {
                received.AppendLine(line);
                if (inData) { if (line == ".") { inData = false; await writer.WriteLineAsync("250 queued"); } continue; }
                var verb = line.Split(' ')[0].ToUpperInvariant();
                if (verb == "DATA") { inData = true; await writer.WriteLineAsync("354 go on"); }
                else if (verb == "QUIT") { await writer.WriteLineAsync("221 bye"); break; }
                else await writer.WriteLineAsync("250 ok");
            }
            return received.ToString();
        });
    }

    public void Dispose() => _listener.Stop();
}

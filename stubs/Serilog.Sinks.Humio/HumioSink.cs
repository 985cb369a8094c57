// Stand-in for Serilog.Sinks.Humio (not served by any registry): a batched Serilog sink that posts
// log events to a Humio/LogScale structured-ingest endpoint with the configured token and tags.
// A failed post is dropped; logging never stops the program.
using System.Net.Http;
using System.Text;
using Newtonsoft.Json;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;

namespace Serilog.Sinks.Humio
{
    public class HumioSinkConfiguration
    {
        public string IngestToken { get; set; } = "";
        public int BatchSizeLimit { get; set; } = 50;
        public TimeSpan Period { get; set; } = TimeSpan.FromSeconds(5);
        public string Url { get; set; } = "";
        public KeyValuePair<string, string>[] Tags { get; set; } = Array.Empty<KeyValuePair<string, string>>();
    }

    internal sealed class HumioSink : IBatchedLogEventSink
    {
        private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };
        private readonly HumioSinkConfiguration _config;

        public HumioSink(HumioSinkConfiguration config) => _config = config;

        public async Task EmitBatchAsync(IReadOnlyCollection<LogEvent> batch)
        {
            var payload = new[]
            {
                new
                {
                    tags = _config.Tags.ToDictionary(t => t.Key, t => t.Value),
                    events = batch.Select(e => new
                    {
                        timestamp = e.Timestamp.ToString("o"),
                        attributes = e.Properties
                            .ToDictionary(p => p.Key, p => p.Value.ToString())
                            .Concat(new Dictionary<string, string>
                            {
                                ["level"] = e.Level.ToString(),
                                ["message"] = e.RenderMessage(),
                                ["exception"] = e.Exception?.ToString() ?? "",
                            })
                            .GroupBy(kv => kv.Key).ToDictionary(g => g.Key, g => g.Last().Value),
                    }).ToArray(),
                },
            };
            using var request = new HttpRequestMessage(HttpMethod.Post, _config.Url.TrimEnd('/') + "/api/v1/ingest/humio-structured")
            {
                Content = new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json"),
            };
            request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + _config.IngestToken);
            using var response = await Http.SendAsync(request).ConfigureAwait(false);
        }

        public Task OnEmptyBatchAsync() => Task.CompletedTask;
    }

    public static class HumioSinkExtensions
    {
        public static LoggerConfiguration HumioSink(this LoggerSinkConfiguration sinkConfiguration, HumioSinkConfiguration config)
            => sinkConfiguration.Sink(new HumioSink(config), new BatchingOptions
            {
                BatchSizeLimit = config.BatchSizeLimit,
                BufferingTimeLimit = config.Period,
            });
    }
}

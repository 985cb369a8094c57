using System.Net;
using NotifyMeWhen.Monitoring;

namespace NotifyMeWhen.Watches;

/// <summary>
/// The address this network shows to the internet changes (a new address from the provider
/// breaks firewall allow-lists and DNS records that point home). A lookup service answers with
/// the address as plain text.
/// </summary>
public sealed class PublicIpWatchType : IWatchType
{
    public const string DefaultService = "https://api.ipify.org";

    public string Type => "publicip";

    public WatchTypeInfo GetInfo() => new(
        Type,
        "Public IP address changes",
        "Email when the public IP address of this network changes.",
        DefaultCheckSeconds: 900,
        MinCheckSeconds: 300,
        Fields:
        [
            new WatchField("Url", "Lookup service", "Text", DefaultService, Required: true,
                Hint: "A web address that answers with the caller's IP address as plain text."),
        ],
        Notice: "Asks the lookup service for this network's address; the service sees the request, nothing else leaves this PC. The first check records the address; a later change is emailed once.");

    public string? Validate(WatchConfig config) => ValueUrl.Check(new WatchSettings(config).Str("Url", DefaultService));

    public IWatchRuntime CreateRuntime(WatchConfig config) => new PublicIpRuntime(config);
}

/// <summary>Reads the address from the lookup service and compares it with the one remembered.</summary>
public sealed class PublicIpRuntime : IWatchRuntime, IDisposable
{
    private const string AddressKey = "publicIp";

    private readonly HttpClient _http;
    private readonly string _url;

    public PublicIpRuntime(WatchConfig config, HttpMessageHandler? handler = null)
    {
        _url = new WatchSettings(config).Str("Url", PublicIpWatchType.DefaultService);
        _http = BoundedHttp.CreateClient(handler);
    }

    public async Task<WatchCheckResult> CheckAsync(WatchContext ctx, DateTimeOffset now, CancellationToken ct)
    {
        if (ValueUrl.Check(_url) is { } bad) return WatchCheckResult.Error(bad);

        string address;
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, _url);
            request.Headers.UserAgent.ParseAdd("NotifyMeWhen-Watch/1.0");
            var answer = await BoundedHttp.SendAsync(_http, request, "the lookup service", ct, 10_000, TimeSpan.FromSeconds(20));
            if (!answer.IsSuccess) return WatchCheckResult.Error($"The lookup service answered HTTP {(int)answer.Status}.");
            var text = answer.Body.Trim();
            if (!IPAddress.TryParse(text, out var ip)) return WatchCheckResult.Error("The lookup service didn't answer with an IP address.");
            address = ip.ToString();
        }
        catch (WatchCheckException ex)
        {
            return WatchCheckResult.Error(ex.Message);
        }

        var before = ctx.State.Get(AddressKey);
        if (!ctx.IsTest) ctx.State.Set(AddressKey, address);
        if (before is null) return WatchCheckResult.Ok($"Public IP address: {address}. Watching for a change.");
        if (before == address) return WatchCheckResult.Ok($"Public IP address: {address}");
        return WatchCheckResult.Alert($"Public IP address changed from {before} to {address}",
            [WatchText.Alert(ctx, $"the public IP address is now {address}", $"It was {before}.")]);
    }

    public void Dispose() => _http.Dispose();
}

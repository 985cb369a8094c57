using System.Globalization;
using System.Text.Json;

namespace NotifyMeWhen.Watches;

/// <summary>
/// One Microsoft 365 mailbox read through Microsoft Graph with an app registration's client
/// credentials (Mail.Read). Builds the mailbox's request addresses, reads pages of results and
/// picks the fields the mail watches use out of each message. Failures are GraphExceptions.
/// </summary>
public sealed class GraphMailbox : IDisposable
{
    private readonly GraphAppClient _client;

    /// <param name="folder">The folder the watch reads, as the user named it; only used in messages.</param>
    public GraphMailbox(string tenant, string clientId, string secret, string mailbox, string folder, HttpMessageHandler? handler = null)
    {
        Mailbox = mailbox;
        _client = new GraphAppClient(tenant, clientId, secret,
            "The app needs the Microsoft Graph application permission Mail.Read with admin consent, and access to this mailbox if an application access policy limits it.",
            handler,
            $"Microsoft 365 can't find the mailbox '{mailbox}' or the folder it reads ({folder}).");
    }

    public string Mailbox { get; }

    /// <summary>The address of path under the mailbox, with the query values escaped.</summary>
    public string Url(string path, params (string Name, string Value)[] query) =>
        $"{GraphAppClient.Host}v1.0/users/{Uri.EscapeDataString(Mailbox)}/{path}"
        + (query.Length == 0 ? string.Empty : "?" + string.Join("&", query.Select(q => q.Name + "=" + Uri.EscapeDataString(q.Value))));

    /// <summary>A UTC time as Graph's $filter takes it, to the second (so "ge" can only return more, never less).</summary>
    public static string Stamp(DateTime utc) => utc.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

    /// <summary>
    /// Reads up to maxPages pages, handing each item of "value" to each; a next page is only
    /// followed while it stays on Graph.
    /// </summary>
    public async Task ReadPagesAsync(string url, int maxPages, Action<JsonElement> each, CancellationToken ct)
    {
        string? next = url;
        for (var page = 0; next is not null && page < maxPages; page++)
        {
            using var doc = await _client.GetAsync(next, ct);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) throw new GraphException("Microsoft Graph didn't send a list of messages.");
            if (doc.RootElement.TryGetProperty("value", out var value) && value.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in value.EnumerateArray())
                {
                    if (item.ValueKind == JsonValueKind.Object) each(item);
                }
            }
            next = Text(doc.RootElement, "@odata.nextLink") is { Length: > 0 } link && link.StartsWith(GraphAppClient.Host, StringComparison.Ordinal)
                ? link
                : null;
        }
    }

    /// <summary>A message's receivedDateTime in UTC, or null when it is missing or unreadable.</summary>
    public static DateTime? ReceivedUtc(JsonElement item) =>
        DateTime.TryParse(Text(item, "receivedDateTime"), CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var when)
            ? when
            : null;

    /// <summary>A string property; missing, null or another kind reads as empty.</summary>
    public static string Text(JsonElement item, string name) => WatchHttp.Str(item, name);

    /// <summary>The sender as "Name &lt;address&gt;", or whichever of the two the message has.</summary>
    public static string SenderOf(JsonElement item)
    {
        var who = item.ValueKind == JsonValueKind.Object && item.TryGetProperty("from", out var from)
                  && from.ValueKind == JsonValueKind.Object && from.TryGetProperty("emailAddress", out var email)
            ? email
            : default;
        var name = Text(who, "name");
        var address = Text(who, "address");
        return name.Length > 0 && address.Length > 0 && !name.Equals(address, StringComparison.OrdinalIgnoreCase)
            ? $"{name} <{address}>"
            : name.Length > 0 ? name : address;
    }

    public void Dispose() => _client.Dispose();
}

/*
 * Turns each check into a Graph query against one mailbox folder and a decision whether to alert.
 * The constructor reads the watch settings once into fields and builds a GraphMailbox from them.
 * CheckAsync reads the stored time and id list from the watch state, calls FetchAsync to page
 * through Graph and map items to Message records, keeps only ids not seen before, writes the new
 * time and ids back, and runs each fresh message through Matches. All progress between passes
 * lives in ctx.State, not in this object.
 */
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using NotifyMeWhen.Monitoring;

namespace NotifyMeWhen.Watches;

/// <summary>
/// Reads one mailbox folder through Microsoft Graph and raises an alert when new mail
/// matches the configured sender, subject, text, attachment and unread filters.
///
/// The first pass only records the current time and the ids it saw at that moment, so
/// nothing filed before the watch switched on can fire an answer later. From then on the
/// messages received at or after the remembered time are read, and the ids already seen
/// at that time are kept alongside it, so two messages filed in the same instant are not
/// reported twice. Every new arrival moves the time on whether or not it matches.
/// </summary>
public sealed class EmailMatchRuntime : IWatchRuntime, IDisposable
{
    /// <summary>
    /// Keys under which the watch state keeps the last received time, as a round-trip "O" string,
    /// and a JSON list of the ids received at that time.
    /// </summary>
    const string SinceKey = "mailSince";
    const string SeenKey = "mailSeenIds";

    /// <summary>Pages read per pass, so a busy inbox cannot turn one pass into an
    /// unbounded number of requests.</summary>
    const int MaxPages = 5;

    /// <summary>
    /// _attachment is compared literally against two choice strings, and any other value, including
    /// its default, applies no attachment filter.
    /// </summary>
    readonly string _secret, _mailbox, _folder, _from, _subject, _text, _attachment;
    readonly bool _onlyUnread, _details;
    readonly GraphMailbox _graph;

    public EmailMatchRuntime(WatchConfig config, HttpMessageHandler? handler = null)
    {
        var s = new WatchSettings(config);
        _secret = s.Str("ClientSecret", "");
        _mailbox = s.Str("Mailbox", "");
        _folder = s.Str("Folder", "inbox");
        _from = s.Str("FromContains", "");
        _subject = s.Str("SubjectContains", "");
        _text = s.Str("TextContains", "");
        _attachment = s.Str("Attachment", "Doesn't matter");
        _onlyUnread = s.Bool("OnlyUnread", false);
        _details = s.Bool("IncludeDetails", false);
        // The optional handler is passed on unchanged to GraphMailbox.
        _graph = new GraphMailbox(s.Str("TenantId", ""), s.Str("ClientId", ""), _secret, _mailbox, _folder, handler);
    }

    public async Task<WatchCheckResult> CheckAsync(WatchContext ctx, DateTimeOffset now, CancellationToken ct)
    {
        // An empty secret is reported before any state is written or any request is made, so the
        // first run waits until a secret is set.
        if (_secret.Length == 0)
        {
            return WatchCheckResult.Error("The client secret can't be read on this PC. Open the watch and enter it again.");
        }

        // A missing or unparsable time counts as a first run. RoundtripKind keeps the parsed value
        // in UTC instead of converting it to local time, which would shift it against the UTC
        // times of messages.
        var firstRun = !DateTime.TryParse(ctx.State.Get(SinceKey),
            CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var since);
        if (firstRun)
        {
            since = now.UtcDateTime;
            ctx.State.Set(SinceKey, since.ToString("O"));
        }

        List<Message> messages;
        try
        {
            messages = await FetchAsync(since, ct);
        }
        catch (GraphException e)
        {
            // On a first run the time is already stored, so after a failed fetch the next pass is
            // not a first run and starts with an empty seen list.
            return WatchCheckResult.Error(e.Message);
        }

        if (firstRun)
        {
            // Ids present right now are stored, at most 200, so the next pass skips them even
            // though the ge filter fetches them again.
            ctx.State.Set(SeenKey, JsonSerializer.Serialize(messages.Select(m => m.Id).Distinct().Take(200)));
            // Matches already present are counted for the message only and raise no alert.
            var backlog = messages.Count(Matches);
            return WatchCheckResult.Ok($"Connected to {_mailbox}. Watching for new mail " +
                "from now on." + (backlog > 0 ? $" ({backlog} message(s) matching in the last moments.)" : string.Empty));
        }

        var seen = LoadSeen(ctx);
        // The ge filter refetches anything received exactly at the stored time, and the seen ids
        // remove those already handled.
        var fresh = messages.Where(m => !seen.Contains(m.Id)).ToList();

        if (fresh.Count > 0)
        {
            // Example: stored 10:00 with seen {A}, and fetched A and B at 10:00 and C at 10:05,
            // give fresh {B, C}, newest 10:05 and a new seen list {C}. Had only B been fresh,
            // newest would equal the stored 10:00 and A would be kept too, giving {B, A}.
            var newest = fresh.Max(m => m.ReceivedUtc);
            var remembered = fresh.Where(m => m.ReceivedUtc == newest).Select(m => m.Id).ToList();
            if (newest == since)
            {
                remembered.AddRange(seen);
            }
            ctx.State.Set(SinceKey, newest.ToString("O"));
            // Duplicates are removed and the list is cut to 200 ids to bound the stored state.
            ctx.State.Set(SeenKey, JsonSerializer.Serialize(remembered.Distinct().Take(200)));
        }

        // Hits are sorted by time so the detail lines follow arrival order.
        var hits = fresh.Where(Matches).OrderBy(m => m.ReceivedUtc).ToList();
        var summary = $"{fresh.Count} new message(s), {hits.Count} matching";
        if (hits.Count == 0)
        {
            return WatchCheckResult.Ok(summary);
        }

        var detail = new List<string> { "Mailbox: " + _mailbox, "Filter: " + FilterSummary() };
        if (_details)
        {
            // Each line clips the sender to 80 and the subject to 150 characters, and Capped is
            // given a limit of 5 lines.
            detail.AddRange(WatchText.Capped(hits.Select(m =>
                "From " + WatchText.Clip(m.From, 80) + ": " + WatchText.Clip(m.Subject, 150)).ToList(), 5));
        }
        return WatchCheckResult.Alert(summary, new List<WatchEvent>
        {
            WatchText.Alert(ctx, $"{hits.Count} matching email(s) arrived", detail)
        });
    }

    /// <summary>
    /// A missing value, a JSON null or malformed JSON yields an empty set instead of failing the
    /// pass.
    /// </summary>
    static HashSet<string> LoadSeen(WatchContext ctx)
    {
        try
        {
            var raw = ctx.State.Get(SeenKey);
            return raw is null ? new HashSet<string>()
                : (JsonSerializer.Deserialize<List<string>>(raw) ?? new List<string>()).ToHashSet();
        }
        catch (JsonException)
        {
            return new HashSet<string>();
        }
    }

    /// <summary>
    /// Every configured filter must pass; empty text filters are skipped, and text tests are
    /// case-insensitive substring checks.
    /// </summary>
    bool Matches(Message m)
    {
        if (_onlyUnread && m.IsRead) return false;
        if (_attachment == "Must have an attachment" && !m.HasAttachments) return false;
        if (_attachment == "Must not have an attachment" && m.HasAttachments) return false;
        if (_from.Length > 0 && !m.From.Contains(_from, StringComparison.OrdinalIgnoreCase)) return false;
        if (_subject.Length > 0 && !m.Subject.Contains(_subject, StringComparison.OrdinalIgnoreCase)) return false;
        // Only the body preview requested from Graph is searched, not the full body.
        if (_text.Length > 0 && !m.Preview.Contains(_text, StringComparison.OrdinalIgnoreCase)) return false;
        return true;
    }

    /// <summary>
    /// With no filters set this returns an empty string.
    /// </summary>
    string FilterSummary()
    {
        var parts = new List<string>();
        if (_from.Length > 0) parts.Add($"from contains '{WatchText.Clip(_from, 40)}'");
        if (_subject.Length > 0) parts.Add($"subject contains '{WatchText.Clip(_subject, 40)}'");
        if (_text.Length > 0) parts.Add($"text contains '{WatchText.Clip(_text, 40)}'");
        if (_attachment == "Must have an attachment") parts.Add("has an attachment");
        if (_attachment == "Must not have an attachment") parts.Add("no attachment");
        if (_onlyUnread) parts.Add("unread");
        return string.Join(", ", parts);
    }

    // ----- Microsoft Graph

    sealed record Message(string Id, DateTime ReceivedUtc, string Subject, string From,
        bool HasAttachments, bool IsRead, string Preview);

    async Task<List<Message>> FetchAsync(DateTime sinceUtc, CancellationToken ct)
    {
        // Everything received since the remembered time, oldest first.
        var first = _graph.Url($"mailFolders/{Uri.EscapeDataString(_folder)}/messages", new[]
        {
            ("$filter", "receivedDateTime ge " + GraphMailbox.Stamp(sinceUtc)),
            ("$orderby", "receivedDateTime asc"),
            ("$select", "id,receivedDateTime,subject,from,hasAttachments,isRead,bodyPreview"),
            ("$top", "50")
        });

        var results = new List<Message>();
        // Each item of every page read is handed to the callback, which appends to results;
        // MaxPages is the page limit passed on.
        await _graph.ReadPagesAsync(first, MaxPages, item =>
        {
            // Items whose received time can't be read are dropped, since that time drives both the
            // filter and the stored state.
            if (GraphMailbox.ReceivedUtc(item) is not { } received) return;
            results.Add(new Message(
                GraphMailbox.Text(item, "id"), received,
                GraphMailbox.Text(item, "subject"), GraphMailbox.SenderOf(item),
                item.TryGetProperty("hasAttachments", out var attach) && attach.ValueKind == JsonValueKind.True,
                item.TryGetProperty("isRead", out var read) && read.ValueKind == JsonValueKind.True,
                GraphMailbox.Text(item, "bodyPreview")));
        }, ct);
        return results;
    }

    /// <summary>
    /// Disposing releases the GraphMailbox this runtime created.
    /// </summary>
    public void Dispose() => _graph.Dispose();
}

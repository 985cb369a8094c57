using NotifyMeWhen.Monitoring;

namespace NotifyMeWhen.Watches;

/// <summary>
/// Mail waits unread in a Microsoft 365 mailbox (a shared support or orders mailbox nobody is
/// reading): too many unread messages in a folder, or the oldest one waiting too long. The
/// mailbox is read through Microsoft Graph (Mail.Read) and never changed.
/// </summary>
public sealed class MailboxWatchType : IWatchType
{
    public string Type => "mailbox";

    public WatchTypeInfo GetInfo()
    {
        var fields = MailCredentials.Fields();
        fields.Add(new WatchField("Folder", "Folder", "Text", "inbox", Hint: "inbox, junkemail, archive, or a folder ID."));
        fields.Add(new WatchField("MaxUnread", "Unread messages (at least)", "Number", "50", Min: 0, Max: 100000, Hint: "0 turns this off."));
        fields.Add(new WatchField("MaxWaitMinutes", "Oldest unread message waiting longer than (minutes)", "Number", "120", Min: 0, Max: 43200, Hint: "0 turns this off."));
        return new WatchTypeInfo(Type, "Mailbox not being read (Microsoft 365)",
            "Email when unread mail piles up in a Microsoft 365 mailbox, or the oldest unread message has waited too long.",
            DefaultCheckSeconds: 900, MinCheckSeconds: 120, fields,
            Notice: "Setup: in Microsoft Entra, register an app, add the Microsoft Graph APPLICATION permission Mail.Read, grant admin consent, and create a client secret. To limit it to one mailbox, add an Exchange application access policy. NotifyMeWhen never changes or deletes mail. Unread messages are counted up to 250.");
    }

    public string? Validate(WatchConfig config)
    {
        var settings = new WatchSettings(config);
        var credentials = MailCredentials.Validate(settings);
        if (credentials != null) return credentials;
        if (!MailCredentials.SafeMatch(EmailMatchWatchType.FolderPattern(), settings.Str("Folder", "inbox"))) return "Folder must be a well-known name like inbox, or a folder ID.";
        return settings.Int("MaxUnread", 50) > 0 || settings.Int("MaxWaitMinutes", 120) > 0
            ? null
            : "Set the number of unread messages, the waiting time, or both.";
    }

    public IWatchRuntime CreateRuntime(WatchConfig config) => new MailboxRuntime(config);
}

/// <summary>Counts a folder's unread messages, oldest first, and judges the count and the oldest one's wait.</summary>
public sealed class MailboxRuntime : IWatchRuntime, IDisposable
{
    private const int MaxPages = 5;
    private const string Latch = "unread";

    private readonly GraphMailbox _graph;
    private readonly string _secret, _folder;
    private readonly int _maxUnread, _maxWait;
    private readonly PersistentLatches _latches = new(1, 1);

    public MailboxRuntime(WatchConfig config, HttpMessageHandler? handler = null)
    {
        var s = new WatchSettings(config);
        _secret = s.Str("ClientSecret");
        _folder = s.Str("Folder", "inbox");
        _maxUnread = Math.Clamp(s.Int("MaxUnread", 50), 0, 100000);
        _maxWait = Math.Clamp(s.Int("MaxWaitMinutes", 120), 0, 43200);
        _graph = new GraphMailbox(s.Str("TenantId"), s.Str("ClientId"), _secret, s.Str("Mailbox"), _folder, handler);
    }

    public async Task<WatchCheckResult> CheckAsync(WatchContext ctx, DateTimeOffset now, CancellationToken ct)
    {
        if (_secret.Length == 0)
            return WatchCheckResult.Error("The client secret can't be read on this PC. Open the watch and enter it again.");

        var unread = new List<DateTime>();
        try
        {
            // Graph sorts on a property only when the filter names it first, hence the received-time term.
            var url = _graph.Url($"mailFolders/{Uri.EscapeDataString(_folder)}/messages",
                ("$filter", "receivedDateTime ge 1900-01-01T00:00:00Z and isRead eq false"),
                ("$orderby", "receivedDateTime asc"),
                ("$select", "receivedDateTime"),
                ("$top", "50"));
            await _graph.ReadPagesAsync(url, MaxPages, item =>
            {
                if (GraphMailbox.ReceivedUtc(item) is { } received) unread.Add(received);
            }, ct);
        }
        catch (GraphException ex)
        {
            return WatchCheckResult.Error(ex.Message);
        }

        var waited = unread.Count == 0 ? TimeSpan.Zero : now.UtcDateTime - unread.Min();
        var problems = new List<string>();
        if (_maxUnread > 0 && unread.Count >= _maxUnread) problems.Add($"{unread.Count} unread message(s) (limit {_maxUnread}).");
        if (_maxWait > 0 && waited > TimeSpan.FromMinutes(_maxWait)) problems.Add($"The oldest unread message has waited {WatchText.Duration(waited)} (limit {_maxWait} min).");
        var summary = unread.Count == 0 ? "No unread mail." : $"{unread.Count} unread, the oldest waiting {WatchText.Duration(waited)}";

        _latches.Load(ctx);
        var events = new List<WatchEvent>();
        switch (_latches.Update(Latch, problems.Count > 0))
        {
            case LatchChange.Raised:
                events.Add(WatchText.Alert(ctx, "mail is waiting unread", ["Mailbox: " + _graph.Mailbox, "Folder: " + _folder, .. problems]));
                break;
            case LatchChange.Cleared:
                events.Add(WatchText.Alert(ctx, "the unread mail has been dealt with", "Mailbox: " + _graph.Mailbox, summary));
                break;
        }
        if (!ctx.IsTest) _latches.Save(ctx);
        return problems.Count > 0 ? WatchCheckResult.Alert(summary, events) : WatchCheckResult.Ok(summary, events);
    }

    public void Dispose() => _graph.Dispose();
}

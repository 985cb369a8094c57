using System.Text.Json;
using Microsoft.Data.SqlClient;
using MimeKit;
using MailKit.Net.Smtp;
using MailKit.Security;
using NotifyMeWhen.Monitoring;

namespace NotifyMeWhen.Watches;

/// <summary>A finished report awaiting email delivery, held in the outbox until a send succeeds.</summary>
/// <param name="FilePath">Where the generated file sits on disk.</param>
public sealed record ReportDeliveryItem(
    string ReportName,
    string FilePath,
    string FileName,
    string Format,
    int Rows,
    int Columns,
    DateTimeOffset RunAt,
    string MachineName);

/// <summary>
/// Delivery retry cadence: failed attempts back off instead of hammering a mail server that is
/// unreachable. The attempt number is how many attempts have already failed.
/// </summary>
public static class ReportRetryPolicy
{
    /// <summary>Waits after the 1st, 2nd and 3rd failed attempts; a 4th failure is terminal.</summary>
    public static readonly TimeSpan[] Backoff = [TimeSpan.FromMinutes(2), TimeSpan.FromMinutes(10), TimeSpan.FromMinutes(30)];

    /// <summary>
    /// One first try plus one retry per backoff entry: 4 attempts with three entries.
    /// </summary>
    public static int MaxAttempts => Backoff.Length + 1;

    /// <summary>When the next attempt is due after attempt <paramref name="attempts"/> failed, or null when out of attempts.</summary>
    public static DateTimeOffset? NextAttempt(int attempts, DateTimeOffset failedAt) =>
        attempts >= 1 && attempts <= Backoff.Length ? failedAt + Backoff[attempts - 1] : null;
}

/// <summary>
/// Sends a report as an email attachment. Port settings use MailKit's SecureSocketOptions and
/// authentication uses the email configuration from the delivery settings.
/// </summary>
public sealed class SmtpReportSender(TimeSpan? timeout = null) : IReportEmailSender
{
    private readonly TimeSpan _timeout = timeout ?? TimeSpan.FromMinutes(2);

    /// <summary>
    /// Any value not listed, including null or a misspelling, falls back to STARTTLS, so the
    /// strings must match the settings exactly.
    /// </summary>
    public static SecureSocketOptions Socket(string security) => security switch
    {
        "SSL/TLS" => SecureSocketOptions.SslOnConnect,
        "None (no encryption)" => SecureSocketOptions.None,
        "Auto" => SecureSocketOptions.Auto,
        _ => SecureSocketOptions.StartTls,
    };

    /// <summary>Builds the mail: From from settings, To from the report's recipients, subject =
    /// report, body summary, attachment = the generated file.</summary>
    public static MimeMessage BuildMessage(DeliverySettings settings, IReadOnlyList<string> recipients, ReportDeliveryItem item, TimeZoneInfo zone)
    {
        // The subject and body show the run time in the delivery zone, not in the stored offset.
        var at = TimeZoneInfo.ConvertTime(item.RunAt, zone);
        var message = new MimeMessage();
        message.From.Add(MailboxAddress.Parse(settings.SmtpFrom));
        foreach (var to in recipients)
        {
            message.To.Add(MailboxAddress.Parse(to));
        }
        // The report name comes from user input, so it is cleaned before it becomes a header.
        message.Subject = Clean($"{item.ReportName} - {at:yyyy-MM-dd}"); // report name + date
        var body = new BodyBuilder
        {
            TextBody = $"{item.ReportName}{Environment.NewLine}{Environment.NewLine}Attached: {item.FileName} ({item.Rows:N0} row(s), {item.Columns} column(s))."
                       + $"{Environment.NewLine}Run {at:yyyy-MM-dd HH:mm} on {item.MachineName} by NotifyMeWhen.{Environment.NewLine}",
        };
        // The whole file is read into memory; a file that was removed since generation makes this
        // throw before any connection is opened.
        body.Attachments.Add(item.FileName, File.ReadAllBytes(item.FilePath), ContentType.Parse(ReportFormats.MimeType(item.Format)));
        message.Body = body.ToMessageBody();
        return message;
    }

    /// <summary>Removes line breaks and control characters (header-injection guard) and caps the length.</summary>
    private static string Clean(string subject)
    {
        // Line breaks are control characters, so CR and LF become spaces and cannot start a new
        // header.
        var cleaned = new string(subject.Select(c => char.IsControl(c) ? ' ' : c).ToArray());
        // Keeps the subject at no more than 200 characters: 197 characters plus "...".
        return cleaned.Length <= 200 ? cleaned : string.Concat(cleaned.AsSpan(0, 197), "...");
    }

    public async Task SendAsync(DeliverySettings settings, IReadOnlyList<string> recipients, ReportDeliveryItem item, TimeZoneInfo zone, CancellationToken ct)
    {
        if (!settings.HasSmtp)
        {
            throw new DeliveryException("Email is not set up: enter the SMTP server and From address under File > Delivery Settings.");
        }
        if (recipients.Count == 0)
        {
            throw new DeliveryException("The report has no email recipients.");
        }
        await SendMessageAsync(settings, BuildMessage(settings, recipients, item, zone), ct);
    }

    public async Task SendTestAsync(DeliverySettings settings, string to, string machineName, CancellationToken ct)
    {
        if (!settings.HasSmtp)
        {
            throw new DeliveryException("Email is not set up: enter the SMTP server and From address, and save.");
        }
        var message = new MimeMessage();
        message.From.Add(MailboxAddress.Parse(settings.SmtpFrom));
        message.To.Add(MailboxAddress.Parse(to));
        message.Subject = "NotifyMeWhen test message";
        message.Body = new TextPart("plain")
        {
            Text = "This is a test from NotifyMeWhen on " + machineName + ". Scheduled reports can be emailed through this server.",
        };
        await SendMessageAsync(settings, message, ct);
    }

    private async Task SendMessageAsync(DeliverySettings settings, MimeMessage message, CancellationToken ct)
    {
        using var client = new SmtpClient
        {
            Timeout = (int)_timeout.TotalMilliseconds,
            ServerCertificateValidationCallback = Security.SiteSsl.MatchThumbprint(settings.SmtpServerCertThumbprint),
        };
        try
        {
            await client.ConnectAsync(settings.SmtpHost.Trim(), settings.SmtpPort, Socket(settings.SmtpSecurity), ct);
            // Authentication is skipped with no user name, for relays that accept unauthenticated
            // mail.
            if (!string.IsNullOrWhiteSpace(settings.SmtpUserName))
            {
                await client.AuthenticateAsync(settings.SmtpUserName.Trim(), settings.SmtpPassword, ct);
            }
            await client.SendAsync(message, ct);
            // Disconnecting with quit=true sends QUIT so the server closes the session cleanly.
            await client.DisconnectAsync(true, ct);
        }
        catch (OperationCanceledException) { throw; }
        catch (DeliveryException) { throw; }
        catch (Exception ex)
        {
            throw new DeliveryException("The mail server rejected the report or isn't reachable: " + WatchText.Clip(ex.Message));
        }
    }
}

public interface IReportEmailSender
{
    Task SendAsync(DeliverySettings settings, IReadOnlyList<string> recipients, ReportDeliveryItem item, TimeZoneInfo zone, CancellationToken ct);
}

public interface IReportUploader
{
    /// <summary>Uploads the file; returns the address the uploaded file can be opened at.</summary>
    Task<string?> UploadAsync(DeliverySettings settings, ReportUploadTarget target, ReportDeliveryItem item, CancellationToken ct);
}

/// <param name="Site">Site address (HTTPS), or for OneDrive the user's email address.</param>
/// <param name="Library">SharePoint document library name (empty = "Documents").</param>
/// <param name="Folder">Folder path inside the library ("" = root).</param>
public sealed record ReportUploadTarget(string Site, string Library, string Folder);

/// <summary>Shape validation for SharePoint upload targets, so the dialog rejects wrong addresses up front.</summary>
public static class ReportUploadRules
{
    /// <summary>True for a OneDrive target (an email address or UPN rather than a site URL).</summary>
    public static bool IsUserPrincipal(string site) => !site.Contains('/') && PingMonitorValidator.IsValidEmail(site);

    /// <summary>
    /// Splits a site address into the Graph hostname + path: "contoso.sharepoint.com/sites/Finance"
    /// and a full https URL both work.
    /// </summary>
    public static (string Host, string Path) SplitSite(string site)
    {
        var value = site.Trim();
        if (!value.Contains("://", StringComparison.Ordinal))
        {
            // A bare "host/path" would not parse as an absolute Uri, so https is assumed.
            value = "https://" + value;
        }
        var uri = new Uri(value);
        // Returns an empty path for a bare host, so "contoso.sharepoint.com/" and
        // "contoso.sharepoint.com" both address the root site; the path is unescaped here and
        // escaped again per segment by EscapePath.
        return (uri.IdnHost, uri.AbsolutePath.TrimEnd('/') is { Length: > 0 } path and not "/" ? Uri.UnescapeDataString(path) : string.Empty);
    }

    /// <summary>Returns a hint (kept short for the form) when the inputs are not a usable SharePoint reference, or null when they look fine.</summary>
    public static string? Check(string? site, string? library, string? folder)
    {
        var s = (site ?? string.Empty).Trim();
        if (s.Length == 0)
        {
            return "Enter the SharePoint site (https://contoso.sharepoint.com/sites/Finance) or a OneDrive user's address.";
        }
        if (s.Length > 400)
        {
            return "The SharePoint site address is too long.";
        }
        if (!IsUserPrincipal(s))
        {
            // Uses the same default scheme as SplitSite so validation and resolution read the
            // input the same way.
            var withScheme = s.Contains("://", StringComparison.Ordinal) ? s : "https://" + s;
            if (!Uri.TryCreate(withScheme, UriKind.Absolute, out var uri)
                || uri.Scheme != Uri.UriSchemeHttps
                || uri.UserInfo.Length > 0
                || uri.Query.Length > 0
                || uri.Fragment.Length > 0
                || !uri.IdnHost.Contains('.'))
            {
                return "The SharePoint site must be an https:// address such as https://contoso.sharepoint.com/sites/Finance, or a OneDrive user's email address.";
            }
            // Only the host is checked, so any host containing ".sharepoint." passes.
            if (!uri.IdnHost.Contains(".sharepoint.", StringComparison.OrdinalIgnoreCase))
            {
                return "The site must be on SharePoint Online (a host such as contoso.sharepoint.com).";
            }
        }
        var lib = library ?? string.Empty;
        // An empty library name passes here and resolves to "Documents" when uploading.
        if (lib.Length > 128 || lib.IndexOfAny(['/', '\\', '"', '*', ':', '<', '>', '?', '|', '#', '%']) >= 0)
        {
            return "The library name isn't valid.";
        }
        var folderValue = folder ?? string.Empty;
        if (folderValue.Length > 400)
        {
            return "The folder path is too long.";
        }
        // Splits on both slash kinds and drops empty segments, matching ItemPath, so "a//b/" and
        // "a\b" name the same folder.
        foreach (var part in folderValue.Split(['/', '\\']).Select(p => p.Trim()).Where(p => p.Length > 0))
        {
            if (part is "." or ".." || part.IndexOfAny(['"', '*', ':', '<', '>', '?', '|', '#', '%']) >= 0)
            {
                return "The folder can't contain \" * : < > ? | # % or . / .. parts. Separate folders with /.";
            }
        }
        return null;
    }
}

/// <summary>
/// Uploads a report to SharePoint (site document library or OneDrive) using the
/// shared app registration — Microsoft Graph client-credentials. Site hostnames
/// + paths are resolved to drive ids, then the file is stored (simple PUT up to
/// 4 MB, resumable chunked session beyond that).
/// </summary>
public sealed class GraphReportUploader(HttpMessageHandler? handler = null) : IReportUploader
{
    private const string V1 = "https://graph.microsoft.com/v1.0/";
    public const string PermissionHelp = "The Entra app needs the Microsoft Graph APPLICATION permission Sites.ReadWrite.All "
        + "(or Sites.Selected with write access to this site; Files.ReadWrite.All for OneDrive) with admin consent.";
    public const int SimpleUploadLimit = 4 * 1024 * 1024;
    /// <summary>
    /// Graph requires session chunks in multiples of 320 KiB; 3,276,800 is 10 × 327,680. A
    /// 5,000,000-byte file goes in as one 3,276,800-byte chunk and then one 1,723,200-byte chunk.
    /// </summary>
    public const int ChunkSize = 3_276_800; // a multiple of 320 KiB

    public async Task<string?> UploadAsync(DeliverySettings settings, ReportUploadTarget target, ReportDeliveryItem item, CancellationToken ct)
    {
        if (!settings.HasGraph)
        {
            throw new DeliveryException("SharePoint/OneDrive is not set up: enter the tenant ID, client ID and client secret under File > Delivery Settings.");
        }
        using var graph = new GraphAppClient(
            settings.GraphTenantId,
            settings.GraphClientId,
            settings.GraphClientSecret,
            PermissionHelp,
            handler,
            "The SharePoint site, library or OneDrive was not found. Check the site address and library name.",
            TimeSpan.FromMinutes(2));
        try
        {
            var driveId = await ResolveDriveAsync(graph, target, ct);
            // Built before reading the file so a bad target fails before the file is loaded.
            var path = ItemPath(target.Folder, item.FileName);
            var bytes = await File.ReadAllBytesAsync(item.FilePath, ct);

            JsonDocument result;
            // Exactly 4 MB still uses the simple PUT.
            if (bytes.Length <= SimpleUploadLimit)
            {
                result = await graph.PutContentAsync(
                    $"{V1}drives/{Uri.EscapeDataString(driveId)}/root:/{path}:/content?@microsoft.graph.conflictBehavior=replace",
                    bytes,
                    ReportFormats.MimeType(item.Format),
                    ct);
            }
            else
            {
                // Resumable upload session for files over 4 MB.
                using var session = await graph.SendJsonAsync(
                    HttpMethod.Post,
                    $"{V1}drives/{Uri.EscapeDataString(driveId)}/root:/{path}:/createUploadSession",
                    "{\"item\":{\"@microsoft.graph.conflictBehavior\":\"replace\"}}",
                    ct);
                var uploadUrl = Str(session.RootElement, "uploadUrl") ?? throw new DeliveryException("Microsoft Graph didn't return an upload address.");
                // Set to null here and replaced in the loop; an empty file never takes this
                // branch, since 0 bytes is within the simple limit.
                result = null!;
                // Starts null so the first pass has nothing to dispose; each chunk response
                // replaces the last, and only the final chunk's reply is kept for the file's web
                // address.
                for (var offset = 0; offset < bytes.Length; offset += ChunkSize)
                {
                    // The final chunk is shorter when the length is not a multiple of ChunkSize;
                    // the loop never sends an empty chunk because it stops once offset reaches the
                    // length.
                    var len = Math.Min(ChunkSize, bytes.Length - offset);
                    // Disposes the previous chunk's response before overwriting it, so only one
                    // JsonDocument is held at a time and the last one is released by the using
                    // block below.
                    result?.Dispose();
                    result = await graph.PutUploadChunkAsync(uploadUrl, bytes, offset, len, bytes.Length, ct);
                }
            }
            using (result)
            {
                // A missing webUrl gives null rather than an error, because the address is
                // optional in the return value.
                return result is null ? null : Str(result.RootElement, "webUrl");
            }
        }
        catch (GraphException ex)
        {
            // Graph errors are rethrown as DeliveryException so callers handle only one failure
            // type.
            throw new DeliveryException(ex.Message);
        }
    }

    /// <summary>Resolves the configured target to a drive id (document library or OneDrive).</summary>
    internal static async Task<string> ResolveDriveAsync(GraphAppClient graph, ReportUploadTarget target, CancellationToken ct)
    {
        var site = target.Site.Trim();
        if (ReportUploadRules.IsUserPrincipal(site))
        {
            // OneDrive for Business of the user: their default drive.
            using var user = await graph.GetAsync($"{V1}users/{Uri.EscapeDataString(site)}/drive?$select=id", ct);
            // The user's default drive stands for their OneDrive; a response with no id counts as
            // no OneDrive.
            return Str(user.RootElement, "id") ?? throw new DeliveryException("That user has no OneDrive.");
        }
        var (host, path) = ReportUploadRules.SplitSite(site);
        // Graph addresses the root site by hostname alone and a subsite as host:/path.
        var siteUrl = path.Length == 0
            ? $"{V1}sites/{Uri.EscapeDataString(host)}?$select=id"
            : $"{V1}sites/{Uri.EscapeDataString(host)}:{EscapePath(path)}?$select=id";
        using var siteDoc = await graph.GetAsync(siteUrl, ct);
        var siteId = Str(siteDoc.RootElement, "id") ?? throw new DeliveryException("The SharePoint site was not found.");

        // A blank library means the default document library, named "Documents".
        var library = string.IsNullOrWhiteSpace(target.Library) ? "Documents" : target.Library.Trim();
        using var drives = await graph.GetAsync($"{V1}sites/{Uri.EscapeDataString(siteId)}/drives?$select=id,name", ct);
        if (drives.RootElement.TryGetProperty("value", out var list) && list.ValueKind == JsonValueKind.Array)
        {
            foreach (var drive in list.EnumerateArray())
            {
                // Library names are compared case-insensitively; the first match wins if two
                // drives share a name.
                if (string.Equals(Str(drive, "name"), library, StringComparison.OrdinalIgnoreCase) && Str(drive, "id") is { } driveId)
                {
                    return driveId;
                }
            }
        }
        throw new DeliveryException("The site has no document library called '" + WatchText.Clip(library, 60) + "'.");
    }

    /// <summary>The site-relative item path for the folder + filename, each segment escaped.</summary>
    public static string ItemPath(string folder, string fileName)
    {
        var segments = (folder ?? string.Empty).Split(['/', '\\']).Select(p => p.Trim())
            .Where(p => p.Length > 0).Append(fileName);
        // Each segment is escaped on its own so spaces and other reserved characters survive while
        // the slashes still separate folders.
        return string.Join("/", segments.Select(Uri.EscapeDataString));
    }

    /// <summary>Escapes each path segment but keeps the slashes (Graph colon-addressing uses / as real separators).</summary>
    private static string EscapePath(string path) =>
        "/" + string.Join("/", path.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.EscapeDataString));
    private static string? Str(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
}

/// <summary>
/// The file formats a report can be produced in, with their file extensions and MIME types.
/// </summary>
public static class ReportFormats
{
    public const string Excel = "Excel (.xlsx)";
    public const string Csv = "CSV";
    public const string Pdf = "PDF";
    public static readonly string[] All = [Excel, Csv, Pdf];

    /// <summary>
    /// Any unknown format, including null, is treated as Excel; MimeType uses the same default so
    /// the two stay consistent.
    /// </summary>
    public static string Extension(string format) => format switch
    {
        Csv => ".csv",
        Pdf => ".pdf",
        _ => ".xlsx",
    };

    public static string MimeType(string format) => format switch
    {
        Csv => "text/csv",
        Pdf => "application/pdf",
        _ => "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
    };
}

/// <summary>A run refused by the per-report row cap — a runaway guard, not a failure.</summary>
public sealed class ReportCapException(string message) : Exception(message);

/*
 * Describes the email-match watch to the watch system: GetInfo builds the settings form from the
 * shared mail credential fields plus folder and filter fields, Validate checks those same settings
 * in order (credentials first, then folder, attachment choice and at least one filter), and
 * CreateRuntime hands the config to EmailMatchRuntime.
 */
using NotifyMeWhen.Monitoring;
using System.Text.RegularExpressions;

namespace NotifyMeWhen.Watches;

/// <summary>
/// Email arrives (Microsoft 365): a message that matches the filters you set arrives in a mailbox.
///
/// The mailbox is read through Microsoft Graph. The app registration needs the Mail.Read application permission with
/// admin consent and a client secret. The watch never changes or deletes mail. Sender and subject go into the alert
/// only when the user turns that on.
/// </summary>
public sealed partial class EmailMatchWatchType : IWatchType
{
  /// <summary>
  /// These texts are the values stored in a config, and Validate compares them by exact text, so
  /// rewording one changes which saved settings still match.
  /// </summary>
  public const string AttachmentAny = "Doesn't matter";
  public const string AttachmentYes = "Must have an attachment";
  public const string AttachmentNo = "Must not have an attachment";

  public static readonly string[] Attachments = [AttachmentAny, AttachmentYes, AttachmentNo];

  public string Type => "email";

  /// <summary>
  /// Allows a well-known name or a folder ID of 1 to 300 letters, digits, _ - = + or /; \z also
  /// rejects a trailing newline, and a match times out after 250 ms.
  /// </summary>
  [GeneratedRegex(@"^[A-Za-z0-9_\-=+/]{1,300}\z", RegexOptions.None, 250)]
  internal static partial Regex FolderPattern();

  public WatchTypeInfo GetInfo()
  {
    var fields = MailCredentials.Fields();

    // The folder and filter fields are appended after the credential fields.
    fields.Add(new WatchField("Folder", "Folder", "Text", "inbox", Hint: "inbox, junkemail, sentitems, archive, or a folder ID."));
    fields.Add(new WatchField("FromContains", "From contains", "Text", "", Hint: "Part of the sender's address or name."));
    fields.Add(new WatchField("SubjectContains", "Subject contains", "Text"));
    fields.Add(new WatchField("TextContains", "Start of message contains", "Text", "", Hint: "Searches the first 255 characters of the body."));
    fields.Add(new WatchField("Attachment", "Attachment", "Choice", AttachmentAny, Choices: Attachments.ToList()));
    fields.Add(new WatchField("OnlyUnread", "Only unread messages", "Bool", "false"));
    fields.Add(new WatchField("IncludeDetails", "Include sender and subject in the email", "Bool", "false",
      Hint: "Off: the alert only says that a matching message arrived. On: it also names the sender and subject, which leave this PC through the SOLMEVIO email relay."));

    return new WatchTypeInfo(Type, "Email arrives (Microsoft 365)", "Email when a message matching a filter arrives in a Microsoft 365 mailbox.", 60, 30, fields, "Setup: in Microsoft Entra, register an app, add the Microsoft Graph APPLICATION permission Mail.Read, grant admin consent, and create a client secret. To limit it to one mailbox, add an Exchange application access policy. NotifyMeWhen never changes or deletes mail.");
  }

  public string? Validate(WatchConfig config)
  {
    var settings = new WatchSettings(config);

    var credentials = MailCredentials.Validate(settings);
    if (credentials != null) return credentials;

    // A missing Folder setting is checked as "inbox", which matches the pattern.
    if (!MailCredentials.SafeMatch(FolderPattern(), settings.Str("Folder", "inbox"))) return "Folder must be a well-known name like inbox, or a folder ID.";
    if (settings.ChoiceIndex("Attachment", Attachments) < 0) return "Choose the attachment rule.";

    // Any non-empty text filter, an attachment rule other than AttachmentAny, or OnlyUnread counts
    // as a filter. For example, a config with only "Only unread messages" on passes.
    var hasFilter = settings.Str("FromContains").Length > 0 || settings.Str("SubjectContains").Length > 0 || settings.Str("TextContains").Length > 0 || settings.Str("Attachment") != AttachmentAny || settings.Bool("OnlyUnread", false);
    return hasFilter ? null : "Add at least one filter, or you would be emailed for every message that arrives.";
  }

  public IWatchRuntime CreateRuntime(WatchConfig config) => new EmailMatchRuntime(config);
}

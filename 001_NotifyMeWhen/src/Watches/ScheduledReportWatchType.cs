/*
 * Describes a scheduled SQL Server report as a watch type, checks a saved configuration of it and
 * creates the runtime that performs it. GetInfo builds the designer's field list, and Validate
 * reads those same field keys back through WatchSettings, so a key renamed in one place must be
 * renamed in the other. Validate runs its checks in a fixed order and returns the first failure
 * message, or null when every check passes. CreateRuntime hands the configuration and the
 * ReportServices chosen at construction to a new ScheduledReportRuntime. ParseRecipients is the
 * splitter Validate uses for the report recipient list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NotifyMeWhen.Monitoring;

namespace NotifyMeWhen.Watches;

/// <summary>
/// Runs a SQL Server query on a Quartz schedule and delivers the result
/// as an Excel, CSV or PDF file by email, Teams, Slack or SharePoint/OneDrive.
/// </summary>
public sealed class ScheduledReportWatchType : IWatchType
{
    /// <summary>
    /// Returned by Type and passed as the type identifier of the WatchTypeInfo built in GetInfo.
    /// </summary>
    public const string TypeName = "sql.report";

    /// <summary>
    /// The display text also serves as the stored value, since SendAlways is the SendRule field's
    /// default, and Validate rejects a value that ChoiceIndex cannot find in SendRules.
    /// </summary>
    public const string SendAlways = "Always";
    public const string SendWhenRows = "Only when the query returns rows";
    public const string SendWhenNoRows = "Only when the query returns no rows";

    /// <summary>Monday 07:00 in the PC's local time.</summary>
    public const string DefaultSchedule = "0 0 7 ? * MON";

    /// <summary>
    /// Used as the Max of the Query field in GetInfo.
    /// </summary>
    public const int MaxQueryLength = 20_000;

    /// <summary>
    /// Ticked by the person creating the report, in the designer, before it can be
    /// enabled. It confirms that this SQL result may go to these people; it does not make that true.
    /// </summary>
    public const string ConfirmLabel =
        "The results may contain personal or customer data and I confirm these recipients may receive it";

    /// <summary>
    /// The order of this array sets the order of the Send choices and is the list ChoiceIndex
    /// searches in Validate.
    /// </summary>
    public static readonly string[] SendRules = { SendAlways, SendWhenRows, SendWhenNoRows };

    /// <summary>
    /// The first entry, Monday, is the field's default, and the stored text goes to
    /// RelativeDate.ParseWeekStart when Validate resolves relative dates.
    /// </summary>
    public static readonly string[] WeekStarts = { "Monday", "Sunday", "Saturday" };

    /// <summary>
    /// Given unchanged to every runtime that CreateRuntime builds.
    /// </summary>
    private readonly ReportServices _services;

    /// <summary>
    /// Uses ReportServices.Default, so callers that pass nothing share those default services.
    /// </summary>
    public ScheduledReportWatchType()
        : this(ReportServices.Default)
    {
    }

    /// <summary>
    /// Stores the services as given, for later use by CreateRuntime.
    /// </summary>
    public ScheduledReportWatchType(ReportServices services)
    {
        _services = services;
    }

    public string Type => TypeName;

    /// <summary>
    /// The Default strings here, such as "true" for SendEmail and "false" for the post and upload
    /// switches, match the fallbacks Validate passes to settings.Bool.
    /// </summary>
    public WatchTypeInfo GetInfo()
    {
        const string Name = "SQL Server: scheduled report";
        const string Description =
            "Run a query on a schedule and send the result as Excel, CSV or PDF by email, Teams, Slack or to SharePoint/OneDrive.";
        // Interval becomes DefaultCheckSeconds, so a new report is checked every 60 seconds, and
        // WatchTypeInfo.MinimumIntervalSeconds sets the lower bound.
        const int Interval = 60;
        const int Grace = 30;

        // The list order is the order in which the fields are passed to WatchTypeInfo.
        var fields = new List<WatchField>
        {
            SqlWatchFields.Server(),
            SqlWatchFields.Database("Optional. The database the query runs in."),
            new(
                Key: "Query",
                Label: "Query",
                Kind: WatchFieldKind.MultiLine,
                Default: string.Empty,
                Hint: "One SELECT (or WITH). Use @names for values, e.g. WHERE OrderDate >= @FromDate AND Region = @Region.",
                Required: true,
                Max: MaxQueryLength),
            new(
                Key: "Parameters",
                Label: "Parameters",
                Kind: WatchFieldKind.MultiLine,
                Default: string.Empty,
                Hint: "One per line: @FromDate = start of last week, @Region = West, @Code varchar = 007. "
                      + "Dates: today, yesterday, start/end of this/last week, month or year, N days ago. "
                      + "Text in quotes stays text. Types: int, bigint, bit, decimal, float, date, "
                      + "datetime, datetime2, varchar, nvarchar."),
            new(
                Key: "WeekStart",
                Label: "Week starts on",
                Kind: WatchFieldKind.Choice,
                Default: WeekStarts[0],
                Choices: WeekStarts.ToList()),
            new(
                Key: "Schedule",
                Label: "Schedule",
                Kind: WatchFieldKind.Cron,
                Default: DefaultSchedule,
                Hint: "Quartz cron in this PC's local time: seconds minutes hours day month weekday [year]. "
                      + "0 0 7 ? * MON = Mondays at 07:00. Use Build... to pick.",
                Required: true),
            new(
                Key: "Output",
                Label: "File format",
                Kind: WatchFieldKind.Choice,
                Default: "Excel (.xlsx)",
                Choices: ReportFormats.All.ToList()),

            new(
                Key: "SendRule",
                Label: "Send",
                Kind: WatchFieldKind.Choice,
                Default: SendAlways,
                Choices: SendRules.ToList()),
            new(
                Key: "SendEmail",
                Label: "Email the file",
                Kind: WatchFieldKind.Bool,
                Default: "true",
                Hint: "Through your own SMTP server (File > Delivery Settings)."),
            new(
                Key: "ReportRecipients",
                Label: "Report recipients",
                Kind: WatchFieldKind.Text,
                Default: string.Empty,
                Hint: "Who gets the report, separated by commas. Empty = the 'Email to' addresses above, "
                      + "which also get the 'can't run' alerts."),
            new(
                Key: "PostTeams",
                Label: "Post a summary to Teams",
                Kind: WatchFieldKind.Bool,
                Default: "false",
                Hint: "Row count and the first rows. A Teams post can't carry the file."),
            new(
                Key: "TeamsWebhook",
                Label: "Teams webhook",
                Kind: WatchFieldKind.Password,
                Default: string.Empty,
                Hint: "Optional: this report's own Workflows webhook URL. Empty = the default Teams "
                      + "webhook in File > Delivery Settings."),
            new(
                Key: "PostSlack",
                Label: "Post a summary to Slack",
                Kind: WatchFieldKind.Bool,
                Default: "false",
                Hint: "Row count and the first rows, through a Slack incoming webhook."),
            new(
                Key: "SlackWebhook",
                Label: "Slack webhook",
                Kind: WatchFieldKind.Password,
                Default: string.Empty,
                Hint: "Optional: this report's own https://hooks.slack.com/... URL. Empty = the default "
                      + "Slack webhook in File > Delivery Settings."),
            new(
                Key: "UploadSharePoint",
                Label: "Save to SharePoint/OneDrive",
                Kind: WatchFieldKind.Bool,
                Default: "false",
                Hint: "Uses the Entra app in File > Delivery Settings."),
            new(
                Key: "SharePointSite",
                Label: "SharePoint site",
                Kind: WatchFieldKind.Text,
                Default: string.Empty,
                Hint: "https://contoso.sharepoint.com/sites/Finance, or a user's email address for their "
                      + "OneDrive."),
            new(
                Key: "SharePointLibrary",
                Label: "Library",
                Kind: WatchFieldKind.Text,
                Default: "Documents",
                Hint: "The document library on that site (ignored for OneDrive)."),
            new(
                Key: "SharePointFolder",
                Label: "Folder",
                Kind: WatchFieldKind.Text,
                Default: string.Empty,
                Hint: "For example Reports/Weekly. Missing folders are created."),
            new(
                Key: "FileName",
                Label: "File name",
                Kind: WatchFieldKind.Text,
                Default: "{name}_{date}",
                Hint: "{name} = this report's name, {date} = run date (or {date:yyyy-MM}), {time} = HHmm. "
                      + "The extension is added."),
            new(
                Key: "QueryTimeout",
                Label: "Query timeout (seconds)",
                Kind: WatchFieldKind.Number,
                Default: "300",
                Min: 10,
                Max: 3600),
            new(
                Key: "ReadOnlyIntent",
                Label: "Read-only intent",
                Kind: WatchFieldKind.Bool,
                Default: "true",
                Hint: "Asks an Availability Group listener for a readable secondary. Turn off if this "
                      + "server refuses read-only connections."),
            new(
                Key: "ConfirmDataRecipients",
                Label: "Recipients may get this data",
                Kind: WatchFieldKind.Bool,
                Default: "false",
                Hint: ConfirmLabel + ". Required before the report can be enabled: the file leaves this PC to the "
                      + "recipients, Teams/Slack channel and folder above.")
        };

        return new WatchTypeInfo(
            TypeName,
            Name,
            Description,
            DefaultCheckSeconds: Interval, MinCheckSeconds: WatchTypeInfo.MinimumIntervalSeconds,
            Fields: fields,
            Notice: "Delivered straight from this PC (your SMTP server, Teams/Slack webhook, SharePoint: "
                   + "File > Delivery Settings), never through the SOLMEVIO relay. One read-only SELECT, run "
                   + "in a transaction that is always rolled back. 'Check every' is how often it looks "
                   + "whether a run is due; Test sends nothing.");
    }

    /// <summary>
    /// Checks, in order: database name, query, parameters, schedule, choices, delivery channels,
    /// recipients, webhooks, SharePoint target, file name, then confirmation. Only the first
    /// problem is reported, so fixing it can reveal the next.
    /// </summary>
    public string? Validate(WatchConfig config)
    {
        var settings = new WatchSettings(config);

        if (!WatchSql.IsValidDatabaseName(settings.Str("Database", string.Empty)))
            return "The database name can only contain letters, digits, spaces and _ $ # @ . -";

        var query = settings.Str("Query", string.Empty);
        // A non-null result is a message explaining why the query was rejected, and it is returned
        // unchanged.
        var guard = SqlReadOnlyGuard.Check(query);
        if (guard != null)
            return guard;

        // The parameters parse and every placeholder the query uses is defined.
        var definitions = ReportParameters.Parse(settings.Str("Parameters", string.Empty), out var parseError);
        // A parse error is reported before any name in the query is compared with the definitions.
        if (parseError != null)
            return parseError;

        // Each definition is resolved against today's date in the PC's local time zone, using the
        // chosen week start, so relative values such as start of last week are proved resolvable
        // now rather than only at run time.
        var now = DateTimeOffset.UtcNow;
        var today = RelativeDate.Today(now, TimeZoneInfo.Local);
        var weekStart = RelativeDate.ParseWeekStart(settings.Str("WeekStart", string.Empty));
        // Resolve returns null on failure and sets error, so the first definition that cannot be
        // resolved ends validation with its message.
        foreach (var definition in definitions)
            if (ReportParameters.Resolve(definition, today, weekStart, out var error) == null)
                return error;

        // Names are compared ignoring case, so a definition named Region covers a query that
        // writes REGION.
        var undefined = ReportParameters.UsedNames(query)
            .Where(name => !definitions.Any(d => string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase)))
            .ToList();
        // If the query uses seven undefined names, the message lists only the first five of them.
        if (undefined.Count > 0)
            return "The query uses " + string.Join(", ", undefined.Take(5))
                   + " but no value is given under Parameters.";

        // The cron expression is checked against the local time zone and the same current time
        // used for the parameters.
        var scheduleError = ReportSchedule.Check(settings.Str("Schedule", string.Empty), TimeZoneInfo.Local, now);
        if (scheduleError != null)
            return scheduleError;

        // A negative index means the stored text matches none of the offered choices.
        if (settings.ChoiceIndex("Output", ReportFormats.All) < 0)
            return "Choose the file format.";
        if (settings.ChoiceIndex("SendRule", SendRules) < 0)
            return "Choose when to send.";

        // The fallbacks match the designer defaults, so a configuration missing these keys behaves
        // as email only.
        var emailOn = settings.Bool("SendEmail", true);
        var teamsOn = settings.Bool("PostTeams", false);
        var slackOn = settings.Bool("PostSlack", false);
        var sharePointOn = settings.Bool("UploadSharePoint", false);
        // Passes when at least one of the four switches is on, regardless of which.
        if (!emailOn && !teamsOn && !slackOn && !sharePointOn)
            return "Choose at least one way to deliver the report (email, Teams, Slack or SharePoint/OneDrive).";

        // Recipients are checked only when email is on and the field has text, so an empty field
        // passes here.
        if (emailOn && settings.Str("ReportRecipients", string.Empty).Length > 0)
        {
            // The text is split with ParseRecipients before validation, and any message is
            // prefixed with the field name.
            var bad = PingMonitorValidator.ValidateRecipients(ParseRecipients(settings.Str("ReportRecipients", string.Empty)));
            if (bad != null)
                return "Report recipients: " + bad;
        }

        // The masked placeholder means "unchanged", like the SMTP password.
        foreach (var (field, host) in new[] { ("TeamsWebhook", WebhookKind.Teams), ("SlackWebhook", WebhookKind.Slack) })
        {
            // An empty webhook or the masked placeholder skips the check; only newly typed text is
            // validated.
            var webhook = settings.Str(field, string.Empty);
            if (webhook.Length > 0 && webhook != "********")
            {
                // The tuple's second value selects Teams or Slack rules, so each field is checked
                // against its own service.
                var webhookError = WebhookRules.Check(host, webhook);
                if (webhookError != null)
                    return webhookError;
            }
        }

        // Site, library and folder are checked only when upload is on, so text left in them while
        // it is off is ignored.
        if (sharePointOn)
        {
            var target = ReportUploadRules.Check(settings.Str("SharePointSite", string.Empty),
                settings.Str("SharePointLibrary", string.Empty), settings.Str("SharePointFolder", string.Empty));
            if (target != null)
                return target;
        }

        // The file name pattern is checked whether or not any channel produces a named file.
        var fileNameError = ReportFileBuilder.CheckFileNamePattern(settings.Str("FileName", string.Empty));
        if (fileNameError != null)
            return fileNameError;

        // A report cannot be switched on until someone has confirmed in the designer that
        // these recipients may see the data.
        if (config.Enabled && !settings.Bool("ConfirmDataRecipients", false))
            return "Tick '" + ConfirmLabel + "' before enabling this report. Until then it can be saved "
                   + "disabled and tested.";

        // Null signals a valid configuration.
        return null;
    }

    /// <summary>
    /// Each call makes a new ScheduledReportRuntime that shares this instance's _services and does
    /// not call Validate itself.
    /// </summary>
    public IWatchRuntime CreateRuntime(WatchConfig config)
    {
        return new ScheduledReportRuntime(config, _services);
    }

    /// <summary>
    /// One address per comma, semicolon, space, tab or new line, trimmed, with no empties.
    /// </summary>
    public static List<string> ParseRecipients(string? text)
    {
        // Splitting on any of the six separators, then trimming and dropping empties, turns "a,
        // b;;c" followed by a new line into exactly a, b and c; null text yields an empty list.
        return (text ?? string.Empty)
            .Split(new[] { ',', ';', ' ', '\r', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .ToList();
    }
}

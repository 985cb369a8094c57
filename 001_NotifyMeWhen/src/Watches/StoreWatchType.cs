/*
 * Defines the "store" watch type for a Microsoft Store app: the settings form the user fills in,
 * the checks that decide whether those settings are accepted, and the creation of the runtime that
 * performs the checks. GetInfo lists the fields by key, and Validate reads the same keys back
 * through WatchSettings. CreateRuntime hands the config to StoreRuntime without validating it.
 */
using System.Text.RegularExpressions;
using NotifyMeWhen;
using NotifyMeWhen.Monitoring;

namespace NotifyMeWhen.Watches;

public sealed partial class StoreWatchType : IWatchType
{
    /// <summary>Mode: email when a new review is posted.</summary>
    public const string ModeReview = "A new review is posted";

    /// <summary>Mode: email when the submission changes state.</summary>
    public const string ModeSubmission = "The submission changes state";

    /// <summary>
    /// The order here is both the order of the choices on the form and the index range that
    /// Validate accepts.
    /// </summary>
    public static readonly string[] Modes = [ModeReview, ModeSubmission];

    public string Type => "store";

    /// <summary>
    /// The first mode is the default, checks run every 900 seconds by default, and no interval
    /// below 120 is allowed.
    /// </summary>
    public WatchTypeInfo GetInfo() => new(
        Type,
        "Microsoft Store app",
        "Email when your Microsoft Store app gets a new review, or its submission changes state (certification, failed, published).",
        DefaultCheckSeconds: 900,
        MinCheckSeconds: 120,
        Fields:
        [
            new WatchField("Mode", "Email me when", "Choice", ModeReview, [.. Modes]),
            new WatchField("TenantId", "Tenant ID", Required: true,
                Hint: "Directory (tenant) ID of the Entra app registration that is linked to Partner Center."),
            new WatchField("ClientId", "Application (client) ID", Required: true),
            new WatchField("ClientSecret", "Client secret", "Password", Required: true,
                Hint: "Stored encrypted on this PC and never shown again."),
            new WatchField("AppId", "Store ID of the app", Required: true,
                Hint: "The 12-character Store ID in the app's Partner Center address, e.g. 9NBLGGH4NNS1."),
            new WatchField("IncludeReviewText", "Include the review text in the email", "Bool", "false",
                Hint: "Review text is written by customers and leaves this PC through the SOLMEVIO email relay. Off: only the star rating.")
        ],
        Notice: "In Partner Center, link an Entra app (Account settings > Tenants / Azure AD applications) "
               + "with the Manager role, then create a client secret. Uses the Microsoft Store submission and "
               + "analytics API, which can answer slowly or with a permission error for a new app; the Test "
               + "button shows which. Reviews and states that already exist when the watch starts are not "
               + "reported.");

    /// <summary>
    /// Returns the first problem found as a message, or null when the config is accepted; the
    /// client secret is only required by the form and is not checked here.
    /// </summary>
    public string? Validate(WatchConfig config)
    {
        var s = new WatchSettings(config);
        if (s.ChoiceIndex("Mode", Modes) < 0) return "Choose when to be emailed.";
        // Both patterns carry a 250 ms match timeout, and a timeout is reported as an invalid ID
        // instead of escaping.
        try
        {
            if (!TenantPattern().IsMatch(s.Str("TenantId"))) return "Tenant ID can only contain letters, digits, '.' and '-'.";
            if (!StoreIdPattern().IsMatch(s.Str("AppId"))) return "The Store ID is 12 letters and digits, like 9NBLGGH4NNS1.";
        }
        catch (RegexMatchTimeoutException) { return "An ID isn't valid."; }
        if (!Guid.TryParse(s.Str("ClientId"), out _)) return "Application (client) ID must be a GUID.";
        return null;
    }

    public IWatchRuntime CreateRuntime(WatchConfig config) => new StoreRuntime(config);

    /// <summary>
    /// \z anchors the true end of the string, so a trailing newline fails the match; allows 1 to
    /// 255 letters, digits, dots and hyphens.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z0-9.\-]{1,255}\z", RegexOptions.None, 250)]
    private static partial Regex TenantPattern();

    /// <summary>
    /// Exactly 12 ASCII letters or digits, in either case.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z0-9]{12}\z", RegexOptions.None, 250)]
    internal static partial Regex StoreIdPattern();
}

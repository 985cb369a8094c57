/*
 * Describes the "Web page changed" watch. GetInfo builds the settings form and its limits. Upgrade
 * rewrites stored settings from the older form, which had only "Regular expression" and "Check
 * every", into an explicit region mode and look frequency, and recalculates CheckSeconds. Validate
 * checks the web address, the settings the chosen region mode needs, the frequency, the extra
 * ignore patterns and the AI/excerpt pairing, and returns the first problem it finds as a message.
 * CreateRuntime gives each watch a PageChangeRuntime that shares the services passed to the
 * constructor.
 */
using System.Text.RegularExpressions;
using NotifyMeWhen.Monitoring;

namespace NotifyMeWhen.Watches;

/// <summary>
/// "Web page changed": the part of a page the user marked with CSS selector, between two pieces
/// of text or by regular expression changed since last time, with the before/after text kept in
/// the watch's History (PageChangeRuntime).
///
/// Default interval 1 hour is deliberate; sites that publish prices, release notes or
/// availability rarely need more often, and the user can shorten it.
/// </summary>
public sealed partial class PageChangeWatchType : IWatchType, IUpgradesStoredSettings
{
    public const string TypeName = "pagechange";
    /// <summary>
    /// The frequency names are stored as they are in the watch settings and matched exactly by
    /// FrequencySeconds and Frequencies. Renaming one makes stored watches fall through to the
    /// "Check every" path.
    /// </summary>
    public const string Hourly = "Hourly";
    public const string Every6Hours = "Every 6 hours";
    public const string Daily = "Daily";
    public const string UseCheckEvery = "Use 'Check every'";
    /// <summary>
    /// This is the five-minute floor, used both as the form's MinCheckSeconds and as the lower
    /// bound in Upgrade.
    /// </summary>
    public const int MinSeconds = 300;

    /// <summary>
    /// Most recent checks kept verbatim in the history, so it can't grow without bound.
    /// </summary>
    public const int KeepHistory = 200;
    /// <summary>
    /// These services are handed unchanged to every runtime that CreateRuntime makes.
    /// </summary>
    private readonly PageWatchServices _services;

    public PageChangeWatchType() : this(PageWatchServices.Default) { }
    public PageChangeWatchType(PageWatchServices services) { _services = services; }

    /// <summary>
    /// The scripts, styles and comments that aren't part of what the user sees, so a counter,
    /// an analytics script or an inline style doesn't mark the page "changed" (PageText).
    /// </summary>
    [GeneratedRegex("<script\\b.*?</script>|<style\\b.*?</style>|<!--.*?-->", RegexOptions.Singleline | RegexOptions.IgnoreCase, 2000)]
    internal static partial Regex NoiseBlocks();

    /// <summary>
    /// The {0,2000} bound limits how far one match can scan. A '&lt;' followed by more than 2000
    /// characters before its '&gt;' is not matched as a tag. Each of these expressions times out
    /// after 2000 ms.
    /// </summary>
    [GeneratedRegex("<[^>]{0,2000}>", RegexOptions.None, 2000)]
    internal static partial Regex Tags();

    /// <summary>
    /// Matches any run of whitespace, including newlines.
    /// </summary>
    [GeneratedRegex("\\s+", RegexOptions.None, 2000)]
    internal static partial Regex Spaces();

    public string Type => TypeName;

    /// <summary>
    /// DefaultCheckSeconds 3600 matches the Hourly default of the Frequency field.
    /// </summary>
    public WatchTypeInfo GetInfo() => new(
        Type: TypeName,
        DisplayName: "Web page changed",
        Description: "Tell me when the part of a web page I care about changes, with the old and new text side by side.",
        DefaultCheckSeconds: 3600,
        MinCheckSeconds: MinSeconds,
        Fields: new List<WatchField>
        {
            new(Key: "Url", Label: "Web address", Kind: "Text", Required: true),
            new(Key: "RegionMode", Label: "Watch", Kind: "Choice", Default: "Whole page", Choices: PageText.RegionModes.ToList(),
                Hint: "Which part of the page to compare. Point it at what you care about (a price table, a 'supported until' line) so banners and clocks elsewhere don't count."),
            new(Key: "Selector", Label: "CSS selector", Kind: "Text",
                Hint: "For 'CSS selector': e.g. #pricing, table.prices or main .release-notes. Every matching element is watched."),
            new(Key: "StartText", Label: "Start text", Kind: "Text",
                Hint: "For 'Between two texts': the text just before the part to watch, e.g. Pro plan. Case and spacing don't matter."),
            new(Key: "EndText", Label: "End text", Kind: "Text",
                Hint: "The text just after it, e.g. Enterprise. Empty = to the end of the page."),
            new(Key: "Region", Label: "Regular expression", Kind: "Text",
                Hint: "For 'Regular expression': e.g. Pro plan.{0,80}  If it contains a (group), only the group is compared."),
            new(Key: "Frequency", Label: "Look at the page", Kind: "Choice", Default: Hourly, Choices: Frequencies.ToList(),
                Hint: "One request each time. 'Use Check every' uses the seconds above (at least 300 = 5 minutes)."),
            new(Key: "StripMarkup", Label: "Ignore the page's formatting", Kind: "Bool", Default: "true",
                Hint: "Compares only the words, not the HTML around them. Turn off for plain-text pages such as a text file or JSON."),
            new(Key: "IgnoreNoise", Label: "Ignore dates, times and counters", Kind: "Bool", Default: "true",
                Hint: "Dates and times, '5 minutes ago', view and visitor counts, long numbers and cache-buster tokens don't count as a change."),
            new(Key: "IgnorePatterns", Label: "Also ignore", Kind: "MultiLine",
                Hint: "Optional: one regular expression per line; matching text is removed before comparing, e.g. Last updated.*  or  \\d+ items in stock"),
            new(Key: "IncludeExcerpt", Label: "Include the old and new text in messages", Kind: "Bool", Default: "false",
                Hint: "Side by side, removed text struck through and added text highlighted, plus changed values (\"$49 -> $59\") in the summary. Text from the page leaves this PC through the SOLMEVIO email relay and to Teams/Slack. Off: the message only says how many lines changed."),
            new(Key: "PostTeams", Label: "Post to Teams", Kind: "Bool", Default: "false",
                Hint: "To the default Teams webhook in File > Delivery Settings: the summary, and the before/after only with the switch above."),
            new(Key: "PostSlack", Label: "Post to Slack", Kind: "Bool", Default: "false",
                Hint: "To the default Slack webhook in File > Delivery Settings, the same way."),
            new(Key: "AiSummary", Label: "One-line AI summary", Kind: "Bool", Default: "false",
                Hint: "Opt-in. The changed text (the short before/after excerpts, never the whole page) leaves this PC to Anthropic, with your own API key from File > Delivery Settings. Needs 'Include the old and new text'. If it fails, the local summary is used."),
        },
        Notice: "A change is emailed, kept in History (select the watch, then History...) and optionally posted to Teams/Slack. One request per look, with an honest NotifyMeWhen User-Agent; a site that answers 429 or refuses (403) is left alone for longer. Pages that need a sign-in can't be watched.");

    /// <summary>
    /// Older watches had no "Watch" choice, only an optional "Regular expression": empty kept
    /// the whole page, otherwise the rule was the expression. They also had no look frequency
    /// and used CheckSeconds. Both are set explicitly now, so a watch keeps being what it
    /// always was.
    /// </summary>
    public WatchConfig Upgrade(WatchConfig config)
    {
        // Works on a copy, so the caller's settings stay untouched, and missing settings start out
        // empty.
        Dictionary<string, string> settings = new(config.Settings ?? new Dictionary<string, string>(), StringComparer.Ordinal);
        if (string.IsNullOrWhiteSpace(settings.GetValueOrDefault("RegionMode")))
        {
            // For example, an old watch with Region "Pro plan.{0,80}" becomes "Regular
            // expression", and one with an empty Region becomes "Whole page".
            settings["RegionMode"] = string.IsNullOrWhiteSpace(settings.GetValueOrDefault("Region")) ? "Whole page" : "Regular expression";
        }
        if (string.IsNullOrWhiteSpace(settings.GetValueOrDefault("Frequency")))
        {
            // Old watches had no frequency. This choice keeps them on their stored CheckSeconds.
            settings["Frequency"] = UseCheckEvery;
        }
        var frequency = settings["Frequency"].Trim();
        // With "Daily", CheckSeconds becomes 86400 whatever was stored. With "Use 'Check every'"
        // and a stored 120, it becomes Math.Max(300, 120) = 300. Any unrecognised name takes the
        // same Math.Max path.
        int seconds = FrequencySeconds(frequency) ?? Math.Max(MinSeconds, config.CheckSeconds);
        return config with { Settings = settings, CheckSeconds = seconds };
    }

    /// <summary>Seconds for a named look frequency, or null for "Use Check every" (use CheckSeconds).</summary>
    public static int? FrequencySeconds(string frequency) => frequency switch
    {
        Hourly => 3600,
        Every6Hours => 6 * 3600,
        Daily => 24 * 3600,
        _ => null,
    };

    /// <summary>How the region is chosen; "Regular expression" when an old watch only has Region set.</summary>
    public static string ModeOf(WatchSettings s)
    {
        string mode = s.Str("RegionMode", "");
        // A non-empty stored mode is returned as it is, even if it is not a known mode. Validate's
        // default case rejects it.
        if (mode.Length != 0)
        {
            return mode;
        }
        // Reads the same way Upgrade does, so watches that were never upgraded are judged
        // identically.
        return s.Str("Region", "").Length > 0 ? "Regular expression" : "Whole page";
    }

    public string? Validate(WatchConfig config)
    {
        var s = new WatchSettings(config);
        if (!Uri.TryCreate(s.Str("Url", ""), UriKind.Absolute, out Uri? uri) || (uri.Scheme != "http" && uri.Scheme != "https"))
        {
            return "Enter a full web address starting with http:// or https://.";
        }
        if (!string.IsNullOrEmpty(uri.UserInfo))
        {
            return "Don't put a user name or password in the address.";
        }
        // These case labels have to match the mode strings that ModeOf and Upgrade produce.
        switch (ModeOf(s))
        {
            case "CSS selector":
            {
                // A null result from the selector check means the selector is acceptable.
                string? problem = PageText.CheckSelector(s.Str("Selector", ""));
                if (problem != null)
                {
                    return problem;
                }
                break;
            }
            case "Between two texts":
                // Only the start text is required. An empty end text is accepted.
                if (s.Str("StartText", "").Length == 0)
                {
                    return "Enter the start text: the text just before the part to watch.";
                }
                // Each text is capped at 500 characters on its own.
                if (s.Str("StartText", "").Length > 500 || s.Str("EndText", "").Length > 500)
                {
                    return "The start and end texts can be up to 500 characters.";
                }
                break;
            case "Regular expression":
            {
                string pattern = s.Str("Region", "");
                if (pattern.Length == 0)
                {
                    return "Enter the regular expression of the part to watch.";
                }
                if (pattern.Length > 500)
                {
                    return "The expression is too long (up to 500 characters).";
                }
                try
                {
                    // Compiles the pattern only to check its syntax and then discards it. An
                    // invalid pattern throws ArgumentException, and its message is shown to the
                    // user.
                    _ = new Regex(pattern, RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));
                }
                catch (ArgumentException ex)
                {
                    return "That isn't a valid regular expression: " + ex.Message;
                }
                break;
            }
            // The whole page needs no further settings.
            case "Whole page":
                break;
            default:
                return "Choose which part of the page to watch.";
        }
        // An empty frequency is accepted, since Upgrade fills it in. A non-empty one must be one
        // of the Frequencies entries, otherwise ChoiceIndex gives a negative index.
        if (s.Str("Frequency", "").Length > 0 && s.ChoiceIndex("Frequency", Frequencies) < 0)
        {
            return "Choose how often to look at the page.";
        }
        // Reads the raw setting rather than going through WatchSettings, so a config without
        // settings passes null to the check.
        string? noisePatterns = NoiseFilter.CheckPatterns(config.Settings?.GetValueOrDefault("IgnorePatterns"));
        if (noisePatterns != null)
        {
            return noisePatterns;
        }
        // The AI summary works from the before/after excerpts, so it is refused unless the
        // excerpts are switched on too.
        if (s.Bool("AiSummary", false) && !s.Bool("IncludeExcerpt", false))
        {
            return "The AI summary sends text from the page to Anthropic: turn on 'Include the old and new text in messages' as well, or turn the AI summary off.";
        }
        // Null means the configuration passed every check.
        return null;
    }

    /// <summary>
    /// Each call makes a separate runtime for the given config.
    /// </summary>
    public IWatchRuntime CreateRuntime(WatchConfig config) => new PageChangeRuntime(config, _services);

    /// <summary>
    /// The order here is the order the Frequency choices appear in the form.
    /// </summary>
    public static readonly string[] Frequencies = { Hourly, Every6Hours, Daily, UseCheckEvery };
}

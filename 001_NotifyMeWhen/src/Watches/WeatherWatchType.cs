using System.Globalization;
using NotifyMeWhen.Monitoring;

namespace NotifyMeWhen.Watches;

/// <summary>
/// Parsing of a watch's latitude and longitude: the one place the invariant-culture number
/// parsing and the range checks live, shared by the watch's validation and its check.
/// </summary>
public static class WeatherPoint
{
    /// <summary>
    /// Parses latitude and longitude, each in -90..90 and -180..180 and not NaN or infinite:
    /// null on success, the reason otherwise.
    /// </summary>
    public static string TryParse(string latitude, string longitude, out double lat, out double lon)
    {
        // The out values must be set on every path, including an early return, so they start at 0.
        lat = lon = 0;
        if (!TryNumber(latitude, -90, 90, out lat))
        {
            return "Latitude must be a number from -90 to 90 (use a dot for decimals), e.g. 39.768.";
        }
        if (!TryNumber(longitude, -180, 180, out lon))
        {
            return "Longitude must be a number from -180 to 180 (use a dot for decimals), e.g. -86.158.";
        }
        return null;
    }

    private static bool TryNumber(string text, double min, double max, out double value)
        => double.TryParse(text?.Trim(), NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out value)
           && !double.IsNaN(value) && !double.IsInfinity(value)
           && value >= min && value <= max;

    /// <summary>A coordinate ready for a place key: invariant, 3 dp, negative zero shown as zero.</summary>
    public static string Format(double degrees)
    {
        // Rounding is to 3 decimal places, halves away from zero: 39.7685 becomes 39.769. A tiny
        // negative such as -0.0004 rounds to -0, and is written as 0.000 so both sides of zero
        // give the same key.
        double rounded = Math.Round(degrees, 3, MidpointRounding.AwayFromZero);
        return ((rounded == 0 ? 0 : rounded)).ToString("F3", CultureInfo.InvariantCulture);
    }
}

/// <summary>
/// The severe weather watch: asks the US National Weather Service which alerts are in force at
/// a point and emails about the dangerous ones (a flash flood warning, a tornado watch, a heat
/// advisory: whatever you added the place for; you ask for one or all together).
/// </summary>
public sealed partial class WeatherWatchType : IWatchType
{
    /// <summary>
    /// The severities a watch can choose as its lowest, least to most severe. The National
    /// Weather Service rates alerts Minor, Moderate, Severe, Extreme or Unknown.
    /// </summary>
    public const string Moderate = "Moderate";
    public const string Severe = "Severe";
    public const string Extreme = "Extreme";

    /// <summary>
    /// The most kind-of-alert filters a watch may list, and the longest each may be.
    /// </summary>
    public const int MaxFilters = 20;
    public const int MaxFilterLength = 80;

    /// <summary>
    /// The order is kept least to most severe, matching the summary above.
    /// </summary>
    public static readonly string[] Severities = [Moderate, Severe, Extreme];

    public string Type => "weather";

    public WatchTypeInfo GetInfo()
    {
        // A 300-second default check, with 120 seconds as the other limit; the description tells
        // users that checking more often than every 2 minutes is not allowed.
        int checkSeconds = 300;
        int maxCheckSeconds = 120;
        List<WatchField> fields =
        [
            new WatchField("Latitude", "Latitude", WatchFieldKind.Text, "", Required: true, Hint:
                "Decimal degrees, e.g. 39.768 (Indianapolis). North is positive."),
            new WatchField("Longitude", "Longitude", WatchFieldKind.Text, "", Required: true, Hint:
                "Decimal degrees, e.g. -86.158 (Indianapolis). West is negative."),
            new WatchField("MinSeverity", "Only alerts at least this severe", WatchFieldKind.Choice, Severe, Severities.ToList(),
                Hint:
                    "The National Weather Service rates every alert Minor, Moderate, Severe or Extreme."),
            new WatchField("EventFilter", "Only these kinds of alert (optional)", WatchFieldKind.MultiLine, "", Hint:
                $"One per line, e.g. Tornado Warning. " +
                $"An alert is reported when its name contains one of these (so 'Flood' also catches Flood Warning and Flash Flood Watch). " +
                $"Empty means every kind. Up to {MaxFilters} lines."),
            new WatchField("ReportUpdates", "Also email when an alert is updated", WatchFieldKind.Bool, "false", Hint:
                "Off: an alert is emailed once, however often the Weather Service reissues it with new wording. On: every new version is emailed too."),
        ];

        return new WatchTypeInfo(Type, "Severe weather alert for a place",
            "Email when the US National Weather Service issues a warning or watch (tornado, flood, winter storm, heat ...) for a place you give by latitude and longitude.",
            checkSeconds, maxCheckSeconds, fields,
            "Asks api.weather.gov (the US National Weather Service) for the alerts in force at this point, so the latitude and longitude you enter are sent to that service; nothing else leaves this PC. It covers the United States and its territories only. Unlike the other watches, alerts that are already in force when the watch starts ARE emailed once, because a tornado warning that is active right now is worth knowing about. Weather exercises and tests are ignored. Each alert is emailed once; it is forgotten a day after it expires. Checking more often than every 2 minutes is not allowed, to be polite to the service."
        );
    }

    public string Validate(WatchConfig config)
    {
        var s = new WatchSettings(config);
        // This uses the same parser and ranges as the check, so any point accepted here is one the
        // check can use.
        string problem = WeatherPoint.TryParse(s.Str("Latitude"), s.Str("Longitude"), out _, out _);
        if (problem != null)
        {
            return problem;
        }
        if (s.ChoiceIndex("MinSeverity", Severities) < 0)
        {
            return "Choose the lowest severity to be emailed about.";
        }
        // As in the earlier steps, null means valid; otherwise the text is the reason shown to the
        // user.
        return ParseFilters(s.Str("EventFilter"), out _);
    }

    /// <summary>
    /// The kind-of-alert filters, one per line, trimmed, blank lines and repeats (any case)
    /// dropped: null when they are usable, the reason otherwise.
    /// </summary>
    public static string ParseFilters(string text, out List<string> filters)
    {
        filters = (text ?? string.Empty).Split(['\r', '\n'], StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (filters.Count > MaxFilters)
        {
            return $"Up to {MaxFilters} kinds of alert, one per line.";
        }
        if (filters.Any(f => f.Length > MaxFilterLength))
        {
            return $"Each kind of alert can be up to {MaxFilterLength} characters.";
        }
        return null;
    }

    public IWatchRuntime CreateRuntime(WatchConfig config)
        => new WeatherRuntime(config, null, null);
}

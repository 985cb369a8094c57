/*
 * Checks a watch's settings against the fields its kind declares, and prepares them for storage.
 * Validate returns the message of the first rule that fails, in a fixed order: name, check
 * interval, recipients, then each declared field in the order it is declared. Normalize keeps only
 * the declared keys and fills missing values from each field's default. Settings keys the kind
 * doesn't declare are never checked by Validate and are dropped by Normalize.
 */
using System.Globalization;

namespace NotifyMeWhen.Monitoring;

/// <summary>Checks and normalises a watch's settings against the kind's declared fields.</summary>
public static class WatchValidator
{
    /// <summary>Maximum length for a field; only a MultiLine field may declare a larger one.</summary>
    public const int MaxFieldLength = 4000;

    /// <summary>Returns null when valid, else a user-facing message naming the offending field.</summary>
    public static string? Validate(WatchConfig c, WatchTypeInfo info)
    {
        if (string.IsNullOrWhiteSpace(c.Name) || c.Name.Length > 100 || c.Name.Any(char.IsControl))
            return "Name is required (up to 100 characters, no control characters).";
        if (c.CheckSeconds < info.MinCheckSeconds || c.CheckSeconds > 86400)
            return $"Check interval must be between {info.MinCheckSeconds} and 86400 seconds for this kind of watch.";
        var rv = PingMonitorValidator.ValidateRecipients(c.Recipients);
        if (rv is not null) return rv;

        // A null settings map counts as empty, so every Required field then fails as missing.
        var settings = c.Settings ?? new Dictionary<string, string>();
        foreach (var f in info.Fields)
        {
            settings.TryGetValue(f.Key, out var raw);
            var v = (raw ?? string.Empty).Trim();
            // A MultiLine field can only raise the limit. Max 10000 gives 10000, while Max 2000
            // still gives 4000.
            var max = f.Kind == WatchFieldKind.MultiLine && f.Max is { } m && m > MaxFieldLength ? m : MaxFieldLength;
            if (v.Length > max) return $"'{f.Label}' is too long.";
            if (f.Kind != WatchFieldKind.MultiLine && v.Any(char.IsControl))
                return $"'{f.Label}' can't contain control characters.";
            if (f.Required && v.Length == 0) return $"'{f.Label}' is required.";
            // An empty optional field skips the kind-specific checks below.
            if (v.Length == 0) continue;

            switch (f.Kind)
            {
                case WatchFieldKind.Number:
                    // For a Number field, Min and Max are value bounds, not lengths. With Min 1,
                    // an input of "0" fails.
                    if (!int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n))
                        return $"'{f.Label}' must be a whole number.";
                    if (f.Min is { } lo && n < lo) return $"'{f.Label}' must be at least {lo}.";
                    if (f.Max is { } hi && n > hi) return $"'{f.Label}' must be at most {hi}.";
                    break;
                case WatchFieldKind.Bool:
                    if (!bool.TryParse(v, out _)) return $"'{f.Label}' must be true or false.";
                    break;
                case WatchFieldKind.Choice:
                    // The match is ordinal and case-sensitive. A Choice field with no Choices list
                    // rejects any non-empty value.
                    if (f.Choices is null || !f.Choices.Contains(v, StringComparer.Ordinal))
                        return $"'{f.Label}' must be one of the listed choices.";
                    break;
            }
        }
        return null;
    }

    /// <summary>Trims text fields, fills in defaults and drops unknown settings keys, so what the caller stores is what the kind reads.</summary>
    public static WatchConfig Normalize(WatchConfig c, WatchTypeInfo info)
    {
        var settings = new Dictionary<string, string>(StringComparer.Ordinal);
        var raw = c.Settings ?? new Dictionary<string, string>();
        foreach (var f in info.Fields)
        {
            raw.TryGetValue(f.Key, out var v);
            // Only a missing key gets the default. A key that is present but empty stays empty.
            v ??= f.Default ?? string.Empty;
            settings[f.Key] = f.Kind == WatchFieldKind.MultiLine ? v.Trim() : v.Trim();
        }
        return c with
        {
            Name = (c.Name ?? string.Empty).Trim(),
            Recipients = (c.Recipients ?? new List<string>()).Select(r => r?.Trim() ?? string.Empty)
                .Where(r => r.Length > 0).ToList(),
            Settings = settings
        };
    }
}

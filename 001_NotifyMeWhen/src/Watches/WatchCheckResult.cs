namespace NotifyMeWhen.Watches;

/// <summary>The result of one check.</summary>
/// <param name="State">OK = nothing to report, ALERT = a condition holds, Error = the check itself could not run ("could not look" - never a claim about the watched thing).</param>
/// <param name="Detail">The check's perspective line for its pane.</param>
public sealed record WatchCheckResult(string State, string? Detail, List<WatchEvent>? Events = null)
{
    public static WatchCheckResult Ok(string? detail = null, List<WatchEvent>? events = null) => new("OK", detail, events);
    public static WatchCheckResult Alert(string detail, List<WatchEvent>? events = null) => new("ALERT", detail, events);
    public static WatchCheckResult Error(string detail) => new("Error", detail);
}

/// <summary>Everything a check variant needs to do a run.</summary>
public sealed class WatchContext
{
    public required Monitoring.WatchConfig Config { get; init; }
    public required IWatchStateStore State { get; init; }
    public bool IsTest { get; init; }
    /// <summary>
    /// Test runs and callers can override the machine name; by default it is the local host.
    /// </summary>
    public string? MachineName { get; init; } = Environment.MachineName;

    /// <summary>Numbers the check keeps between runs, held in <see cref="State"/>.</summary>
    public WatchData Data => _data ??= new WatchData(State);
    private WatchData? _data;

    /// <summary>Records a named reading of this run (a trend, a current value) in the watch's state.</summary>
    public void SetState(string name, string value) => State.Set(name, value);
}

/// <summary>Typed values in a watch's state store; the store has no delete, so an empty value reads as missing.</summary>
public sealed class WatchData(IWatchStateStore state)
{
    public string? Get(string key) => state.Get(key) is { Length: > 0 } value ? value : null;

    public void Set(string key, string value) => state.Set(key, value);

    public double GetDouble(string key) =>
        double.TryParse(Get(key), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : 0;

    public void Set(string key, double value) => state.Set(key, value.ToString("R", System.Globalization.CultureInfo.InvariantCulture));

    public void Remove(string key) => state.Set(key, "");
}

/// <summary>Typed access to a watch's variant-specific settings.</summary>
public sealed class WatchSettings
{
    private readonly Dictionary<string, string> _values;

    public WatchSettings(Monitoring.WatchConfig config) => _values = config.Settings;

    public string Str(string key, string fallback = "")
    {
        // A blank value counts as missing, so the fallback also covers a field that was cleared.
        if (!_values.TryGetValue(key, out var raw) || string.IsNullOrWhiteSpace(raw))
        {
            return fallback;
        }
        return raw.Trim();
    }

    public int Int(string key, int fallback) =>
        _values.TryGetValue(key, out var raw) && int.TryParse(raw?.Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var n)
            ? n
            : fallback;

    public bool Bool(string key, bool fallback = false) =>
        _values.TryGetValue(key, out var raw) && bool.TryParse(raw?.Trim(), out var b) ? b : fallback;

    /// <summary>Position in a picker's option list (exact match), -1 for a value no longer offered.</summary>
    public int ChoiceIndex(string key, IReadOnlyList<string> choices)
    {
        var raw = Str(key);
        for (var i = 0; i < choices.Count; i++)
        {
            // The match is exact and case-sensitive; a saved value whose option was renamed gives
            // -1.
            if (string.Equals(choices[i], raw, StringComparison.Ordinal))
            {
                return i;
            }
        }
        return -1;
    }
}

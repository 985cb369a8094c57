using System.Text.Json;
using Serilog;

namespace NotifyMeWhen.UI;

/// <summary>
/// The UI's own remembered inputs - things the operator typed once and has no reason to retype. These live in
/// the configs folder, in their own file.
/// </summary>
public sealed class UiPreferences
{
    /// <summary>The addressees they were last going to, already joined.</summary>
    public string Recipients { get; set; } = string.Empty;

    /// <summary>
    /// Resolved on every access, so it follows Settings.x.ConfigsPath if that changes while the UI
    /// runs.
    /// </summary>
    private static string FilePath => Path.Combine(Settings.x.ConfigsPath, "ui-preferences.json");

    /// <summary>Loads the remembered inputs, or empty ones when there's nothing there yet - which is nothing to fret over.</summary>
    public static UiPreferences Load()
    {
        try
        {
            // A file holding the JSON literal null deserialises to null, which falls back to empty
            // preferences rather than handing back null.
            return File.Exists(FilePath)
                ? JsonSerializer.Deserialize<UiPreferences>(File.ReadAllText(FilePath)) ?? new()
                : new();
        }
        catch (Exception ex)
        {
            // A missing or unreadable preferences file costs nothing - the operator just retypes.
            Log.Warning(ex, "Could not read UI preferences");
            return new();
        }
    }

    /// <summary>Remembers this screen's inputs for next time.</summary>
    public void Save()
    {
        try
        {
            // Failure to save is only logged: the operator loses nothing but the prefilled
            // recipients next time.
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this));
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Could not save UI preferences");
        }
    }

    /// <summary>Splits a recipient list - comma, semicolon, space, or newline - into its individual addresses.</summary>
    public static List<string> ParseRecipients(string text) =>
        text.Split([',', ';', ' ', '\r', '\n', '\t'], StringSplitOptions.RemoveEmptyEntries)
            .Select(s => s.Trim()).Where(s => s.Length > 0).ToList(); // net48 has no StringSplitOptions.TrimEntries
}

using NotifyMeWhen.Monitoring;

namespace NotifyMeWhen.Watches;

/// <summary>
/// Programs installed by MSI (or anything that registers Uninstall) coming or
/// going, from the registry (see InstalledSoftwareProbe). A per-user install,
/// found under the user's hive, is reported with its user SID, so two users
/// installing the same version are two events.
/// </summary>
public sealed class InstalledSoftwareWatchType : IWatchType
{
    public string Type => "software";

    /// <summary>
    /// 900 and 60 are passed positionally to WatchTypeInfo; their meaning is set by that
    /// constructor.
    /// </summary>
    public WatchTypeInfo GetInfo() => new(
        Type,
        "Software installed or removed",
        "Email when a program is installed on, or uninstalled from, this PC.",
        900,
        60,
        [
            new("ReportRemoved", "Tell me when one is uninstalled", "Bool", "true"),
            new("ReportUpdated", "Tell me when one changes version", "Bool", "false", null,
                "Programs that update themselves (browsers, Teams) would email often."),
            new("IncludeDetails", "Include the program names in the email", "Bool", "true", null,
                "Program names leave this PC through the SOLMEVIO email relay."),
        ],
        "Reads the list shown in Settings > Apps (Windows updates and system components are left out). Programs already installed when the watch starts are not reported.");

    public string? Validate(WatchConfig config) => null;

    /// <summary>
    /// The three flags are read once here, so changing them takes a new runtime.
    /// </summary>
    public IWatchRuntime CreateRuntime(WatchConfig config)
    {
        var settings = new WatchSettings(config);
        // Read takes no arguments, so every watch of this type sees the same registry-wide list.
        return new SnapshotRuntime(InstalledSoftwareProbe.Read,
            new SnapshotOptions("program",
                true,
                settings.Bool("ReportRemoved", true),
                settings.Bool("ReportUpdated", false),
                settings.Bool("IncludeDetails", true),
                true), null);
    }
}

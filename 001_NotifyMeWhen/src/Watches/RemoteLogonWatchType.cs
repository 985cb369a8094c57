using NotifyMeWhen.Monitoring;

namespace NotifyMeWhen.Watches;

/// <summary>
/// Email when someone signs in to this PC over Remote Desktop. Runs as the ready-made Remote
/// Desktop event watch underneath: the sign-ins Remote Desktop logs as authenticated (event 1149).
/// </summary>
public sealed class RemoteLogonWatchType : IWatchType
{
    private static readonly EventPreset Preset = EventPresetWatchType.Find("A Remote Desktop sign-in")!;

    public string Type => "remotelogon";

    public WatchTypeInfo GetInfo() => new(Type,
        DisplayName: "Someone signed in remotely",
        Description: "Email when someone signs in to this PC over Remote Desktop.",
        DefaultCheckSeconds: 60, MinCheckSeconds: WatchTypeInfo.MinimumIntervalSeconds,
        Fields:
        [
            new("IncludeDetails", "Include who signed in and from where", "Bool", "false",
                Hint: "User names and the address signed in from leave this PC through the SOLMEVIO email relay."),
        ],
        Notice: Preset.RunNote + " Sign-ins already logged when the watch starts are not reported.");

    public string? Validate(WatchConfig config) => null;

    public IWatchRuntime CreateRuntime(WatchConfig config)
    {
        var settings = new Dictionary<string, string>(config.Settings, StringComparer.Ordinal) { ["Preset"] = Preset.Name };
        return new EventLogRuntime(EventPresetWatchType.ToEventLogConfig(config with { Settings = settings }), Preset.Alert);
    }
}

using NotifyMeWhen.Monitoring;

namespace NotifyMeWhen.Watches;

/// <summary>
/// Hyper-V, on one host per watch (it queries the local Hyper-V host, so the service has to run
/// there). Two jobs, picked by Mode:
/// "stopped" alerts when a VM that was running stops, is paused or saved;
/// "checkpoint" alerts when a checkpoint is older than the limit, which slows a VM down and can
/// fill its disk.
/// </summary>
public sealed class HyperVWatchType : IWatchType
{
    public const string ModeStopped = "A running VM stops";
    public const string ModeCheckpoint = "A checkpoint is left on a VM too long";
    /// <summary>
    /// Validate and the Mode field both use this list, so renaming a mode text breaks saved watches
    /// that still hold the old text.
    /// </summary>
    public static readonly string[] Modes = { ModeStopped, ModeCheckpoint };

    public string Type => "hyperv";

    public WatchTypeInfo GetInfo() => new(
        Type,
        "Hyper-V virtual machines",
        "Email when a virtual machine that was running stops (or is paused or saved), or when a checkpoint is left on a VM for too long.",
        DefaultCheckSeconds: 60, MinCheckSeconds: WatchTypeInfo.MinimumIntervalSeconds, DefaultTimeoutSeconds: 15,
        Fields: new List<WatchField>
        {
            new WatchField("Mode", "Email me when", "Choice", Default: ModeStopped, Choices: Modes.ToList(),
                Hint: null),
            new WatchField("Names", "Only VMs whose name contains (optional)", "Text", Default: "",
                Hint: "Comma-separated. Empty means every VM on this host."),
            new WatchField("Days", "Checkpoint older than (days)", "Number", Default: "7",
                Hint: "Used by the checkpoint choice. Long-lived checkpoints slow a VM down and can fill the disk.", Min: 1, Max: 3650),
            SqlWatchFields.Details("VM names", true),
        },
        Notice: "Runs on the Hyper-V host (the service must run on the host). A VM you shut down on purpose also counts as 'stops'; turn the watch off or filter by name for VMs that are switched off regularly.");

    public string? Validate(WatchConfig config)
    {
        var settings = new WatchSettings(config);
        // Any saved mode that is not in Modes is rejected, including an empty one.
        return settings.ChoiceIndex("Mode", Modes) >= 0 ? null : "Choose when to be emailed.";
    }

    /// <summary>
    /// The second argument is null here.
    /// </summary>
    public IWatchRuntime CreateRuntime(WatchConfig config) => new HyperVRuntime(config, null);
}

/// <summary>One virtual machine: its id, its name and its state.</summary>
public sealed record VmInfo(string Id, string Name, int State);

/// <summary>One checkpoint of a virtual machine.</summary>
public sealed record VmCheckpoint(string VmId, string VmName, string Name, DateTime? CreatedUtc);

using NotifyMeWhen.Monitoring;

namespace NotifyMeWhen.Watches;

// "New Windows service installed / service account changed". A newly installed
// service that you did not install is a classic malware persistence mechanism
// (it survives a reboot and usually runs in a different account than the
// binary's location suggests) and no built-in alert surfaces it.
public sealed class ServicesChangedWatchType : IWatchType
{
    public string Type => "services";

    public WatchTypeInfo GetInfo()
    {
        const string type = "services";
        const string name = "New Windows service installed / service account changed";
        const string about = "Email when a Windows service is installed, or an existing one changes the account it runs as, how it starts, or which program it runs.";
        const int interval = 300, cooldown = 30;

        var fields = new List<WatchField>
        {
            new("ReportRemoved", "Also tell me when a service is removed", "Bool", "false"),
            new("IncludeDetails", "Include the service names in the email", "Bool", "true",
                Hint: "Service names, and the account each one runs as, leave this PC through the SOLMEVIO email relay."),
            // Off by default: a service's image path and command line can carry
            // user and machine names, and what leaves this PC goes through the
            // SOLMEVIO email relay. Service names alone do not.
            new("IncludePaths", "Include the program path of each service", "Bool", "false",
                Hint: "Program paths and command lines can contain user and folder names, and leave this PC through the SOLMEVIO email relay."),
        };

        return new WatchTypeInfo(type, name, about, interval, WatchTypeInfo.MinimumIntervalSeconds, fields, DefaultCooldownMinutes: cooldown, Notice:
            "A new service that you did not install is a common sign of malware. Services that Windows creates per signed-in user are ignored. " +
            "For a service that keeps crashing use the Windows event (ready-made) watch. Services already there when the watch starts are not reported.");
    }

    /// <summary>
    /// Every setting here is a Bool with a default, so there is nothing to reject.
    /// </summary>
    public string? Validate(WatchConfig config) => null;

    public IWatchRuntime CreateRuntime(WatchConfig config) => Create(config, null);

    public IWatchRuntime Create(WatchConfig config, Func<IReadOnlyList<SnapshotItem>>? read)
    {
        var cfg = new WatchSettings(config);
        var removed = cfg.Bool("ReportRemoved", false);
        // The default of true here must stay in step with the "true" default of the IncludeDetails
        // field above.
        var names = cfg.Bool("IncludeDetails", true);
        // Paths default to off, matching the field, because image paths can carry user and folder
        // names.
        var paths = cfg.Bool("IncludePaths", false);

        // Without a test reader, ServicesProbe.Read builds the snapshot. Report receives the paths
        // flag separately from names, so the two can be switched independently.
        return new SnapshotRuntime(read ?? ServicesProbe.Read,
            new SnapshotOptions("service", ReportAdded: true,
                ReportRemoved: removed, ReportChanged: true, ShowLabels: names, ShowDetails: names),
            (ctx, d) => ServicesProbe.Report(ctx, d, removed, names, paths));
    }
}

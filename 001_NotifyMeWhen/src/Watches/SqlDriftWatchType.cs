/*
 * Defines the sql.drift watch type. It offers a server field, a Mode choice of the two mode texts
 * and a database-name detail field that is on by default. It rejects a config whose Mode is not
 * one of those texts. It then hands the config to SqlDriftRuntime, which does the reading and
 * comparing.
 */
namespace NotifyMeWhen.Watches;

/// <summary>
/// Watches SQL Server settings: email when a server or database setting changes (the default),
/// or when a risky setting is found (auto-close, auto-shrink, no page checksums, an untouched
/// memory limit, default parallelism, a trustworthy user database).
/// </summary>
public sealed class SqlDriftWatchType : IWatchType
{
    public const string ModeChange = "Any server or database setting changes";
    public const string ModeRisky = "A risky setting is found";

    /// <summary>
    /// GetInfo offers this array as the Mode choice list with ModeChange preselected, and Validate
    /// looks the stored Mode up in the same array.
    /// </summary>
    public static readonly string[] Modes = { ModeChange, ModeRisky };

    public string Type => "sql.drift";

    public Monitoring.WatchTypeInfo GetInfo()
    {
        var fields = new List<Monitoring.WatchField> { SqlWatchFields.Server() };
        fields.Add(new Monitoring.WatchField("Mode", "Email me when", "Choice", ModeChange, Modes.ToList()));
        fields.Add(SqlWatchFields.Details("database names", defaultOn: true));
        return new Monitoring.WatchTypeInfo(Type, DisplayName: "SQL Server: setting changed or risky",
            Description: "Email when a server setting or a database option changes (a watch for surprise changes), or when a risky setting is found (auto-close, auto-shrink, no page checksums, untouched memory limit ...).",
            DefaultCheckSeconds: 900, MinCheckSeconds: 60, Fields: fields,
            Notice: "'Changes' compares the server settings (sp_configure values in use) and per-database options (compatibility level, recovery model, auto-close, auto-shrink, page verify, trustworthy, read committed snapshot, target recovery time) with the last look; the first look is the baseline and is not reported. 'Risky' checks fixed rules and reports what it finds on the first look too: auto-close or auto-shrink on, page verify not CHECKSUM, max server memory left at its default, cost threshold for parallelism left at 5, trustworthy on in a user database, compatibility level below the server's. tempdb and offline databases are skipped.");
    }

    /// <summary>
    /// Returns null for a valid config and a message otherwise; a negative index means the stored
    /// Mode matched neither entry of Modes.
    /// </summary>
    public string? Validate(Monitoring.WatchConfig config)
        => new WatchSettings(config).ChoiceIndex("Mode", Modes) >= 0 ? null : "Choose when to be emailed.";

    /// <summary>
    /// Does not validate again, so the caller is expected to run Validate first.
    /// </summary>
    public IWatchRuntime CreateRuntime(Monitoring.WatchConfig config) => new SqlDriftRuntime(config);
}

/*
 * Describes the SQL Server backup-age watch: its fields, which backups count, and validation. The
 * age check itself runs in the SqlBackupRuntime created for each config. The form accepts an age
 * of 1 to 8760 hours, with a default of 26. Only the Kind choice is validated here. Exclude is a
 * free comma-separated list.
 */
using NotifyMeWhen.Monitoring;

namespace NotifyMeWhen.Watches;

/// <summary>User databases with no recent backup, or never had one.</summary>
public sealed class SqlBackupWatchType : IWatchType
{
    public const string Full = "Full backup";
    public const string FullDiff = "Full or differential backup";
    public const string Any = "Any backup (including log)";
    /// <summary>
    /// The index of Kind in this array is what ChoiceIndex checks, so a kind string not in it fails
    /// Validate.
    /// </summary>
    public static readonly string[] Kinds = { Full, FullDiff, Any };

    public string Type => "sql.backup";

    public WatchTypeInfo GetInfo()
    {
        var fields = new List<WatchField>
        {
            SqlWatchFields.Server(),
            new("MaxAgeHours", "Alert when the last backup is older than (hours)", "Number", "26", null, null, true, 1, 8760),
            new("Kind", "Count", "Choice", Full, Kinds.ToList()),
            new("Exclude", "Ignore these databases", "Text", "", null, "Optional, comma-separated names."),
            SqlWatchFields.Details("database names", true),
        };
        return new WatchTypeInfo(
            Type, "SQL Server: backup too old", "Email when a user database has no recent backup, or never had one.",
            900, 60, fields,
            "Reads the backup history in msdb of the server you pick. On an Availability Group, backups taken on another replica show up in that replica's history.");
    }

    /// <summary>
    /// A Kind that is not one of the three strings is the only rejected setting.
    /// </summary>
    public string? Validate(WatchConfig config)
        => new WatchSettings(config).ChoiceIndex("Kind", Kinds) < 0 ? "Choose which backups count." : null;

    public IWatchRuntime CreateRuntime(WatchConfig config) => new SqlBackupRuntime(config);
}

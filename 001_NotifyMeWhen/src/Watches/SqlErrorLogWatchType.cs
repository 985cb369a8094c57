/*
 * Describes the SQL Server error-log watch to the rest of the program. GetInfo builds the settings
 * form: a server, four kinds of error to report, and an opt-in for message text. Validate refuses
 * a configuration with every kind of error turned off. CreateRuntime hands the configuration to
 * SqlErrorLogRuntime, which does the checking.
 */
using System;
using System.Collections.Generic;
using NotifyMeWhen.Monitoring;

namespace NotifyMeWhen.Watches;

/// <summary>
/// Email when the SQL Server error log gets a new error that looks serious: corruption, a stuck server, out of space.
/// </summary>
public sealed class SqlErrorLogWatchType : IWatchType
{
    public string Type => "sql.errorlog";

    public WatchTypeInfo GetInfo()
    {
        string type = Type;
        string title = "SQL Server: serious errors in the error log";
        string description = "Email when the SQL Server error log shows serious errors: severity 17 to 25, corruption or disk errors, a stuck scheduler, a stack dump, or out of space.";
        int defaultInterval = 120;
        int minimumInterval = 30;
        List<WatchField> fields = new List<WatchField> { SqlWatchFields.Server() };
        fields.Add(new WatchField("ReportSevere", "Errors of severity 17 to 25", "Bool", "true"));
        fields.Add(new WatchField("ReportCorruption", "Corruption, disk and log errors (823, 824, 825, 605, 3414, 9001, 9002)", "Bool", "true"));
        fields.Add(new WatchField("ReportStuck", "SQL Server not responding (17187, 17883, non-yielding, stack dumps)", "Bool", "true"));
        fields.Add(new WatchField("ReportSpace", "Out of space (1101, 1105)", "Bool", "true"));
        fields.Add(new WatchField("IncludeDetails", "Include the error message text in the email", "Bool", "false", null, "Error messages can contain database, table, file and login names and leave this PC through the SOLMEVIO email relay. Off: the email gives the error number, severity and how many."));
        List<WatchField> fieldList = fields;
        string runsUnder = "Reads the current SQL Server error log (and the previous one if it was recycled since the last check), which needs the sysadmin or securityadmin role. Only entries written after the watch started are reported, once each; the first look is the baseline.";
        return new WatchTypeInfo(type, title, description, defaultInterval, minimumInterval, fieldList, runsUnder);
    }

    public string? Validate(WatchConfig config)
    {
        var settings = new WatchSettings(config);
        // Each flag is read with a default of true, the same as its field default, so a flag that
        // was never saved counts as on. The message comes back only when all four are explicitly
        // false.
        return settings.Bool("ReportSevere", true) || settings.Bool("ReportCorruption", true) || settings.Bool("ReportStuck", true) || settings.Bool("ReportSpace", true)
            ? null
            : "Turn on at least one kind of error.";
    }

    /// <summary>
    /// Each call builds a fresh runtime from the given configuration; this type holds no fields of
    /// its own.
    /// </summary>
    public IWatchRuntime CreateRuntime(WatchConfig config) => new SqlErrorLogRuntime(config);
}

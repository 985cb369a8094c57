/*
 * Builds the config fields that SQL Server watch types share, using the keys that SqlWatchRuntime
 * reads back: "ServerConfig", "Database" and "IncludeDetails". The server choice lists the saved
 * configurations from WatchSql.
 */
using NotifyMeWhen.Monitoring;

namespace NotifyMeWhen.Watches;

/// <summary>The config fields shared by SQL Server watches.</summary>
internal static class SqlWatchFields
{
    public static WatchField Server()
        => new("ServerConfig", "SQL Server", "Choice", "", WatchSql.ConfigNames(),
            "Pick a server saved under File > Server Configuration > SQL Server. Use a read-only login.",
            Required: true);

    /// <summary>
    /// Callers can replace the hint. The field always has the key "Database" and an empty default.
    /// </summary>
    public static WatchField Database(string hint = "Optional. The database the query runs in.")
        => new("Database", "Database", "Text", "", null, hint);

    /// <summary>
    /// The default is stored as the text "true" or "false", to match the Bool field type.
    /// </summary>
    public static WatchField Details(string what, bool defaultOn)
        => new("IncludeDetails", "Include " + what + " in the email", "Bool", defaultOn ? "true" : "false", null,
            "Included text leaves this PC through the SOLMEVIO email relay.");
}

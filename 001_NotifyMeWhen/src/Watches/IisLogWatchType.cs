/*
 * Describes the IIS error watch to the rest of the program: its form fields and defaults, the
 * check interval bounds, validation of a saved configuration, and creation of the IisLogRuntime
 * that does the reading. The Rule choices here are the texts IisLogRuntime compares the setting
 * against, so the two must stay in step.
 */
using System.Collections.Generic;
using System.Linq;
using NotifyMeWhen.Monitoring;

namespace NotifyMeWhen.Watches
{
    /// <summary>
    /// The time of each error line is kept, so an error burst can be measured as a count within a time window.
    /// The per-site log folder is what's asked for rather than the logs root — each site in IIS has its own.
    /// </summary>
    public sealed class IisLogWatchType : IWatchType
    {
        public const string RuleServer = "Server errors (5xx)";
        public const string RuleAll = "Client and server errors (4xx and 5xx)";

        public string Type => "iislog";

        public WatchTypeInfo GetInfo()
        {
            return new WatchTypeInfo(
                Type: Type,
                DisplayName: "IIS website errors",
                Description: "Email when a website on this PC returns a burst of error responses.",
                DefaultCheckSeconds: 60 * 30,
                MinCheckSeconds: 60 * 10,
                Fields: new List<WatchField>
                {
                    new("Folder", "IIS log folder", "Path", @"C:\inetpub\logs\LogFiles\W3SVC1", null,
                        "The site's log folder, e.g. C:\\inetpub\\logs\\LogFiles\\W3SVC1 (the number is the site id in IIS Manager).", true),
                    new(
                        Key: "Rule",
                        Label: "Count",
                        Kind: "Choice",
                        Default: Rules[0],
                        Choices: Rules.ToList(),
                        null,
                        false),
                    new("Count", "Alert when at least this many", "Number", "10", null, null, true, Min: 1, Max: 1000000),
                    new("WithinMinutes", "...within (minutes)", "Number", "5", null, null, true, Min: 1, Max: 1440),
                    new("IncludeUrls", "Include the busiest page addresses in the email", "Bool", "false", null,
                        "Page addresses can contain customer identifiers and leave this PC through the SOLMEVIO email relay.", false),
                },
                Notice: "Reads the W3C log format that IIS writes by default. Only lines added after the watch starts are counted. " +
                             "The log must be switched on and include the status code (it does by default).");
        }

        public string? Validate(WatchConfig config)
        {
            var s = new WatchSettings(config);
            // Only a fully qualified path passes; an empty Folder fails here too.
            if (!System.IO.Path.IsPathFullyQualified(s.Str("Folder"))) return "Folder must be a full path, like C:\\inetpub\\logs\\LogFiles\\W3SVC1.";
            // Null means valid; any Rule text outside Rules is rejected.
            return s.ChoiceIndex("Rule", Rules) < 0 ? "Choose what to count." : null;
        }

        public IWatchRuntime CreateRuntime(WatchConfig config) => new IisLogRuntime(config);

        /// <summary>
        /// Rules[0] is the form's default, so the order of the entries matters.
        /// </summary>
        public static readonly string[] Rules = { "Server errors (5xx)", "Client and server errors (4xx and 5xx)" };
    }
}

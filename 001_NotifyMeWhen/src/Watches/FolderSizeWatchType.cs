/*
 * Describes the "folder" watch type to the rest of the program: GetInfo gives its name, defaults
 * and the form fields a user fills in, Validate checks a saved configuration, and CreateRuntime
 * hands that configuration to FolderSizeRuntime, which does the checking. The Measures and Rules
 * arrays feed both the choice lists in the form and the checks in Validate, so the two stay in
 * step. Limits on numbers (Min and Max) are declared on the fields rather than checked in
 * Validate.
 */
using NotifyMeWhen.Monitoring;

namespace NotifyMeWhen.Watches
{
    /// <summary>
    /// A folder piling up, by count, by bytes, or by age. The age measure is the one that matters for
    /// queues: an output folder that has stopped being emptied is caught by "the oldest file is two
    /// hours old" long before it is caught by a count.
    /// </summary>
    public sealed class FolderSizeWatchType : IWatchType
    {
        public const string MeasureCount = "Number of files";
        public const string MeasureSize = "Total size (MB)";
        public const string MeasureAge = "Age of the oldest file (minutes)";

        public const string RuleAbove = "Goes above the limit";
        public const string RuleGrows = "Grows by more than the limit";

        /// <summary>
        /// Order matters only for display; Validate matches by the text, so changing a string here
        /// changes what a saved choice must equal to pass.
        /// </summary>
        public static readonly string[] Measures = [MeasureCount, MeasureSize, MeasureAge];
        public static readonly string[] Rules = [RuleAbove, RuleGrows];

        public string Type => "folder";

        public WatchTypeInfo GetInfo()
        {
            string type = Type;
            string name = "Folder piling up";
            string summary = "Email when a folder (a queue, an outbox, a drop folder) holds too many files, too much data, files that sit too long, or grows too fast.";
            int minutes = 60;
            int throttle = 10;

            var fields = new List<WatchField>
            {
                new("Path", "Folder", "Path", "", null, "e.g. D:\\Queue\\Incoming. A network share needs the computer account to have access.", Required: true),
                new("Pattern", "File names", "Text", "*", null, "Wildcards, e.g. *.xml  or  *.csv;*.txt"),
                new("SubFolders", "Include sub-folders", "Bool", "false"),
                new("Measure", "Measure", "Choice", MeasureCount, Measures.ToList(), "'Age of the oldest file' catches a queue that has stopped being processed even when it is small."),
                new("Rule", "Email me when it", "Choice", RuleAbove, Rules.ToList()),
                new("Limit", "Limit", "Number", "1000", null, "Files, MB or minutes, depending on the measure. For 'grows', the amount it may grow by.", Required: true, Min: 1, Max: 1_000_000_000),
                new("WithinMinutes", "...within (minutes)", "Number", "30", null, "Only used by 'Grows by more than the limit'.", Min: 1, Max: 10080),
                new("ConsecutiveChecks", "Must be true for (checks in a row)", "Number", "2", null, "Alerts once when it has been true this many checks in a row, and once when it is back to normal.", Min: 1, Max: 100),
            };

            return new WatchTypeInfo(type, name, summary, minutes, throttle, fields, "Only the number, size and age of files are looked at. File names and contents are never read or sent.");
        }

        public string? Validate(WatchConfig config)
        {
            var s = new WatchSettings(config);
            // A relative path such as Queue\Incoming or a drive-relative one such as D:Queue fails
            // here, and so does the empty default when Path is left unset.
            if (!Path.IsPathFullyQualified(s.Str("Path", ""))) return "Folder must be a full path, like D:\\Queue\\Incoming.";
            // Separators are refused but ';' is not, so a list like *.csv;*.txt passes.
            if (s.Str("Pattern", "*").IndexOfAny(['\\', '/', ':']) >= 0) return "File names can only be a wildcard pattern like *.xml, not a path.";
            if (s.ChoiceIndex("Measure", Measures) < 0) return "Choose what to measure.";
            if (s.ChoiceIndex("Rule", Rules) < 0) return "Choose when to be emailed.";
            // Null means the configuration is accepted; any string is the message shown to the
            // user.
            return null;
        }

        public IWatchRuntime CreateRuntime(WatchConfig config) => new FolderSizeRuntime(config);
    }
}

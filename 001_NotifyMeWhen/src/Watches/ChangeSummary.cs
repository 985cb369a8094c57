using System.Globalization;
using System.Text.RegularExpressions;

namespace NotifyMeWhen.Watches
{
    // What users see saying for changed watch
    // The highlighted diff is the actual data, user can inspect
    public static partial class ChangeSummary
    {
        // Up to this many changed numbers are described
        public const int MaxValuePairs = 3;

        /// <summary>
        /// Example matches: "$1,299.00", "15%", "42". A sign or a trailing currency code is not
        /// part of a match.
        /// </summary>
        [GeneratedRegex(@"[$€£¥]?\d[\d,]*(?:\.\d+)?%?", RegexOptions.CultureInvariant, 2000)]
        private static partial Regex Number();

        // Numbers that changed where a removed run is directly followed by
        // an added run holding as many numbers; the last unchanged words
        // before it give the context.
        public static List<ValueChange> ValueChanges(IReadOnlyList<DiffPiece> words)
        {
            var pairs = new List<ValueChange>();
            for (var i = 0; i < words.Count && pairs.Count < MaxValuePairs; i++)
            {
                // Only a removed run directly followed by an added run is a replacement; lone
                // removals or additions give no pairs.
                if (words[i].Op != DiffOp.Removed || i + 1 >= words.Count || words[i + 1].Op != DiffOp.Added) continue;
                var before = Number().Matches(string.Join(" ", words[i].Items)).Select(m => m.Value).ToList();
                var after = Number().Matches(string.Join(" ", words[i + 1].Items)).Select(m => m.Value).ToList();
                // Numbers are paired by position, so runs with differing counts are skipped rather
                // than misaligned.
                if (before.Count == 0 || before.Count != after.Count) continue;

                // Context is at most the last three unchanged words before the change, clipped to
                // 60 characters.
                var context = i > 0 && words[i - 1].Op == DiffOp.Same
                    ? string.Join(" ", words[i - 1].Items.Skip(Math.Max(0, words[i - 1].Items.Count - 3)))
                    : string.Empty;
                for (var n = 0; n < before.Count && pairs.Count < MaxValuePairs; n++)
                {
                    // Numbers equal before and after are skipped, so a run replaced for other
                    // reasons adds nothing.
                    if (before[n] != after[n])
                        pairs.Add(new ValueChange(WatchText.Clip(context, 60), before[n], after[n]));
                }
            }
            return pairs;
        }

        // A number before and after the change, with the words before it.
        public sealed record ValueChange(string Context, string Old, string New);

        public static string Describe(IReadOnlyList<DiffPiece> words, LineCounts lines, bool includeValues)
        {
            var pairs = ValueChanges(words);
            var counts = lines.ToString();
            if (pairs.Count == 0) return counts + ".";
            // Without values only the count of changed numbers is given, not the numbers.
            if (!includeValues) return $"{counts} ({pairs.Count} number{(pairs.Count == 1 ? "" : "s")} changed).";

            var values = string.Join("; ", pairs.Select(v =>
                (v.Context.Length == 0 ? "" : v.Context + " ") + v.Old + " -> " + v.New));
            return values + " (" + counts.ToLower(CultureInfo.InvariantCulture) + ").";
        }
    }
}

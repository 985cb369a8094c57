using System.Text;
using System.Text.RegularExpressions;

namespace NotifyMeWhen.Watches
{
    public static class PageDiff
    {
        // LCS is quadratic: above this many table cells the changed middle
        // is shown as wholly removed and added.
        public const long MaxCells = 2250000;
        /// <summary>
        /// Unchanged words kept on each side of a change in the rendered view.
        /// </summary>
        public const int ContextWords = 8;
        // Changes shown before the rest is cut off as not shown.
        public const int MaxShownChanges = 12;
        // Each of the two side by side texts is capped.
        public const int MaxSideChars = 3000;

        // Marks for removed and added words.
        const string DelStyle = "background:#ffd7d5;color:#82071e;text-decoration:line-through";
        const string InsStyle = "background:#ccffd8;color:#055d20;text-decoration:none;font-weight:bold";

        // Words are the comparison unit: diffing raw lines would flag every
        // reflowed paragraph as removed and added.
        public static List<string> Words(IEnumerable<string> lines)
        {
            return lines.SelectMany(l => l.Split(' ', StringSplitOptions.RemoveEmptyEntries)).ToList();
        }

        // Runs of same, removed and added words in order. On ties a
        // removal comes before an addition, so rewording is shown as
        // removed-then-added.
        public static List<DiffPiece> Diff(IReadOnlyList<string> oldItems, IReadOnlyList<string> newItems)
        {
            // Shared words at the start and end are matched directly;
            // only the middle is compared word by word.
            var prefix = 0;
            // Example: "a b c d" against "a x c d" gives prefix 1 and suffix 2, leaving a middle
            // of one word on each side.
            while (prefix < oldItems.Count && prefix < newItems.Count && oldItems[prefix] == newItems[prefix])
                prefix++;
            var suffix = 0;
            // Suffix is bounded by the count minus prefix so the prefix and suffix never overlap
            // when one list is contained in the other.
            while (suffix < oldItems.Count - prefix && suffix < newItems.Count - prefix
                && oldItems[oldItems.Count - 1 - suffix] == newItems[newItems.Count - 1 - suffix])
                suffix++;

            var oldMiddle = oldItems.Skip(prefix).Take(oldItems.Count - prefix - suffix).ToList();
            var newMiddle = newItems.Skip(prefix).Take(newItems.Count - prefix - suffix).ToList();

            var ops = new List<(DiffOp Op, string Item)>(oldItems.Count + newMiddle.Count);
            ops.AddRange(oldItems.Take(prefix).Select(x => (DiffOp.Same, x)));

            // The ushort limit keeps every table value in range, since an LCS length never exceeds
            // the shorter middle.
            if ((long)oldMiddle.Count * newMiddle.Count <= MaxCells
                      && oldMiddle.Count < ushort.MaxValue && newMiddle.Count < ushort.MaxValue)
            {
                // Word by word edit script
                ops.AddRange(Lcs(oldMiddle, newMiddle));
            }
            else
            {
                // Middle too large to compare: all of it counts as changed
                ops.AddRange(oldMiddle.Select(x => (DiffOp.Removed, x)));
                ops.AddRange(newMiddle.Select(x => (DiffOp.Added, x)));
            }

            // Prefix and suffix words are taken from the old list; they are equal to the new ones
            // by construction.
            ops.AddRange(oldItems.Skip(oldItems.Count - suffix).Select(x => (DiffOp.Same, x)));

            var pieces = new List<DiffPiece>();
            foreach (var piece in Group(ops))
                pieces.Add(piece);
            return pieces;
        }

        // Consecutive ops of the same kind become one piece.
        static IEnumerable<DiffPiece> Group(List<(DiffOp Op, string Item)> ops)
        {
            var i = 0;
            while (i < ops.Count)
            {
                var op = ops[i].Op;
                var items = new List<string>();
                while (i < ops.Count && ops[i].Op == op)
                    items.Add(ops[i++].Item);
                yield return new DiffPiece(op, items);
            }
        }

        // A longest common subsequence edit script. On ties a removal is
        // taken before an addition so rewording stays together.
        static List<(DiffOp, string)> Lcs(List<string> a, List<string> b)
        {
            var n = a.Count;
            var m = b.Count;
            var ops = new List<(DiffOp, string)>(n + m);

            if (n == 0 || m == 0)
            {
                ops.AddRange(a.Select(x => (DiffOp.Removed, x)));
                ops.AddRange(b.Select(x => (DiffOp.Added, x)));
                return ops;
            }

            // The table is one flat array of (n + 1) by (m + 1) cells with a zero last row and
            // column; entry (i, j) is the LCS length of a[i..] and b[j..].
            var table = new ushort[(n + 1) * (m + 1)];
            for (var i = n - 1; i >= 0; i--)
                for (var j = m - 1; j >= 0; j--)
                    table[i * (m + 1) + j] = a[i] == b[j]
                        ? (ushort)(table[(i + 1) * (m + 1) + j + 1] + 1)
                        : Math.Max(table[(i + 1) * (m + 1) + j], table[i * (m + 1) + j + 1]);

            var x = 0;
            var y = 0;
            while (x < n && y < m)
            {
                if (a[x] == b[y])
                {
                    ops.Add((DiffOp.Same, a[x]));
                    x++;
                    y++;
                }
                else if (table[(x + 1) * (m + 1) + y] >= table[x * (m + 1) + y + 1])
                {
                    ops.Add((DiffOp.Removed, a[x++]));
                }
                else
                {
                    ops.Add((DiffOp.Added, b[y++]));
                }
            }
            while (x < n) ops.Add((DiffOp.Removed, a[x++]));
            while (y < m) ops.Add((DiffOp.Added, b[y++]));
            return ops;
        }

        // What the green and red summary shows must be content changes.
        public static LineCounts CountLines(IReadOnlyList<string> oldLines, IReadOnlyList<string> newLines)
        {
            // Within each changed block, a removed line paired with an added line counts as one
            // unchanged line rather than one of each.
            var unchanged = 0;
            var removed = 0;
            var added = 0;
            var diff = Diff(oldLines, newLines);
            for (var i = 0; i < diff.Count; i++)
            {
                if (diff[i].Op == DiffOp.Same) continue;
                var r = 0;
                var a = 0;
                for (; i < diff.Count && diff[i].Op != DiffOp.Same; i++)
                {
                    if (diff[i].Op == DiffOp.Removed) r += diff[i].Items.Count;
                    else a += diff[i].Items.Count;
                }
                // Example: 3 removed and 2 added in one block give 2 unchanged, 1 removed and 0
                // added.
                var paired = Math.Min(r, a);
                unchanged += paired;
                removed += r - paired;
                added += a - paired;
            }
            return new LineCounts(unchanged, added, removed);
        }

        // Runs are split down to where the change is so text in the run that was
        // not changed stays in black because it is not marked or styled.
        public static DiffView Render(IReadOnlyList<DiffPiece> pieces)
        {
            static string Clip(string text) =>
                text.Length > 3500 ? text.Substring(0, 3500) + "..." : text;

            var oldHtml = new StringBuilder();
            var newHtml = new StringBuilder();
            var oldText = new StringBuilder();
            var newText = new StringBuilder();
            var changes = 0;
            var truncated = false;

            for (var i = 0; i < pieces.Count; i++)
            {
                var piece = pieces[i];
                if (piece.Op == DiffOp.Same)
                {
                    var first = i == 0;
                    var last = i == pieces.Count - 1;
                    var words = piece.Items;
                    string shown;
                    // The first run keeps only the words next to the change after it, the last run
                    // only those next to the change before it, and a middle run both ends.
                    if (first && words.Count > ContextWords)
                        shown = "... " + JoinWords(words.Skip(words.Count - ContextWords));
                    else if (last && words.Count > ContextWords)
                        shown = JoinWords(words.Take(ContextWords)) + " ...";
                    else if (!first && !last && words.Count > ContextWords * 2)
                        shown = JoinWords(words.Take(ContextWords)) + " ... "
                            + JoinWords(words.Skip(words.Count - ContextWords));
                    else
                        shown = JoinWords(words);

                    // Once MaxShownChanges is reached, the next unchanged run gives only its first
                    // words, then rendering stops.
                    if (changes >= MaxShownChanges)
                    {
                        // Enough changes shown; only a little unchanged
                        // context follows the last one.
                        shown = JoinWords(words.Take(ContextWords)) + (words.Count > ContextWords ? " ..." : string.Empty);
                    }

                    Append(oldHtml, oldText, shown);
                    Append(newHtml, newText, shown);
                    if (changes >= MaxShownChanges)
                    {
                        // Stopping on the last piece is not a truncation, since nothing is left
                        // unshown.
                        truncated = i < pieces.Count - 1;
                        break;
                    }
                    continue;
                }
                else if (piece.Op == DiffOp.Removed)
                {
                    changes++;
                    Append(oldHtml, oldText, JoinWords(piece.Items), "del");
                }
                else
                {
                    // An addition directly after a removal is the same change, so a replaced run
                    // counts once.
                    if (i == 0 || pieces[i - 1].Op != DiffOp.Removed) changes++;
                    Append(newHtml, newText, JoinWords(piece.Items), "ins");
                }

                // The side limit is checked after a change is appended, so each side can exceed
                // MaxSideChars by one appended run.
                if (oldText.Length > MaxSideChars || newText.Length > MaxSideChars)
                {
                    truncated = i < pieces.Count - 1;
                    break;
                }
            }

            var note = truncated ? " [more changes not shown]" : string.Empty;
            return new DiffView(
                oldHtml.ToString() + (truncated ? "<br/><i>(more changes not shown)</i>" : string.Empty),
                newHtml.ToString() + (truncated ? "<br/><i>(more changes not shown)</i>" : string.Empty),
                Clip(oldText.ToString().Trim()) + note,
                Clip(newText.ToString().Trim()) + note,
                changes,
                truncated);
        }

        static void Append(StringBuilder html, StringBuilder text, string words, string? tag = null)
        {
            if (words.Length == 0) return;
            // The separator space is added only after the first text, so neither side starts with
            // a space.
            if (text.Length > 0) { html.Append(' '); text.Append(' '); }
            if (words.Length > MaxSideChars) words = words[..MaxSideChars] + "...";
            // Only the escaped words go into the html; the plain text keeps the words unescaped.
            var escaped = WatchText.Enc(words);
            html.Append(tag switch
            {
                "del" => $"<del style=\"{DelStyle}\">{escaped}</del>",
                "ins" => $"<ins style=\"{InsStyle}\">{escaped}</ins>",
                _ => escaped
            });
            text.Append(words);
        }

        // The before and after texts as two columns of an email table.
        public static string SideBySideHtml(DiffView view) =>
            "<table style=\"border-collapse:collapse;width:100%;table-layout:fixed\">" +
                "<tr>" +
                    "<th style=\"text-align:left;padding:6px;border:1px solid #ddd;background:#f6f8fa;font-family:Segoe UI,Arial,sans-serif\">Before</th>" +
                    "<th style=\"text-align:left;padding:6px;border:1px solid #ddd;background:#f6f8fa;font-family:Segoe UI,Arial,sans-serif\">After</th>" +
                "</tr>" +
                $"<tr><td style=\"{Cell}\">{view.OldHtml}</td><td style=\"{Cell}\">{view.NewHtml}</td></tr>" +
            "</table>";

        // Words joined back into text
        internal static string JoinWords(IEnumerable<string> words) => string.Join(" ", words);
        const string Cell = "vertical-align:top;padding:6px;border:1px solid #ddd;font-family:Segoe UI,Arial,sans-serif;font-size:13px;word-wrap:break-word;overflow-wrap:anywhere";
    }
}

using System;
using System.Net;
using System.Text.RegularExpressions;
using AngleSharp.Html.Parser;

namespace NotifyMeWhen.Watches
{
    // How a watch reads an html page: the full page, the part a css
    // selector selects, the text between two markers, or a regular expression.
    public static partial class PageText
    {
        /// <summary>
        /// These strings are the stored mode names and the text users choose from, so renaming one
        /// breaks watches already saved with it.
        /// </summary>
        public const string WholePage = "Whole page";
        public const string CssSelector = "CSS selector";
        public const string BetweenTexts = "Between two texts";
        public const string RegexMode = "Regular expression";

        public static readonly string[] RegionModes =
            { WholePage, CssSelector, BetweenTexts, RegexMode };

        // Only this many elements matched by a selector are read.
        public const int MaxSelectorMatches = 200;
        // Lines deeper into a page are rarely what is being watched
        public const int MaxLines = 20000;

        // Strips the markup when asked, then splits the text into lines.
        public static List<string> ToLines(string html, bool stripMarkup)
        {
            var text = html ?? string.Empty;
            if (stripMarkup)
            {
                // Noise blocks go first, while their tags are intact, so their content never
                // reaches the lines.
                text = PageChangeWatchType.NoiseBlocks().Replace(text, " ");
                // Block tags become line breaks before other tags become spaces; reversing the two
                // would join a whole page into one line.
                text = BlockTags().Replace(text, "\n");
                text = PageChangeWatchType.Tags().Replace(text, " ");
                // Entities are decoded only after the tags are gone, so a decoded "&lt;" is never
                // taken for markup.
                text = WebUtility.HtmlDecode(text);
            }
            return SplitLines(text);
        }

        // Every line break starts a new text even when two texts belonged
        // to the same paragraph.
        public static List<string> SplitLines(string text)
        {
            var lines = new List<string>();
            foreach (var raw in text.Split('\n'))
            {
                // A carriage return counts as a space, so "\r\n" pages split the same as "\n"
                // pages.
                var line = LineSpaces().Replace(raw.Replace('\r', ' '), " ").Trim();
                if (line.Length == 0) continue;
                lines.Add(line);
                // Lines past MaxLines are dropped without notice; blank lines do not count toward
                // the cap.
                if (lines.Count >= MaxLines) break;
            }
            return lines;
        }

        // Block level tags that mark where texts start and end.
        [GeneratedRegex(@"<\/?(?:p|div|li|tr|h[1-6]|dt|dd|section|article|header|footer|nav|aside|main|table|thead|tbody|tfoot|ul|ol|dl|blockquote|pre|form|fieldset|figure|figcaption|address|br|hr|option|caption|summary|details)\b[^>]{0,2000}>",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, 2000)]
        private static partial Regex BlockTags();

        // Spaces a browser shows as one space.
        [GeneratedRegex("[ \\t\\f\\v\u00A0\u2000-\u200B\u202F\u205F\u3000]+", RegexOptions.None, 2000)]
        private static partial Regex LineSpaces();

        // The text of the elements the selector selects; null when
        // nothing on the page matches it.
        public static List<string>? Css(string html, string selector)
        {
            var document = new HtmlParser().ParseDocument(html ?? string.Empty);
            var matches = document.QuerySelectorAll(selector);
            // Null, not an empty list, means the selector matched nothing, while a match with no
            // text gives an empty list.
            if (matches.Length == 0) return null;

            var lines = new List<string>();
            foreach (var element in matches.Take(MaxSelectorMatches))
            {
                // The element's own tag is kept so a whole table keeps
                // its rows as lines rather than one swallowed line.
                lines.AddRange(ToLines(element.OuterHtml, stripMarkup: true));
                // The cap is checked after each whole element, so the list can go past MaxLines by
                // one element's lines.
                if (lines.Count >= MaxLines) break;
            }
            return lines;
        }

        // A selector the html parser does not accept, checked when
        // user assigns it rather than only at a scan.
        public static string? CheckSelector(string selector)
        {
            if (string.IsNullOrWhiteSpace(selector))
                return "Enter the CSS selector of the part to watch, for example #pricing or table.prices.";
            if (selector.Length > 500)
                return "The CSS selector is too long (up to 500 characters).";
            try
            {
                // An empty document is enough to run the selector; the parser throws on bad syntax
                // whatever the page holds.
                _ = new HtmlParser().ParseDocument("<html><body></body></html>").QuerySelector(selector);
                return null;
            }
            catch (Exception ex) when (ex is AngleSharp.Dom.DomException or ArgumentException or InvalidOperationException)
            {
                return "That isn't a valid CSS selector.";
            }
        }

        // The lines between two texts: from the start text to the end
        // text. An empty end text runs to the end of the page.
        public static List<string>? Between(IReadOnlyList<string> lines, string start, string end)
        {
            // Loose form of a text: any amount of space inside it matches
            // whatever the page shows there.
            static string Loose(string s) =>
                string.Join(@"\s+", s.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
                    .Select(Regex.Escape));

            var page = string.Join("\n", lines);
            // Without an end text the greedy group takes everything after the first start text;
            // with one, the lazy group stops at the first end text after it.
            var pattern = Loose(start) + (string.IsNullOrWhiteSpace(end)
                ? @"(.*)"
                : @"(.*?)" + Loose(end));
            // Patterns are built from user text, so the two second timeout limits the time a match
            // can take; a timeout throws rather than returning null.
            var match = new Regex(pattern, RegexOptions.Singleline | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant,
                TimeSpan.FromSeconds(2)).Match(page);
            // The match runs on the lines joined by "\n", so splitting the group again gives back
            // whole lines.
            return match.Success ? SplitLines(match.Groups[1].Value) : null;
        }
    }
}

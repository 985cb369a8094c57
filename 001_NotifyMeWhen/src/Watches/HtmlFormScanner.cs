using System.Net;

namespace NotifyMeWhen.Watches;

/// <summary>An input element's name, type and value.</summary>
/// <param name="Name">The "name" attribute; empty if absent.</param>
/// <param name="Type">The "type" attribute; "text" if absent.</param>
/// <param name="Value">The "value" attribute; empty if absent.</param>
public sealed record HtmlInput(string Name, string Type, string Value);

/// <summary>A form's target, method and inputs.</summary>
/// <param name="Action">The "action" attribute; empty if absent.</param>
/// <param name="Method">The "method" attribute as written; empty if absent.</param>
/// <param name="Inputs">Inputs in document order.</param>
public sealed record HtmlForm(string Action, string Method, List<HtmlInput> Inputs);

/// <summary>
/// Pulls FORM elements and their INPUTs from an HTML document, for watching a
/// return-request or other web form. Stdlib only; not a general parser. It reads the
/// documented markup forms are written as, and tolerates the mess real pages carry
/// (unquoted values, self-closed inputs, stray attributes) without throwing.
///
/// The bounds below keep a hostile or broken page from making this expensive.
/// </summary>
public static class HtmlFormScanner
{
    /// <summary>Most opening tags examined per document.</summary>
    public const int MaxTags = 20_000;

    /// <summary>Most attributes kept per tag; extras are skipped but still scanned past.</summary>
    public const int MaxAttributesPerTag = 40;

    /// <summary>Attribute values are capped at this length, not stored unbounded.</summary>
    public const int MaxValueLength = 8_000;

    /// <summary>Inputs kept per form.</summary>
    public const int MaxInputsPerForm = 300;

    /// <summary>Forms kept per document.</summary>
    public const int MaxForms = 20;

    /// <summary>
    /// Elements whose content is raw text: an "input" written inside a script is still
    /// markup-looking, but a "<" inside a script body is not a tag, so the scan skips
    /// ahead to the closing tag instead of mis-reading the body.
    /// </summary>
    private static readonly string[] RawTextElements = ["script", "style", "textarea", "title"];

    /// <summary>
    /// Scans an HTML document for forms and the inputs inside them. Never throws on
    /// malformed markup; an unclosed tag at the end just ends the scan.
    /// </summary>
    public static List<HtmlForm> Scan(string html)
    {
        var forms = new List<HtmlForm>();
        HtmlForm? current = null;
        var length = html.Length;
        var i = 0;
        var tags = 0;

        while (i < length && tags < MaxTags)
        {
            var lt = html.IndexOf('<', i);
            if (lt < 0 || lt + 1 >= length) break;
            // i starts just past "<", so a later "continue" never scans the same "<" twice.
            i = lt + 1;

            // Comments are skipped whole so a ">" inside one does not end
            // a tag early.
            if (string.CompareOrdinal(html, i, "!--", 0, 3) == 0)
            {
                var end = html.IndexOf("-->", i + 3, StringComparison.Ordinal);
                if (end < 0) break;
                i = end + 3;
                continue;
            }

            var closing = i < length && html[i] == '/';
            if (closing) i++;

            var nameStart = i;
            while (i < length && char.IsAsciiLetterOrDigit(html[i])) i++;
            // A "<" followed by something other than a letter or digit, such as "<!DOCTYPE" or "<
            // ", is not counted against MaxTags.
            if (i == nameStart) continue; // not a tag this scanner understands; keep scanning

            var name = html[nameStart..i].ToLowerInvariant();
            tags++;

            // Closing tags carry no attributes worth reading, so the parse is skipped and only the
            // ">" is sought below.
            var attributes = closing ? new Dictionary<string, string>() : ReadAttributes(html, ref i);

            if (closing)
            {
                // A closing tag with no attribute parsing still must advance past ">".
                var gt = html.IndexOf('>', i);
                i = gt < 0 ? length : gt + 1;
            }

            if (closing)
            {
                // Inputs after "</form>" belong to no form and are dropped; nested form tags
                // simply replace the current form.
                if (name == "form") current = null;
            }
            else
            {
                switch (name)
                {
                    case "form":
                        // Reaching MaxForms ends the whole scan by moving i to the end, not just
                        // this switch.
                        if (forms.Count >= MaxForms) { i = length; break; }
                        current = new HtmlForm(
                            attributes.GetValueOrDefault("action") ?? string.Empty,
                            attributes.GetValueOrDefault("method") ?? string.Empty,
                            []);
                        forms.Add(current);
                        break;
                    case "input":
                        // Inputs outside any form, or past MaxInputsPerForm, are silently ignored.
                        if (current is not null && current.Inputs.Count < MaxInputsPerForm)
                        {
                            current.Inputs.Add(new HtmlInput(
                                attributes.GetValueOrDefault("name") ?? string.Empty,
                                attributes.GetValueOrDefault("type") ?? "text",
                                attributes.GetValueOrDefault("value") ?? string.Empty));
                        }
                        break;
                }

                if (RawTextElements.Contains(name))
                {
                    // Jumps to the matching close tag, case-insensitively; i then lands on "<" so
                    // the next loop reads that close tag normally.
                    var close = html.IndexOf("</" + name, i, StringComparison.OrdinalIgnoreCase);
                    // An unclosed raw-text element leaves the switch-free block only, so scanning
                    // continues from after its start tag.
                    if (close < 0) break;
                    i = close;
                }
            }
        }

        return forms;
    }

    /// <summary>
    /// Reads attributes starting at i (just after the tag name) and leaves i just past the
    /// tag's ">" or at the end of the document. Values keep their case (URLs and
    /// tokens are case-sensitive) but are HTML-decoded and length-capped.
    /// </summary>
    private static Dictionary<string, string> ReadAttributes(string html, ref int i)
    {
        var attributes = new Dictionary<string, string>(StringComparer.Ordinal);
        var length = html.Length;
        var read = 0;

        while (i < length)
        {
            while (i < length && (char.IsWhiteSpace(html[i]) || html[i] == '/')) i++;
            if (i >= length) break;
            if (html[i] == '>') { i++; return attributes; }

            var nameStart = i;
            while (i < length && !char.IsWhiteSpace(html[i]) && html[i] is not ('/' or '=' or '>')) i++;
            var name = html[nameStart..i].ToLowerInvariant();

            if (i == nameStart)
            {
                // Stray "=" or other junk: step past it and try again.
                i++;
                continue;
            }

            while (i < length && char.IsWhiteSpace(html[i])) i++;

            var value = string.Empty;
            if (i < length && html[i] == '=')
            {
                i++;
                while (i < length && char.IsWhiteSpace(html[i])) i++;

                // An unterminated quote takes the rest of the document as the value and ends the
                // tag there.
                if (i < length && html[i] is '"' or '\'')
                {
                    var quote = html[i];
                    var end = html.IndexOf(quote, i + 1);
                    var stop = end < 0 ? length : end;
                    value = html[(i + 1)..stop];
                    i = end < 0 ? length : end + 1;
                }
                else
                {
                    var vStart = i;
                    while (i < length && !char.IsWhiteSpace(html[i]) && html[i] != '>') i++;
                    value = html[vStart..i];
                }
            }

            // The counter advances on every attribute, so a tag with 50 attributes keeps the first
            // 40; duplicates keep their first value, as browsers do.
            if (read++ < MaxAttributesPerTag && !attributes.ContainsKey(name))
                attributes[name] = WebUtility.HtmlDecode(value.Length > MaxValueLength ? value[..MaxValueLength] : value);
        }

        return attributes;
    }
}

using System.Globalization;
using System.Text.Json;

namespace NotifyMeWhen.Watches;

/// <summary>One step of a JSON path: a property name, or an array index when Name is null.</summary>
public sealed record PathSegment(string? Name, int Index = 0);

/// <summary>
/// A small JSON path: property names separated by dots, array items by [n], e.g.
/// <c>data.items[0].status</c> (a leading <c>$.</c> is allowed).
/// </summary>
public static class JsonPathReader
{
    /// <summary>The path taken apart: null when it reads, otherwise what is wrong with it.</summary>
    public static string? TryParse(string path, out List<PathSegment> segments)
    {
        segments = new List<PathSegment>();
        var text = (path ?? string.Empty).Trim();
        if (text.StartsWith("$.", StringComparison.Ordinal)) text = text[2..];
        else if (text == "$") text = string.Empty;
        if (text.Length == 0) return "Enter the path of the value, such as data.items[0].status.";
        foreach (var part in text.Split('.'))
        {
            var open = part.IndexOf('[');
            var name = open < 0 ? part : part[..open];
            if (name.Length > 0) segments.Add(new PathSegment(name));
            else if (open != 0) return $"The path has an empty name at '{WatchText.Clip(part, 40)}'.";
            var rest = open < 0 ? string.Empty : part[open..];
            while (rest.Length > 0)
            {
                var close = rest.IndexOf(']');
                if (!rest.StartsWith('[') || close < 2
                    || !int.TryParse(rest[1..close], NumberStyles.None, CultureInfo.InvariantCulture, out var index))
                    return $"Write an array item as [number], as in items[0] (at '{WatchText.Clip(part, 40)}').";
                segments.Add(new PathSegment(null, index));
                rest = rest[(close + 1)..];
            }
        }
        return segments.Count <= 32 ? null : "The path is too deep (up to 32 steps).";
    }

    /// <summary>Walks the segments from root; false when a step isn't there.</summary>
    public static bool TryGet(JsonElement root, IReadOnlyList<PathSegment> segments, out JsonElement element)
    {
        element = root;
        foreach (var segment in segments)
        {
            if (segment.Name is { } name)
            {
                if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(name, out element)) return false;
            }
            else if (element.ValueKind != JsonValueKind.Array || segment.Index >= element.GetArrayLength()) return false;
            else element = element[segment.Index];
        }
        return true;
    }

    /// <summary>A value as text: a string as it is, a number as written, true/false, null for null.</summary>
    public static string? ToText(JsonElement element) => element.ValueKind switch
    {
        JsonValueKind.String => element.GetString(),
        JsonValueKind.Null or JsonValueKind.Undefined => null,
        JsonValueKind.True => "true",
        JsonValueKind.False => "false",
        _ => element.GetRawText(),
    };
}

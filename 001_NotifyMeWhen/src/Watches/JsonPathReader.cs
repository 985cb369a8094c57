using System.Globalization;
using System.Text.Json;

namespace NotifyMeWhen.Watches;

/// <summary>One step of a JSON path: a property name, or an array index when <paramref name="Name"/> is null.</summary>
public sealed record PathSegment(string? Name, int Index = -1);

/// <summary>Follows a path such as <c>status.queues[0].depth</c> into a JSON document.</summary>
public static class JsonPathReader
{
    public const int MaxSegments = 12;

    /// <summary>Null when the path reads; otherwise the message for the operator. A leading <c>$.</c> is allowed.</summary>
    public static string? Parse(string path, out List<PathSegment> segments)
    {
        segments = [];
        var text = path.Trim();
        if (text.StartsWith('$')) text = text[1..].TrimStart('.');
        if (text.Length == 0) return "Enter the path to the value, for example status.queues[0].depth";
        foreach (var part in text.Split('.'))
        {
            var name = part;
            var bracket = name.IndexOf('[');
            var head = bracket < 0 ? name : name[..bracket];
            if (head.Length > 0) segments.Add(new PathSegment(head));
            else if (bracket != 0) return "The path has an empty step (two dots in a row?).";
            // Any number of [n] indexes may follow the name: rows[0][2].
            for (var rest = bracket < 0 ? "" : name[bracket..]; rest.Length > 0;)
            {
                var close = rest.IndexOf(']');
                if (rest[0] != '[' || close < 0 || !int.TryParse(rest[1..close], NumberStyles.None, CultureInfo.InvariantCulture, out var index))
                {
                    return "Array positions are written [0], [1], ... after a name, like items[0].";
                }
                segments.Add(new PathSegment(null, index));
                rest = rest[(close + 1)..];
            }
        }
        return segments.Count > MaxSegments ? $"The path is too deep (up to {MaxSegments} steps)." : null;
    }

    /// <summary>False when a step is missing: no such property, an index past the end, or the wrong kind of value.</summary>
    public static bool TryGet(JsonElement root, IReadOnlyList<PathSegment> segments, out JsonElement element)
    {
        element = root;
        foreach (var segment in segments)
        {
            if (segment.Name is not null)
            {
                if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(segment.Name, out element)) return false;
            }
            else if (element.ValueKind != JsonValueKind.Array || segment.Index >= element.GetArrayLength())
            {
                return false;
            }
            else
            {
                element = element[segment.Index];
            }
        }
        return true;
    }

    /// <summary>A value as text: strings unquoted, numbers and true/false as written, null as null, objects and arrays as their JSON.</summary>
    public static string? ToText(JsonElement element) => element.ValueKind switch
    {
        JsonValueKind.String => element.GetString(),
        JsonValueKind.Null or JsonValueKind.Undefined => null,
        _ => element.GetRawText(),
    };
}

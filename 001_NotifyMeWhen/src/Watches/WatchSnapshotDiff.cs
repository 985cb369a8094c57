using System.Collections.Generic;

namespace NotifyMeWhen.Watches;

/// <summary>what a watch wants out of its current snapshot - the noun for its items and which change kinds are on.</summary>
public sealed record SnapshotOptions(string Noun, bool ReportAdded = true, bool ReportRemoved = true, bool ReportChanged = true, bool ShowLabels = true, bool ShowDetails = true);

/// <summary>one observed item - Key is how the same item is matched across checks, Label is its title, Detail is extra colour under the title.</summary>
public sealed record SnapshotEntry(string Key, string Label, string Detail);

/// <summary>items added, items removed, and items that changed, each as its current and previous entry.</summary>
public sealed record SnapshotDiff(IReadOnlyList<SnapshotEntry> Added, IReadOnlyList<SnapshotEntry> Removed, IReadOnlyList<(SnapshotEntry Current, SnapshotEntry Previous)> Changed);

/// <summary>one item a probe read - Key matches it across checks, Label names it, Detail is compared; Scope groups items read together, IsMarker only proves the scope was read, Unavailable means this one value failed to read.</summary>
public sealed record SnapshotItem(string Key, string Label, string Detail, string? Scope = null, bool IsMarker = false, bool Unavailable = false);

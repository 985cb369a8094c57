namespace NotifyMeWhen.Watches;

/// <summary>
/// One maximal stretch of a comparison, all belonging to a single operation. The items are the raw
/// tokens it spans (lines or words), kept exactly as they appeared and untrimmed, so concatenating
/// them reproduces that stretch of the text.
/// </summary>
/// <param name="Op">What happened to this stretch.</param>
/// <param name="Items">The tokens it spans, in the order they appear.</param>
public sealed record DiffPiece(DiffOp Op, IReadOnlyList<string> Items);

/// <summary>
/// How much of a page changed between the check that saved a page and the one before it.
/// Counted at the finest level independent of whether the display compares by line or by word,
/// so a reworded line reads as one change and not two; the items behind each count are the
/// <see cref="DiffPiece"/> stretches grouped by <see cref="DiffOp"/>.
/// </summary>
/// <param name="Changed">Lines or words replaced in place.</param>
/// <param name="Added">Lines or words inserted.</param>
/// <param name="Removed">Lines or words deleted.</param>
public sealed record LineCounts(int Changed, int Added, int Removed)
{
    /// <summary>Whether anything differed at all.</summary>
    public bool Any => Changed + Added + Removed > 0;

    /// <summary>The counts spoken back, e.g. <c>2 lines changed, 1 line added</c>.</summary>
    public override string ToString()
    {
        var parts = new List<string>();
        // The singular form is used only for exactly one; zero counts are left out entirely.
        if (Changed > 0) parts.Add($"{Changed} line{(Changed == 1 ? "" : "s")} changed");
        if (Added > 0) parts.Add($"{Added} line{(Added == 1 ? "" : "s")} added");
        if (Removed > 0) parts.Add($"{Removed} line{(Removed == 1 ? "" : "s")} removed");
        // Reached when all three counts are zero, so the text always says something.
        return parts.Count == 0 ? "The text changed" : string.Join(", ", parts);
    }
}

/// <summary>
/// Two indexed copies of one check's text with each changed stretch lit up — <c>&lt;ins&gt;</c>
/// where it appeared, <c>&lt;del&gt;</c> where it was taken out — plus the same two excerpts
/// <c>AppendRevision</c> stores, so outgoing messages can name the new text and link both versions
/// from one build of the diff.
/// </summary>
/// <param name="OldHtml">The text the page had before, indexed and marked.</param>
/// <param name="NewHtml">The text the page has now, indexed and marked.</param>
/// <param name="OldExcerpt">The before text as messages name it: indexed and truncated like the stored revision.</param>
/// <param name="NewExcerpt">The now text as messages name it: indexed and truncated like the stored revision.</param>
/// <param name="Changes">How many changed stretches were marked up; hard-capped so the page stays cheap to load.</param>
/// <param name="Truncated">Whether stretches were left unmarked because the cap was reached; the page says so
/// rather than suggesting these two texts are all there was to change.</param>
public sealed record DiffView(
    string OldHtml, string NewHtml,
    string OldExcerpt, string NewExcerpt,
    int Changes, bool Truncated);

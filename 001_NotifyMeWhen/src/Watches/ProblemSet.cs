namespace NotifyMeWhen.Watches;

/// <summary>Which of a check's problems are new this run, and whether they've all gone away.</summary>
public sealed class ProblemSet
{
    private HashSet<string> _reported = new(StringComparer.OrdinalIgnoreCase);

    public bool Any => _reported.Count > 0;

    public Change Update(IEnumerable<string> current)
    {
        // Names match without regard to case, so "Disk" and "disk" are the same problem.
        var now = new HashSet<string>(current, StringComparer.OrdinalIgnoreCase);
        var firstTime = now.Where(n => !_reported.Contains(n)).OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
        // AllClear fires only on the run that goes from some problems to none, not on every empty
        // run.
        var cleared = now.Count == 0 && _reported.Count > 0;
        _reported = now;
        return new(firstTime, cleared);
    }

    public sealed record Change(List<string> New, bool AllClear);
}

/*
 * Keeps every watch's detected changes in one locked list, numbering each from a running counter
 * so higher ids are newer, and trims that watch to its newest entries on each add.
 */
using NotifyMeWhen.Monitoring;

namespace NotifyMeWhen.Watches;

/// <summary>In-memory change history for the portable target; see <see cref="IPageChangeHistory"/>.</summary>
public sealed class MemoryPageChangeHistory : IPageChangeHistory
{
    private readonly List<(string WatchId, PageChangeView Change)> _items = new();
    private long _next;

    public void Add(string watchId, DateTimeOffset detectedUtc, string summary, string oldExcerpt, string newExcerpt, int keep)
    {
        lock (_items)
        {
            _items.Add((watchId, new PageChangeView(++_next, detectedUtc, summary, oldExcerpt, newExcerpt)));
            // At least one entry always survives, even when keep is zero or negative; with keep 3
            // and five entries, the two lowest ids are removed.
            var excess = _items.Where(i => i.WatchId == watchId).OrderByDescending(i => i.Change.Id).Skip(Math.Max(1, keep)).ToList();
            foreach (var item in excess) _items.Remove(item);
        }
    }

    public List<PageChangeView> Recent(string watchId, int max)
    {
        lock (_items) return _items.Where(i => i.WatchId == watchId).OrderByDescending(i => i.Change.Id).Take(max).Select(i => i.Change).ToList();
    }

    public int DeleteAll(string watchId)
    {
        lock (_items) return _items.RemoveAll(i => i.WatchId == watchId);
    }
}

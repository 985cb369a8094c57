using System.Security.Cryptography;

namespace NotifyMeWhen.Watches;

/// <summary>SHA-256 of each file. Returns the ones that could be read, so a lock
/// held by another process is skipped instead of failing the whole pass.</summary>
public static class FileHashProbe
{
    /// <summary>
    /// Files over this size (100 MB) are not hashed; the pass throws rather than stamping them as
    /// changed or locked.
    /// </summary>
    private const long MaxFileBytes = 100L * 1024 * 1024;

    public static IReadOnlyList<SnapshotItem> Read(IEnumerable<string> paths)
    {
        var items = new List<SnapshotItem>();

        foreach (var path in paths)
        {
            string hash;
            try
            {
                var info = new FileInfo(path);
                if (!info.Exists)
                {
                    // Deleted between the walk and here. The next pass sees it as
                    // gone; an item stamped as a failure would read as a problem.
                    continue;
                }
                if (info.Length > MaxFileBytes)
                {
                    throw new WatchCheckException($"{path} is bigger than {MaxFileBytes / (1024 * 1024)} MB.");
                }

                // Sharing read, write and delete lets the hash be taken while another process
                // still has the file open for writing.
                using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                hash = Convert.ToHexString(SHA256.HashData(stream));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // A lock or denied access yields an item with an empty hash and Locked set, so the
                // path stays in the snapshot instead of reading as deleted.
                items.Add(new SnapshotItem(path, path, string.Empty, FailureReason: null, Missing: false, Locked: true));
                continue;
            }

            items.Add(new SnapshotItem(path, path, hash, FailureReason: null, Missing: false, Locked: false));
        }

        return items;
    }
}

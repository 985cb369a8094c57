using System.Security.Cryptography;

namespace NotifyMeWhen.Watches;

/// <summary>
/// The set of watched files with a digest of each one's current bytes, for
/// SnapshotRuntime to diff. A file over the cap, or one that couldn't be read,
/// is reported by the cap or the exception name rather than a hash, so turning a
/// file huge or revoking the service's rights to it is itself a change rather
/// than a watch that silently stopped noticing. A file that does not exist
/// reports nothing, which SnapshotRuntime turns into a removed file when the
/// operator asked for that (and a newly appearing file with reportMissing).
/// </summary>
public static class FileHashProbe
{
    /// <summary>
    /// 81,920 bytes keeps the buffer under the 85,000-byte large-object-heap threshold.
    /// </summary>
    private const int BufferSize = 81920;

    public static IReadOnlyList<SnapshotItem> Read(List<string> paths)
    {
        var items = new List<SnapshotItem>();
        foreach (var path in paths)
        {
            var digest = DigestOf(path);
            if (digest is not null)
            {
                // The path serves as both key and name, so a file's identity is its expanded path.
                items.Add(new SnapshotItem(path, path, digest.Value.digest, null, false, digest.Value.multiple));
            }
        }
        return items;
    }

    /// <summary>Null when the file is absent.</summary>
    private static (string digest, bool multiple)? DigestOf(string path)
    {
        try
        {
            using var stream = new FileStream(
                path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete, BufferSize, FileOptions.SequentialScan);
            if (stream.Length > FileHashWatchType.MaxBytes)
            {
                // The length is embedded in the marker, so an oversized file that changes size
                // still reads as changed.
                return ($"too-large-{stream.Length}", false);
            }
            var hash = SHA256.HashData(stream);
            return (Convert.ToHexString(hash).ToLowerInvariant(), false);
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
        {
            // Only a missing file or directory counts as absent; every other failure becomes a
            // reported value.
            return null;
        }
        catch (Exception ex)
        {
            // Only error markers set the second flag; a hash or size marker never does.
            return ($"error-{ex.GetType().Name}", true);
        }
    }
}

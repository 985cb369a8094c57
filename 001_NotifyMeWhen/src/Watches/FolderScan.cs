using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Enumeration;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace NotifyMeWhen.Watches;

/// <summary>The result of scanning one folder for files that point at ransomware.</summary>
public sealed record FolderScan(
  string Folder,
  int FilesSeen,
  int Recent,
  int Ransom,
  List<string> RecentSamples,
  List<string> RansomSamples,
  bool Truncated,
  string? Error = null
);

/// <summary>
///  Counts what ransomware leaves behind in a folder: files that are new or changed, and
///  files that carry a known ransomware extension.
/// </summary>
public static class RansomwareScanner
{
  /// <summary>The most files counted across a whole sweep.</summary>
  public const int MaxTotalFiles = 300000;

  /// <summary>The overall time budget for scanning every folder.</summary>
  public static readonly TimeSpan TotalBudget = TimeSpan.FromSeconds(60);

  /// <summary>Known ransomware file extensions, lowercase with the leading dot.</summary>
  public static readonly string[] BuiltInExtensions =
  [
    ".locked", ".lock", ".crypt", ".crypted", ".crypto", ".encrypted", ".enc",
    ".lockbit", ".ryk", ".ryuk", ".conti", ".akira", ".blackcat", ".alphv",
    ".locky", ".zepto", ".cerber", ".wncry", ".wnry", ".wcry", ".crypz", ".cryp1",
    ".djvu", ".phobos", ".dharma", ".gandcrab", ".krab", ".sodinokibi", ".revil",
    ".darkside", ".babuk", ".babyk", ".clop", ".cl0p", ".makop", ".mallox",
    ".lockfile", ".royal", ".blacksuit", ".bianlian", ".rhysida"
  ];

  private const int MaxSamples = 5;

  /// <summary>
  ///  Walks a folder and counts the recent and ransomware-named files under it. Bounded by
  ///  file count and wall time, and doesn't follow junctions.
  /// </summary>
  /// <param name="folder">The folder to scan.</param>
  /// <param name="cutoffUtc">
  ///  A file counts as Recent when it was created, or changed, at or after this time.
  /// </param>
  /// <param name="ransomExtensions">The lowercase extensions that turn a count red.</param>
  /// <param name="maxFiles">How many files the walk will count before stopping.</param>
  /// <param name="budget">How long the walk will run before stopping.</param>
  /// <param name="ct">Cancellation, checked every 256 files and every 64 folders.</param>
  public static FolderScan Scan(
    string folder,
    DateTime cutoffUtc,
    IReadOnlySet<string> ransomExtensions,
    int maxFiles,
    TimeSpan budget,
    CancellationToken ct
  )
  {
    DirectoryInfo Dir = new(folder);
    if (!Dir.Exists)
      return Failed(folder, $"The folder {folder} doesn't exist.");
    if (Dir.Attributes.HasFlag(FileAttributes.ReparsePoint))
      return Failed(
        folder,
        $"{folder} is a shortcut (junction or symbolic link) to another folder, "
          + "which isn't followed. Choose the real folder."
      );

    // The first enumeration is the one that opens the folder, and permission fails it:
    // a folder that can't be read should be an error on the watch, not a quiet zero.
    try
    {
      using IEnumerator<string> _ = Directory.EnumerateFileSystemEntries(folder).GetEnumerator();
      _.MoveNext();
    }
    catch (UnauthorizedAccessException)
    {
      return Failed(folder, $"No permission to read the folder {folder}.");
    }
    catch (IOException Ex)
    {
      return Failed(folder, $"Can't read the folder {folder}: {WatchText.Clip(Ex.Message, 160)}");
    }

    // The clock starts after the opening probe, so the probe's time isn't charged to the budget.
    Stopwatch Clock = Stopwatch.StartNew();
    bool Truncated = false;
    int Folders = 0;
    EnumerationOptions Options =
      new()
      {
        // Everything beneath the folder at any depth, hidden and system files included
        RecurseSubdirectories = true,
        IgnoreInaccessible = true,
        AttributesToSkip = 0,
        ReturnSpecialDirectories = false,
      };

    // Entries only, as cheap a record as the walk allows: the name and the two times,
    // with no FileInfo per file. The transform and the include predicate are static lambdas.
    EnumerationOptions Plain = Options;
    FileSystemEnumerable<Entry> Entries = new(
      folder,
      static (ref entry) =>
        new Entry(
          entry.FileName.ToString(),
          entry.LastWriteTimeUtc.UtcDateTime,
          entry.CreationTimeUtc.UtcDateTime
        ),
      Plain
    )
    {
      // Files only; directories are still recursed into
      ShouldIncludePredicate = static (ref entry) => !entry.IsDirectory,
      // Junctions and symbolic links aren't followed, and a blown budget stops any
      // further descent
      ShouldRecursePredicate = (ref entry) =>
        !entry.Attributes.HasFlag(FileAttributes.ReparsePoint) && !Guard()
    };

    int Files = 0;
    int Recent = 0;
    int Ransom = 0;
    List<string> RecentSamples = [];
    List<string> RansomSamples = [];

    try
    {
      foreach (Entry Entry in Entries)
      {
        // This check comes before Files++, so Files never exceeds maxFiles. Truncated is only set
        // when a further file exists beyond the limit.
        if (Files >= maxFiles)
        {
          Truncated = true;
          break;
        }
        // Cancellation and the clock are checked every 256 files
        if ((Files & 255) == 0)
        {
          ct.ThrowIfCancellationRequested();
          if (Clock.Elapsed > budget)
          {
            Truncated = true;
            break;
          }
        }
        Files++;

        // Changed, or newly arrived, since the cutoff
        if (Entry.LastWriteUtc >= cutoffUtc || Entry.CreatedUtc >= cutoffUtc)
        {
          Recent++;
          if (RecentSamples.Count < MaxSamples)
            RecentSamples.Add(Entry.Name);
        }

        // The last dot, not the first: 'photo.png.locked' ends in '.locked'
        int Dot = Entry.Name.LastIndexOf('.');
        // A name with no dot is never counted. A trailing dot gives "." as its extension, which
        // matches only if the set holds ".". Lowercasing here relies on the set holding lowercase
        // entries.
        if (Dot >= 0 && ransomExtensions.Contains(Entry.Name[Dot..].ToLowerInvariant()))
        {
          Ransom++;
          if (RansomSamples.Count < MaxSamples)
            RansomSamples.Add(Entry.Name);
        }
      }
    }
    catch (Exception Ex) when (Ex is IOException or UnauthorizedAccessException)
    {
      return Failed(folder, $"Can't read the folder {folder}: {WatchText.Clip(Ex.Message, 160)}");
    }

    return new FolderScan(
      folder,
      Files,
      Recent,
      Ransom,
      RecentSamples,
      RansomSamples,
      Truncated
    );

    // Called from the recurse predicate before each descent. It checks cancellation and the clock
    // on the 1st, 65th, 129th folder and so on, and once Truncated is set it stays set, so every
    // later subdirectory is skipped.
    bool Guard()
    {
      if (Truncated)
        return true;
      if (++Folders % 64 == 1)
      {
        ct.ThrowIfCancellationRequested();
        if (Clock.Elapsed > budget)
          Truncated = true;
      }
      return Truncated;
    }
  }

  /// <summary>
  /// Zero counts and Truncated false. Error is the only sign the scan failed.
  /// </summary>
  private static FolderScan Failed(string folder, string error) =>
    new(folder, 0, 0, 0, [], [], false, error);

  /// <summary>
  ///  A fingerprint of a canary file: its size and last-write time, plus a SHA-256 of the
  ///  contents for files up to a mebibyte. "missing" or "unreadable" when there is none.
  /// </summary>
  public static string CanarySignature(string path)
  {
    try
    {
      FileInfo Info = new(path);
      if (!Info.Exists)
        return "missing";

      // Ticks rather than a formatted time, so a change too small to show when formatted still
      // alters the signature. Example: "4096:638000000000000000:" followed by the hash.
      string Certificate = $"{Info.Length}:{Info.LastWriteTimeUtc.Ticks}";
      // Files up to a mebibyte are hashed too; larger ones keep size and time only
      if (Info.Length <= 1048576)
      {
        using FileStream Stream = new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        Certificate += ":" + Convert.ToHexString(SHA256.HashData(Stream));
      }
      return Certificate;
    }
    catch (Exception Ex) when (Ex is IOException or UnauthorizedAccessException)
    {
      // Covers files that are locked, deleted between the Exists check and the open, or denied.
      // The result is a fixed word that can't collide with a size:ticks signature.
      return "unreadable";
    }
  }

  private readonly record struct Entry(string Name, DateTime LastWriteUtc, DateTime CreatedUtc);
}

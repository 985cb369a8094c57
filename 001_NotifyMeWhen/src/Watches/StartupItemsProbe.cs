using Microsoft.Win32;

namespace NotifyMeWhen.Watches;

/// <summary>
/// Everything registered to run when Windows starts: the Run / RunOnce registry keys and the
/// Startup folders. One item per registry value and one per file - deleting an entry by hand
/// surfaces as one removal, which is the point of the watch. Runs in the service (SYSTEM), so the
/// CurrentUser keys it sees are SYSTEM's own - every other user's profile is reachable at
/// HKEY_USERS and only if their hive is already loaded. Startup FOLDERS are not like that: the
/// machine-wide one sits under ProgramData and every profile's folder is a directory listing away.
/// </summary>
public static class StartupItemsProbe
{
    /// <summary>Machine Run keys, in the two views that differ on 64-bit Windows. Policy keys are
    /// left out.</summary>
    private static readonly string[] RunKeys =
    [
        @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run",
        @"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce",
        @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Run",
    ];

    /// <summary>
    /// Runs as SYSTEM. Machine keys carry no scope, so an unreadable machine key looks like its
    /// entries were removed; only per-user hives are protected by markers.
    /// </summary>
    public static IReadOnlyList<SnapshotItem> Read()
    {
        var items = new List<SnapshotItem>();

        void Run(RegistryKey root, string rootName, string path, string? scope = null)
        {
            // Access denials are swallowed so one locked key doesn't fail the whole scan. Any
            // other exception aborts Read and surfaces as the watch's error.
            try { ReadKey(root, rootName, path, scope, items); }
            catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException) { }
        }

        foreach (var path in RunKeys) Run(Registry.LocalMachine, "HKLM", path);

        // The "_Classes" subkeys are the per-user class registrations, not profiles, so they carry
        // no Run keys.
        foreach (var sid in Registry.Users.GetSubKeyNames().Where(n => !n.EndsWith("_Classes", StringComparison.OrdinalIgnoreCase)))
        {
            // Marker first: even a hive with nothing in it has scanned successfully.
            var scope = $"hku:{sid}";
            // The marker goes in before the keys are read, so a hive whose Run keys are denied
            // still counts as scanned, and its entries would then show as removed.
            items.Add(new SnapshotItem($"hive:{sid}", string.Empty, string.Empty, scope, true));
            Run(Registry.Users, @"HKU\" + sid, $@"{sid}\SOFTWARE\Microsoft\Windows\CurrentVersion\Run", scope);
            Run(Registry.Users, @"HKU\" + sid, $@"{sid}\SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce", scope);
        }

        // The machine-wide folder, then every profile's. Listing C:\Users directly is what reaches
        // a profile whose registry hive isn't loaded - Registry.Users above only gives the ones
        // that are.
        var folders = new List<string> { Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu), @"Programs\Startup") };
        var drive = Environment.GetEnvironmentVariable("SystemDrive");
        // Falls back to C:\ when SystemDrive is unset, e.g. in a stripped-down environment.
        var usersRoot = Path.Combine(string.IsNullOrEmpty(drive) ? @"C:\" : drive + @"\", "Users");
        if (Directory.Exists(usersRoot))
        {
            try
            {
                folders.AddRange(Directory.GetDirectories(usersRoot)
                    .Select(u => Path.Combine(u, @"AppData\Roaming\Microsoft\Windows\Start Menu\Programs\Startup")));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }

        // Startup-folder files carry no scope, so a folder that can't be listed makes its files
        // look removed.
        foreach (var folder in folders.Where(Directory.Exists))
        {
            try
            {
                // desktop.ini is Explorer's folder metadata that sits in the Startup folders, not
                // a program.
                foreach (var file in Directory.GetFiles(folder)
                    .Where(f => !Path.GetFileName(f).Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)))
                    items.Add(new SnapshotItem("file:" + file, Path.GetFileName(file), file));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }

        return items;
    }

    private static void ReadKey(RegistryKey root, string rootName, string path, string? scope, List<SnapshotItem> items)
    {
        using var key = root.OpenSubKey(path);
        // A missing key yields no items, and for a machine key that is the same as every entry
        // removed.
        if (key is null) return; // the key isn't there on this box - nothing to report, that's the normal case
        foreach (var name in key.GetValueNames())
        {
            // Key = hive + key + value, so the same program under different users or keys stays
            // distinct and a rename shows as a removal plus an addition (which is what it is).
            items.Add(new SnapshotItem($"reg:{rootName}\\{path}\\{name}", name,
                Convert.ToString(key.GetValue(name), System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty, scope));
        }
    }
}

using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace NotifyMeWhen.Watches;

/// <summary>
/// The Uninstall registry keys read as the list Settings - Apps shows, from
/// the 64-bit and 32-bit views of the machine hive and from every loaded user
/// hive under HKEY_USERS. A per-user install is reported with its user SID as
/// its scope and is a different item for each user. Every loaded user hive is
/// also reported as an item of its own.
/// </summary>
public static class InstalledSoftwareProbe
{
    private const string Uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

    public static IReadOnlyList<SnapshotItem> Read()
    {
        var items = new Dictionary<string, SnapshotItem>(StringComparer.Ordinal);
        // The 64-bit and 32-bit views are read separately because 32-bit installers register under
        // the redirected view.
        using (var m64 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
        {
            ReadProgramsUnder(m64, "HKLM64", Uninstall, null, items);
        }
        using (var m32 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
        {
            ReadProgramsUnder(m32, "HKLM32", Uninstall, null, items);
        }
        var users = new List<SnapshotItem>();
        // Hives ending in _Classes are per-user class registrations, not user profiles, so they
        // are left out.
        foreach (var hive in Registry.Users.GetSubKeyNames().Where(n => !n.EndsWith("_Classes", StringComparison.OrdinalIgnoreCase)))
        {
            const string scope = "hku:";
            // Each loaded hive is an item with empty name and body. A user's hive appearing or
            // vanishing is therefore seen even when its Uninstall key can't be read.
            users.Add(new SnapshotItem($"hive:{hive}", string.Empty, string.Empty, scope + hive, true, false));
            ReadProgramsUnder(
                Registry.Users, $@"HKU\{hive}", $@"{hive}\{Uninstall}", scope + hive, items);
        }
        // Program items come first, then the hive-presence items.
        return items.Values.Concat(users).ToList();
    }

    /// <param name="scope">
    /// The owning user's hive for an item under HKEY_USERS, null under the
    /// machine hive.
    /// </param>
    private static void ReadProgramsUnder(
        RegistryKey root, string rootName, string path, string? scope,
        Dictionary<string, SnapshotItem> items)
    {
        // Only access denials are absorbed; any other registry error ends the whole read.
        try { ReadProgramsUnderCore(root, rootName, path, scope, items); }
        catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException)
        {
            // An elevation-restricted user hive: detection of a user install's
            // appearance or removal still comes from the hive-presence entry.
        }
    }

    private static void ReadProgramsUnderCore(
        RegistryKey root, string rootName, string path, string? scope,
        Dictionary<string, SnapshotItem> items)
    {
        using var key = root.OpenSubKey(path);
        if (key is null) { return; }
        foreach (var keyName in key.GetSubKeyNames())
        {
            using var product = key.OpenSubKey(keyName);
            // Entries without a non-empty DisplayName are not shown by Settings - Apps, so they
            // are skipped.
            if (product?.GetValue("DisplayName") is not string name || name.Length == 0) { continue; }
            if (product.GetValue("SystemComponent") is int component && component == 1) { continue; }
            // An entry with ParentKeyName belongs to another product, such as a patch, and is not
            // listed on its own.
            if (product.GetValue("ParentKeyName") is not null) { continue; }
            // Update rows: named "Update for"/"Security Update for" or carrying a KB number.
            if (name.StartsWith("Update for ", StringComparison.OrdinalIgnoreCase) ||
                name.StartsWith("Security Update for ", StringComparison.OrdinalIgnoreCase) ||
                Regex.IsMatch(name, @"\bKB\d{6,8}\b", RegexOptions.None, TimeSpan.FromMilliseconds(100)))
            {
                continue;
            }
            var version = Convert.ToString(product.GetValue("DisplayVersion"), System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;
            // The key includes the root name, so one product registered in both views, or under
            // two users, is two separate items.
            items[$"{rootName}\\{keyName}"] = new SnapshotItem($"{rootName}\\{keyName}", name, version, scope, false, false);
        }
    }
}

using System.Text.Json;
using NotifyMeWhen.Monitoring;
using NotifyMeWhen.Security;

namespace NotifyMeWhen.Watches;

/// <summary>
/// Lockouts in Active Directory, and changes to privileged group membership, watched over AD's normal
/// access: a search and a group read, with the Windows identity the service runs under and nothing
/// written to the directory.
/// </summary>
/// <remarks>
/// AD has no change feed a watch can read (replication is between domain controllers;
/// <c>msDS-ReplicationMetaData</c> is an opaque blob), so both modes compare snapshots, with
/// everything already true at the first check quiet: the <see cref="SnapshotRuntime"/>
/// over group memberships, and a stored key set over lockouts.
///
/// Lockouts use the <c>msDS-User-Account-Control-Computed</c> bit <c>LOCKOUT_ACTIVE</c>, which AD
/// recomputes as it reads the account, so a password policy that unlocks accounts after a while
/// (LockoutDuration) is honoured and nothing has to be unlocked by this watch. Each locked-out account
/// is reported once; it is reported again only after it has been unlocked and locked again.
///
/// Group membership is the group's <c>member</c> attribute: direct members only (a user who gained
/// admin rights through a nested group doesn't appear); at most the first
/// <see cref="ActiveDirectoryAccountsRuntime.MaxMembersPerGroup"/> members of a group are compared. An
/// account that moved between OUs counts as removed and added: the membership itself didn't change.
///
/// Privileged = Domain/Enterprise Admins, Administrators, Account Operators, Backup Operators, Server
/// Operators, Schema Admins. Configured groups the domain doesn't have ARE SKIPPED rather than failing:
/// domain-wide groups don't exist in a child domain, and on a domain where the search returns NONE of
/// them the check says so rather than comparing nothing.
/// The first check after this watch appears, and the first one after a group is added to the
/// list, are quiet baselines; a group removed from the list loses its record.
///
/// What the notifications don't include by default: account names (personal data, relayed through
/// SOLMEVIO's email service), and the contents of attributes other than the membership. IncludeNames turns
/// names on.
/// </remarks>
public sealed class ActiveDirectoryAccountsWatchType : IWatchType
{
    /// <summary>Emails when accounts are locked out.</summary>
    public const string ModeLockout = "A user account is locked out";

    /// <summary>Emails when a privileged group's membership changes.</summary>
    public const string ModeGroups = "Membership of a privileged group changed";

    /// <summary>The groups offered in a fresh config: the default group names, one per line.</summary>
    public static readonly string[] DefaultGroups =
    [
        "Domain Admins", "Enterprise Admins", "Schema Admins", "Administrators",
        "Account Operators", "Backup Operators", "Server Operators"
    ];

    /// <summary>The dropdown for the "Email me when" field.</summary>
    public static readonly string[] Modes = [ModeLockout, ModeGroups];

    /// <summary>The watch's type name ("adaccounts"), as used on the API and in the per-type help file.</summary>
    public string Type => "adaccounts";

    /// <summary>The watch types page description for this type.</summary>
    public WatchTypeInfo GetInfo()
    {
        List<WatchField> fields =
        [
            new("Mode", "Email me when", "Choice", ModeLockout, Modes.ToList()),
            new("Groups", "Groups to watch", "MultiLine", string.Join('\n', DefaultGroups),
                Hint: "Only for 'membership of a privileged group changed'. One group name per line, as "
                    + "Windows calls it (the sAMAccountName). Empty means the list shown here. Up to "
                    + "20 groups. A group this domain doesn't have "
                    + "(Enterprise Admins and Schema Admins only exist in the first domain of a forest) "
                    + "is skipped."),
            new("ReportRemoved", "Also tell me when a member is removed from a group", "Bool", "false"),
            new("IncludeNames", "Include the account names in the email", "Bool", "false",
                Hint: "User names are personal data and leave this PC through the SOLMEVIO email relay. Off: the "
                    + "email only says how many."),
            new("DomainController", "Domain controller (optional)", "Text", "",
                Hint: "Leave empty to let Windows pick one. Otherwise a host name such as dc01.contoso.com."),
        ];
        return new WatchTypeInfo(
            Type,
            "Active Directory: account locked out or privileged group changed",
            "Email when a user account in Active Directory gets locked out, or when someone is added to (or "
                + "removed from) a powerful group such as Domain Admins.",
            300,
            60,
            fields,
            "Reads Active Directory with the Windows identity of this service (read-only, nothing is "
                + "changed), so this PC must be joined to the domain and reach a domain controller. Lockouts "
                + "use the 'locked out' state Active Directory itself computes (so password policies that "
                + "unlock accounts after a while are honoured); at most "
                + ActiveDirectoryAccountsRuntime.MaxCandidates + " accounts with a lockout record are examined. "
                + "Each lockout is reported once until the account is unlocked. Group membership compares the "
                + "direct members of each group (nested groups are not expanded; at most "
                + ActiveDirectoryAccountsRuntime.MaxMembersPerGroup + " members per group); an account moved to "
                + "another OU counts as removed and added. Whatever is already locked out, or already a member, "
                + "when the watch starts is not reported. Domain-wide groups are found by their name, so on a "
                + "Windows installed in another language use the local group names.");
    }

    /// <summary>Catches a bad mode, group list or domain controller before the config is saved.</summary>
    public string? Validate(WatchConfig config)
    {
        var settings = new WatchSettings(config);
        if (settings.ChoiceIndex("Mode", Modes) < 0)
        {
            return "Choose what to be emailed about.";
        }

        var dc = settings.Str("DomainController", "");
        // Same host name rule as the runtime, so a config that passes here doesn't fail later on
        // its DC.
        if (dc.Length > 0 && !NotifyMeWhen.Watches.AdText.IsHostName(dc))
        {
            return "The domain controller must be a host name such as dc01.contoso.com "
                + "(letters, digits, hyphens and dots).";
        }

        // Groups are checked only in group mode; a group list left over in lockout mode isn't
        // validated.
        if (settings.ChoiceIndex("Mode", Modes) != 1)
        {
            return null;
        }

        return NotifyMeWhen.Watches.AdText.ParseGroups(
            settings.Str("Groups", ""), DefaultGroups, out _);
    }

    /// <summary>Creates the (Active Directory) runtime for this watch.</summary>
    public IWatchRuntime CreateRuntime(WatchConfig config) => new ActiveDirectoryAccountsRuntime(config);
}

/// <summary>
/// The runtime of a <see cref="ActiveDirectoryAccountsWatchType"/> watch: reads AD over ADSI, as
/// <see cref="AdSearch"/> does, holds at most one check's lockouts or memberships in memory, and keeps
/// three tiny things in the state store: the lockouts a check has already reported, the group names
/// already seen, and (through <see cref="SnapshotRuntime"/>) the last check's memberships. Nothing
/// about a person or a directory is logged.
/// </summary>
public sealed class ActiveDirectoryAccountsRuntime : IWatchRuntime
{
    /// <summary>How many lockout records one check examines, at most.</summary>
    public const int MaxCandidates = 500;

    /// <summary>How many members of one group a check compares, at most.</summary>
    public const int MaxMembersPerGroup = 1000;

    /// <summary>The <c>msDS-User-Account-Control-Computed</c> bit for a locked-out account.</summary>
    public const int LockoutBit = 16;

    /// <summary>The filter asking AD only for people that have a lockout record at all (a lockoutTime
    /// of 0 or none means the account isn't locked out).</summary>
    public const string LockoutFilter = "(&(objectCategory=person)(objectClass=user)(lockoutTime>=1))";

    private const string LockedKey = "adLocked";
    private const string GroupsSeenKey = "adGroupsSeen";
    private const string MemberPrefix = "m:";

    private static readonly string[] LockoutAttributes = ["sAMAccountName", "msDS-User-Account-Control-Computed"];
    private static readonly string[] GroupAttributes = ["sAMAccountName", "member"];

    private readonly AdSearch _search;
    private readonly bool _lockoutMode;
    private readonly bool _reportRemoved;
    private readonly bool _names;
    private readonly string? _dc;
    private readonly string? _configError;
    private readonly SnapshotRuntime _snapshot;
    private readonly List<string> _groups = [];
    private HashSet<string> _foundThisCheck = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<string> _notes = [];

    /// <summary>
    /// Creates an Active Directory runtime over the real directory (or over <paramref name="search"/> in
    /// tests).
    /// </summary>
    public ActiveDirectoryAccountsRuntime(WatchConfig config, AdSearch? search = null)
    {
        var settings = new WatchSettings(config);
        _search = search ?? AdsiDirectory.Search;
        // Index 0 or a missing/unknown choice (-1) both mean lockout mode; Validate stops the
        // unknown case before it is saved.
        _lockoutMode = settings.ChoiceIndex("Mode", ActiveDirectoryAccountsWatchType.Modes) <= 0;
        _reportRemoved = settings.Bool("ReportRemoved", false);
        _names = settings.Bool("IncludeNames", false);
        var dc = settings.Str("DomainController", "");
        if (dc.Length > 0 && !NotifyMeWhen.Watches.AdText.IsHostName(dc))
        {
            // An invalid DC is kept as an error and reported on every check rather than thrown
            // here, so the runtime can always be built.
            _configError = "The domain controller setting isn't a valid host name.";
        }
        else
        {
            _dc = dc.Length > 0 ? dc : null;
        }

        if (!_lockoutMode)
        {
            // ??= keeps a DC error that came first; ParseGroups fills _groups even when a group
            // error makes the check fail.
            _configError ??= NotifyMeWhen.Watches.AdText.ParseGroups(
                settings.Str("Groups", ""), ActiveDirectoryAccountsWatchType.DefaultGroups, out _groups);
            // The snapshot is built only in group mode; in lockout mode it stays null and is never
            // used.
            _snapshot = new SnapshotRuntime(
                ReadGroupItems,
                new SnapshotOptions(
                    "privileged group member", true, _reportRemoved, false,
                    _names, false),
                Report);
        }
    }

    /// <summary>Runs one check in the mode the config chose.</summary>
    public async Task<WatchCheckResult> CheckAsync(
        WatchContext ctx, DateTimeOffset now, CancellationToken ct)
    {
        if (_configError is not null)
        {
            return WatchCheckResult.Error(_configError);
        }

        return _lockoutMode ? await CheckLockoutsAsync(ctx, ct) : await CheckGroupsAsync(ctx, now, ct);
    }

    private async Task<WatchCheckResult> CheckLockoutsAsync(WatchContext ctx, CancellationToken ct)
    {
        AdRows rows;
        try
        {
            // The ADSI search blocks, so it runs on the thread pool; the token stops it only
            // before it starts, not during the read.
            rows = await Task.Run(() => _search(_dc, LockoutFilter, LockoutAttributes, MaxCandidates), ct);
        }
        catch (WatchCheckException ex)
        {
            return WatchCheckResult.Error(ex.Message);
        }
        catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException
                                       or InvalidOperationException or UnauthorizedAccessException
                                       or IOException)
        {
            return WatchCheckResult.Error("Active Directory couldn't be read: " + WatchText.Clip(ex.Message, 200));
        }

        var locked = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var row in rows.Rows)
        {
            // A row without both attributes is skipped, not counted.
            if (row.Length < 2)
            {
                continue;
            }

            var name = AdValue.Text(row[0]);
            if (name.Length > 0 && (AdValue.Int(row[1]) & LockoutBit) != 0)
            {
                // Keyed by a hash of the lowercased name, so the state store holds no account name
                // and a change in case alone doesn't make an old lockout look new.
                locked[SecurityLines.Hash(name.ToLowerInvariant())] = name;
            }
        }

        var known = LoadLocked(ctx);
        if (!ctx.IsTest)
        {
            // The stored set is capped at MaxMembersPerGroup keys even though a check can find up
            // to MaxCandidates (500) locked accounts, so every account found is kept; it is
            // written before the new ones are computed, and a test check never writes it.
            ctx.State.Set(LockedKey, JsonSerializer.Serialize(locked.Keys.Take(MaxMembersPerGroup)));
        }

        var truncated = rows.Truncated ? $" Only the first {MaxCandidates} accounts with a lockout record "
            + "were examined." : string.Empty;
        // No stored set (first check, or unreadable JSON) means this check is the baseline: what
        // is locked now is recorded and not reported.
        if (known is null)
        {
            return WatchCheckResult.Ok(
                $"Watching. {locked.Count} account(s) locked out right now (not reported).{truncated}");
        }

        // An account missing from this check drops out of the stored set, so once it is unlocked
        // and locked again it counts as new.
        var newLocked = locked
            .Where(kv => !known.Contains(kv.Key))
            .Select(kv => kv.Value)
            .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
            .ToList();
        var summary = $"{locked.Count} account(s) locked out right now; {newLocked.Count} new.{truncated}";
        if (newLocked.Count == 0)
        {
            return WatchCheckResult.Ok(summary);
        }

        var details = SecurityLines.Names(
            newLocked, _names,
            SecurityLines.Plural(newLocked.Count, "account", "accounts") + " locked out. Turn on "
                + "'Include the account names' to see which.");
        details.Add($"{locked.Count} locked out in total right now.");
        return WatchCheckResult.Alert(summary, [WatchText.Alert(
            ctx, SecurityLines.Plural(newLocked.Count, "user account was", "user accounts were")
                + " locked out", details)]);
    }

    private static HashSet<string>? LoadLocked(WatchContext ctx)
    {
        var raw = ctx.State.Get(LockedKey);
        if (string.IsNullOrEmpty(raw))
        {
            return null;
        }

        try
        {
            // A stored "null" deserializes to null and counts as no baseline, the same as a
            // missing value.
            return JsonSerializer.Deserialize<List<string>>(raw)?.ToHashSet(StringComparer.Ordinal);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private async Task<WatchCheckResult> CheckGroupsAsync(
        WatchContext ctx, DateTimeOffset now, CancellationToken ct)
    {
        // Reset before the snapshot runs, because ReadGroupItems fills these during that call and
        // Report reads them afterwards.
        _foundThisCheck = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        _notes.Clear();
        var result = await _snapshot.CheckAsync(ctx, now, ct);
        // After an error the seen-groups record is left alone, so a group found for the first time
        // is still baselined on the next check that succeeds.
        if (result.State == "Error")
        {
            return result;
        }

        if (!ctx.IsTest)
        {
            var seen = LoadSeen(ctx);
            // Dropping groups no longer in the list means re-adding one later baselines it again
            // instead of reporting its whole membership.
            seen.IntersectWith(_groups);          // a group no longer watched is forgotten
            // Added only after Report has run, so a group found in this check is still fresh while
            // its members are compared.
            seen.UnionWith(_foundThisCheck);
            ctx.State.Set(GroupsSeenKey, JsonSerializer.Serialize(seen));
        }

        // Notes about skipped or capped groups go after the snapshot's own detail and don't change
        // its state.
        return _notes.Count == 0 ? result : result with
        {
            Detail = result.Detail + ' ' + string.Join(' ', _notes)
        };
    }

    private static HashSet<string> LoadSeen(WatchContext ctx)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            var raw = ctx.State.Get(GroupsSeenKey);
            if (raw is not null && raw.Length > 0)
            {
                seen.UnionWith(JsonSerializer.Deserialize<List<string>>(raw) ?? []);
            }
        }
        catch (JsonException)
        {
        }

        return seen;
    }

    private IReadOnlyList<SnapshotItem> ReadGroupItems()
    {
        // At most 40 rows are asked for; ParseGroups limits the list to 20 names, so every watched
        // group fits in one read.
        var rows = _search(_dc, GroupFilter(_groups), GroupAttributes, 40);
        var items = new List<SnapshotItem>();
        var cappedGroups = new List<string>();
        foreach (var row in rows.Rows)
        {
            if (row.Length < 2)
            {
                continue;
            }

            var group = _groups.FirstOrDefault(g => string.Equals(g, AdValue.Text(row[0]), StringComparison.OrdinalIgnoreCase));
            // A group already taken from an earlier row of this check is skipped, so a duplicate
            // row can't add its members twice.
            if (group is null || !_foundThisCheck.Add(group))
            {
                continue;
            }

            // One parent item per found group, so the snapshot knows the group existed even with
            // no members; its key can't collide with a member key, which starts with MemberPrefix.
            var groupId = "grp:" + group.ToLowerInvariant();
            items.Add(new SnapshotItem(groupId, string.Empty, string.Empty, groupId, true, false));
            // Member DNs are compared case-insensitively: two spellings of one DN count once. With
            // 1500 distinct members only the first 1000 are kept and the group is named in a note.
            var members = AdValue.Strings(row[1]).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (members.Count > MaxMembersPerGroup)
            {
                members = members.Take(MaxMembersPerGroup).ToList();
                cappedGroups.Add(group);
            }

            foreach (var member in members)
            {
                items.Add(new SnapshotItem(
                    MemberPrefix + group.ToLowerInvariant() + "|" + member.ToLowerInvariant(),
                    WatchText.Clip(AdText.CommonName(member), 160), group, groupId, false, false));
            }
        }

        var missing = _groups.Where(g => !_foundThisCheck.Contains(g)).ToList();
        // When not one group is found, the check fails instead of baselining an empty snapshot
        // that would later report every member as new.
        if (_foundThisCheck.Count == 0)
        {
            throw new WatchCheckException(_groups.Count == 1
                ? "The group could not be found in this domain, so nothing is being watched."
                : $"None of the {_groups.Count} groups could be found in this domain, so nothing is being "
                    + "watched.");
        }

        if (missing.Count > 0)
        {
            // The note names at most five missing groups, each clipped to 40 characters, so a long
            // list can't swamp the result.
            _notes.Add("Not found in this domain (skipped): "
                + string.Join(", ", missing.Take(5).Select(m => WatchText.Clip(m, 40)))
                + (missing.Count > 5 ? ", ..." : string.Empty) + ".");
        }

        if (cappedGroups.Count > 0)
        {
            _notes.Add($"Only the first {MaxMembersPerGroup} members of "
                + $"{string.Join(", ", cappedGroups.Take(5))} are compared.");
        }

        return items;
    }

    /// <summary>Builds the group read's filter: OR'ed sAMAccountNames, each attribute-escaped.</summary>
    public static string GroupFilter(IEnumerable<string> groups) => "(&(objectCategory=group)(|"
        + string.Concat(groups.Select(g => "(sAMAccountName=" + AdText.EscapeFilter(g) + ")")) + "))";

    private List<WatchEvent> Report(WatchContext ctx, SnapshotDiff diff)
    {
        // A group found for the first time quietly baselines its members instead of reporting them.
        var fresh = _foundThisCheck.Except(LoadSeen(ctx), StringComparer.OrdinalIgnoreCase).ToHashSet(
            StringComparer.OrdinalIgnoreCase);
        var events = new List<WatchEvent>();
        var members = diff.Added.Where(e => e.Key.StartsWith(MemberPrefix, StringComparison.Ordinal))
            .Where(e => !fresh.Contains(e.Detail)).ToList();
        if (members.Count > 0)
        {
            events.Add(GroupEvent(ctx, members, "added to", "added",
                "Turn on 'Include the account names' to see who."));
        }

        if (_reportRemoved)
        {
            // Removals are looked at only when ReportRemoved is on; a fresh group's removals stay
            // quiet as well.
            var removed = diff.Removed.Where(e => e.Key.StartsWith(MemberPrefix, StringComparison.Ordinal))
                .Where(e => !fresh.Contains(e.Detail)).ToList();
            if (removed.Count > 0)
            {
                events.Add(GroupEvent(ctx, removed, "removed from", "removed",
                    "Turn on 'Include the account names' to see who."));
            }
        }

        return events;
    }

    private WatchEvent GroupEvent(
        WatchContext ctx, List<SnapshotEntry> entries, string preposition, string verb, string namesHint)
    {
        // Grouped case-insensitively so one group counts once whatever case the directory
        // returned.
        var byGroup = entries.GroupBy(e => e.Detail, StringComparer.OrdinalIgnoreCase)
            .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase).ToList();
        var summary = byGroup.Count == 1
            ? $"{SecurityLines.Plural(entries.Count, "account was", "accounts were")} {preposition} the group "
                + WatchText.Clip(byGroup[0].Key, 60)
            : SecurityLines.Plural(entries.Count, "account was", "accounts were") + " " + preposition
                + " privileged groups";
        var details = new List<string>();
        foreach (var group in byGroup)
        {
            var members = group.Select(e => e.Label).ToList();
            // With names on, each group lists up to 10 names of at most 80 characters; with names
            // off, only the count, so no account name is put in the email.
            details.Add(_names
                ? group.Key + ": "
                    + string.Join("; ", WatchText.Capped(members.Select(n => WatchText.Clip(n, 80)).ToList(), 10))
                : $"{group.Key}: {members.Count} {verb}");
        }

        if (!_names)
        {
            details.Add(namesHint);
        }

        return WatchText.Alert(ctx, summary, details);
    }
}

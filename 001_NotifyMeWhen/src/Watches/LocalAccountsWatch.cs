using NotifyMeWhen.Monitoring;

namespace NotifyMeWhen.Watches;

// "Local administrators / user accounts changed". A new local account, an
// admin added, an account enabled, an admin removed. That is the shape of most
// post-intrusion persistence, so it is worth watching. No built-in alert does
// this and it needs nothing an application log would provide.
public sealed class LocalAccountsWatchType : IWatchType
{
    public string Type => "localaccounts";

    public WatchTypeInfo GetInfo()
    {
        const string type = "localaccounts";
        const string name = "Local administrators / user accounts changed";
        const string about = "Email when someone is added to the local Administrators group, a new local user account appears, or a disabled account is switched on.";
        const int interval = 300, cooldown = 30;

        var fields = new List<WatchField>
        {
            new("ReportRemoved", "Also tell me when an account is removed or leaves Administrators", "Bool", "false"),
            new("IncludeDetails", "Include the account names in the email", "Bool", "false",
                Hint: "Account names are personal data and leave this PC through the SOLMEVIO email relay. Off: the email only says how many, and which kind of change."),
        };

        return new WatchTypeInfo(type, name, about, interval, WatchTypeInfo.MinimumIntervalSeconds, fields, DefaultCooldownMinutes: cooldown, Notice:
            "Reads the members of the local Administrators group and the local user accounts of this PC (not the domain). " +
            "Someone added to Administrators is the most important alert. Accounts already there when the watch starts are not reported.");
    }

    public string? Validate(WatchConfig config) => null;

    public IWatchRuntime CreateRuntime(WatchConfig config) => Create(config, null);

    public IWatchRuntime Create(WatchConfig config, Func<IReadOnlyList<SnapshotItem>>? read)
    {
        var cfg = new WatchSettings(config);
        // Both settings default to off, matching the defaults offered in GetInfo.
        var removed = cfg.Bool("ReportRemoved", false);
        var names = cfg.Bool("IncludeDetails", false);

        // A test can pass its own read function instead of the Win32 probe. The same options and
        // report callback are used either way.
        return new SnapshotRuntime(read ?? LocalAccountsProbe.Read,
            new SnapshotOptions("local account", ReportAdded: true,
                ReportRemoved: removed, ReportChanged: true, ShowLabels: names, ShowDetails: names),
            (ctx, d) => LocalAccountsProbe.Report(ctx, d, removed, names));
    }
}

// What to alert on, kept apart from the fetching so it can be tested without
// being an administrator or owning the machine.
public static class LocalAccountsProbe
{
    // An administrators group member's key is its SID; a user's key is its RID.
    // The prefixes keep the two kinds of key apart.
    public const string AdminPrefix = "admin:";
    public const string UserPrefix = "user:";

    // A single call is bounded anyway; this stops a runaway on a fake or a fault.
    private const int MaxEntries = 10_000;

    // ---- the Win32 surface

    [System.Runtime.InteropServices.DllImport("netapi32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern int NetLocalGroupGetMembers(string? server, string group, int level,
        out nint buffer, int preferredMax, out int read, out int total, ref nint resume);

    [System.Runtime.InteropServices.DllImport("netapi32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern int NetUserEnum(string? server, int level, int filter,
        out nint buffer, int preferredMax, out int read, out int total, ref int resume);

    [System.Runtime.InteropServices.DllImport("netapi32.dll")]
    private static extern int NetApiBufferFree(nint buffer);

    // ERROR_MORE_DATA: the call returned a page and there are more.
    private const int ErrorMoreData = 234;

    // Level 2: each group member comes with its SID as well as its name.
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private struct LocalGroupMemberInfo2
    {
        public nint Sid;
        public int SidUsage;
        public nint DomainAndName;
    }

    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private struct UserInfo20
    {
        public nint Name;
        public nint FullName;
        public nint Comment;
        public uint Flags;   // UF_ACCOUNTDISABLE, UF_DONT_EXPIRE_PASSWD, ...
        public uint UserId;  // the RID
    }

    // ---- reading

    public static IReadOnlyList<SnapshotItem> Read() =>
        Summarize(ReadAdministrators(), ReadUsers());

    // A user's detail carries whether it is enabled, so switching an account on
    // or off shows as a change of that entry.
    public static IReadOnlyList<SnapshotItem> Summarize(
        IEnumerable<LocalMember> admins, IEnumerable<LocalUser> users)
    {
        // The keys are compared ordinally, so a SID or RID string is only ever merged with an
        // identical string.
        var by = new Dictionary<string, SnapshotItem>(StringComparer.Ordinal);

        // A member listed more than once collapses to one entry per SID, so it
        // never shows as a phantom add/remove flip.
        foreach (var m in admins)
        {
            by[AdminPrefix + m.Sid] = new(AdminPrefix + m.Sid, m.Name, string.Empty);
        }
        // Keying users by RID keeps a renamed account as the same entry. Only the enabled/disabled
        // detail, not the name, makes it a change.
        foreach (var u in users)
        {
            by[UserPrefix + u.Rid.ToString(System.Globalization.CultureInfo.InvariantCulture)] =
                new(UserPrefix + u.Rid.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    u.Name, u.Disabled ? "disabled" : "enabled");
        }

        // The order follows the dictionary, not the API. Callers should match entries by key, not
        // by position.
        return by.Values.ToList();
    }

    public static List<WatchEvent> Report(WatchContext ctx, SnapshotDiff d, bool reportRemoved, bool names)
    {
        var events = new List<WatchEvent>();

        // Added into the Administrators group: the most important alert here.
        var addedAdmins = d.Added.Where(e => e.Key.StartsWith(AdminPrefix, StringComparison.Ordinal))
                                 .Select(e => e.Label).ToList();
        if (addedAdmins.Count > 0)
        {
            events.Add(WatchText.Alert(ctx,
                addedAdmins.Count == 1 ? "someone was added to the local Administrators group"
                                       : $"{addedAdmins.Count} accounts were added to the local Administrators group",
                SecurityLines.Names(addedAdmins, names,
                    SecurityLines.Plural(addedAdmins.Count, "account", "accounts") + " added to Administrators. Turn on 'Include the account names' to see which.")));
        }

        var addedUsers = d.Added.Where(e => e.Key.StartsWith(UserPrefix, StringComparison.Ordinal))
                                .Select(e => e.Label).ToList();
        if (addedUsers.Count > 0)
        {
            events.Add(WatchText.Alert(ctx,
                SecurityLines.Plural(addedUsers.Count, "new local user account", "new local user accounts") ?? "",
                SecurityLines.Names(addedUsers, names,
                    SecurityLines.Plural(addedUsers.Count, "account", "accounts") + " created. Turn on 'Include the account names' to see which.")));
        }

        // A disabled account switched on (re-enabled): also a real persistence
        // signal, and not a rename, so call it out.
        var enabled = d.Changed.Where(c => c.Current.Key.StartsWith(UserPrefix, StringComparison.Ordinal)
                                         && c.Previous.Detail == "disabled"
                                         && c.Current.Detail == "enabled")
                               .Select(c => c.Current.Label).ToList();
        if (enabled.Count > 0)
        {
            events.Add(WatchText.Alert(ctx,
                SecurityLines.Plural(enabled.Count, "local account was", "local accounts were") + " switched on (enabled)",
                SecurityLines.Names(enabled, names,
                    SecurityLines.Plural(enabled.Count, "account", "accounts") + " enabled. Turn on 'Include the account names' to see which.")));
        }

        // Removals are checked only when asked for. Additions and re-enables are always reported.
        if (reportRemoved)
        {
            var removedAdmins = d.Removed.Where(e => e.Key.StartsWith(AdminPrefix, StringComparison.Ordinal))
                                         .Select(e => e.Label).ToList();
            if (removedAdmins.Count > 0)
            {
                events.Add(WatchText.Alert(ctx,
                    SecurityLines.Plural(removedAdmins.Count, "account", "accounts") + " left the local Administrators group",
                    SecurityLines.Names(removedAdmins, names, "Turn on 'Include the account names' to see which.")));
            }

            var removedUsers = d.Removed.Where(e => e.Key.StartsWith(UserPrefix, StringComparison.Ordinal))
                                        .Select(e => e.Label).ToList();
            if (removedUsers.Count > 0)
            {
                events.Add(WatchText.Alert(ctx,
                    SecurityLines.Plural(removedUsers.Count, "local user account", "local user accounts") + " removed",
                    SecurityLines.Names(removedUsers, names, "Turn on 'Include the account names' to see which.")));
            }
        }

        return events;
    }

    // The one error we can always prevent ourselves is asking without being an
    // administrator - say so plainly rather than "error 5".
    private static WatchCheckException Fail(int code, string what) => new(
        code == 5
            ? "Windows refused to list " + what + ": this needs administrator rights."
            : $"Windows couldn't list {what} (error {code}).");

    // The Administrators group's name is localised, so resolve the well-known SID.
    private static string AdministratorsGroupName()
    {
        try
        {
            var sid = new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid, null);
            // Translate needs the local account lookup. On a system where it cannot map the SID,
            // the English name is used instead.
            var n = sid.Translate(typeof(System.Security.Principal.NTAccount)).Value;
            var slash = n.LastIndexOf('\\');
            // Translate returns "DOMAIN\Name", but NetLocalGroupGetMembers wants just the group
            // name, so the part after the last backslash is kept.
            return slash >= 0 ? n[(slash + 1)..] : n;
        }
        catch (System.Security.Principal.IdentityNotMappedException)
        {
            return "Administrators";
        }
    }

    // The members of the local Administrators group, keyed by SID; a member
    // without a name is shown by its SID.
    public sealed record LocalMember(string Sid, string Name);

    private static List<LocalMember> ReadAdministrators()
    {
        var group = AdministratorsGroupName();
        var members = new List<LocalMember>();
        nint resume = nint.Zero;
        var structSz = System.Runtime.InteropServices.Marshal.SizeOf<LocalGroupMemberInfo2>();

        // The pass cap bounds the loop even if the API keeps answering ERROR_MORE_DATA.
        for (var pass = 0; pass < 50; pass++)
        {
            // A preferred maximum of -1 asks for everything in one buffer. The resume handle is
            // still carried across passes so that an ERROR_MORE_DATA page picks up where the last
            // one stopped.
            var rc = NetLocalGroupGetMembers(null, group, 2, out var buf, -1, out var read, out _, ref resume);
            try
            {
                // The finally block below still frees buf when this throws, so a failed page does
                // not leak the API buffer.
                if (rc != 0 && rc != ErrorMoreData) throw Fail(rc, "the Administrators group");
                // Once MaxEntries members are held, later entries in this and further pages are
                // skipped. The pages are still freed.
                for (var i = 0; i < read && members.Count < MaxEntries; i++)
                {
                    // Each entry sits structSz bytes after the previous one. With a 64-bit pointer
                    // the level-2 struct is 24 bytes (8 for Sid, 4 for SidUsage plus 4 of padding,
                    // 8 for the name), so entry 3 starts at buf + 72.
                    var info = System.Runtime.InteropServices.Marshal.PtrToStructure<LocalGroupMemberInfo2>(buf + (i * structSz));
                    // A member without a SID has no stable key, so it is dropped rather than keyed
                    // on a name that can change.
                    if (info.Sid == nint.Zero) continue;
                    var sid = new System.Security.Principal.SecurityIdentifier(info.Sid).Value;
                    var raw = System.Runtime.InteropServices.Marshal.PtrToStringUni(info.DomainAndName);
                    // An empty or missing name falls back to the SID string, so the label is never
                    // blank.
                    members.Add(new(sid, raw is { Length: > 0 } ? raw : sid));
                }
            }
            finally { if (buf != nint.Zero) NetApiBufferFree(buf); }
            // Only a clean 0 ends the loop. ERROR_MORE_DATA goes round again, and after 50 passes
            // whatever has been read so far is returned.
            if (rc == 0) break;
        }
        return members;
    }

    // The local (machine) accounts, normal user accounts only.
    public sealed record LocalUser(uint Rid, string Name, bool Disabled);

    private static List<LocalUser> ReadUsers()
    {
        var users = new List<LocalUser>();
        var resume = 0;
        var structSz = System.Runtime.InteropServices.Marshal.SizeOf<UserInfo20>();

        for (var pass = 0; pass < 50; pass++)
        {
            // FILTER_NORMAL_ACCOUNT
            var rc = NetUserEnum(null, 20, 0x0002, out var buf, -1, out var read, out _, ref resume);
            try
            {
                if (rc != 0 && rc != ErrorMoreData) throw Fail(rc, "the local user accounts");
                // The same cap and paging rules as for the Administrators group apply here.
                for (var i = 0; i < read && users.Count < MaxEntries; i++)
                {
                    var info = System.Runtime.InteropServices.Marshal.PtrToStructure<UserInfo20>(buf + (i * structSz));
                    var name = System.Runtime.InteropServices.Marshal.PtrToStringUni(info.Name);
                    // An entry without a name is skipped, so every user in the snapshot has a
                    // label.
                    if (name is not { Length: > 0 }) continue;
                    // UF_ACCOUNTDISABLE
                    users.Add(new LocalUser(info.UserId, name, (info.Flags & 0x0002u) != 0));
                }
            }
            finally { if (buf != nint.Zero) NetApiBufferFree(buf); }
            if (rc == 0) break;
        }
        return users;
    }
}

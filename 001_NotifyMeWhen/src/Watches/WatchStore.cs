using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using NotifyMeWhen.Monitoring;
using Serilog;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace NotifyMeWhen.Watches
{
    /// <summary>
    /// The watch configurations and their state, stored in the service's shared SQLite database
    /// (Monitors.db3).
    /// </summary>
    public static class WatchStore
    {
        /// <summary>
        /// This is changed only through Interlocked and read through Volatile, so a change is seen
        /// across threads without a lock.
        /// </summary>
        private static int _changeCounter;

        /// <summary>Bumped after every write, so others can tell that the watches changed.</summary>
        public static int ChangeCounter => Volatile.Read(ref _changeCounter);

        /// <summary>
        /// The path is joined with a backslash, so LocalDatabasePath should not end with one.
        /// </summary>
        private static string ConnectionString => $"Data Source={Path.Combine(Settings.x.LocalDatabasePath, "Monitors.db3")}";

        public static void EnsureTablesCreated()
        {
            // SQLite creates the database file when it is missing, but not its folder.
            Directory.CreateDirectory(Settings.x.LocalDatabasePath);
            using (var con = new SqliteConnection(ConnectionString))
            {
                con.Open();
                using (var cmd = con.CreateCommand())
                {
                    cmd.CommandText = @"CREATE TABLE IF NOT EXISTS Watches (
    Id             TEXT PRIMARY KEY,
    Type           TEXT NOT NULL,
    Name           TEXT NOT NULL,
    Enabled        INTEGER NOT NULL,
    CheckSeconds   INTEGER NOT NULL,
    RecipientsJson TEXT NOT NULL,
    SettingsJson   TEXT NOT NULL,
    CreatedUtc     TEXT NOT NULL
);
CREATE TABLE IF NOT EXISTS WatchState (
    WatchId TEXT NOT NULL,
    Key     TEXT NOT NULL,
    Value   TEXT NOT NULL,
    PRIMARY KEY (WatchId, Key)
);";
                    cmd.ExecuteNonQuery();
                    //also the report run log, if not yet there.
                    new SqliteReportRunLog(() => ConnectionString).EnsureTableCreated();
                    //also the delivery settings.
                    new DeliverySettingsStore(() => ConnectionString).EnsureTableCreated();
                    new SqlitePageChangeHistory(() => ConnectionString).EnsureTableCreated();
                }
            }
        }

        public static async Task<List<WatchConfig>> GetAllAsync()
        {
            using var conn = new SqliteConnection(ConnectionString);
            await conn.OpenAsync();
            using var cmd = conn.CreateCommand();
            // NOCASE keeps "alpha" and "Beta" in alphabetical order, where a plain sort would put
            // uppercase names first.
            cmd.CommandText = "SELECT Id, Type, Name, Enabled, CheckSeconds, RecipientsJson, SettingsJson FROM Watches ORDER BY Name COLLATE NOCASE;";
            var results = new List<WatchConfig>();
            using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                results.Add(Upgraded(new WatchConfig
                {
                    Id = reader.GetString(0),
                    Type = reader.GetString(1),
                    Name = reader.GetString(2),
                    Enabled = reader.GetInt32(3) != 0,
                    CheckSeconds = reader.GetInt32(4),
                    Recipients = JsonConvert.DeserializeObject<List<string>>(reader.GetString(5)) ?? new List<string>(),
                    Settings = JsonConvert.DeserializeObject<Dictionary<string, string>>(reader.GetString(6)) ?? new Dictionary<string, string>(),
                }));
            }
            return results;
        }

        /// <summary>
        /// Lets the watch type fix what an older build stored.
        /// </summary>
        public static WatchConfig Upgraded(WatchConfig config)
        {
            // A type that isn't registered, or that doesn't implement the upgrade, is returned
            // unchanged.
            return WatchTypeRegistry.Find(config.Type) is IUpgradesStoredSettings upgrade ? upgrade.Upgrade(config) : config;
        }

        public static async Task<WatchConfig> GetAsync(string id)
        {
            var all = await GetAllAsync();
            // This loads and upgrades every watch to find one. An unknown id gives null.
            return all.FirstOrDefault(w => w.Id == id);
        }

        /// <summary>Inserts or replaces a watch configuration. The persisted state of an existing watch is cleared.</summary>
        public static async Task UpsertAsync(WatchConfig config, WatchTypeInfo info)
        {
            //a masked secret means "leave it as it is" - so keep what we have.
            var existing = await GetAsync(config.Id);

            //and secrets go into the database protected, not in clear.
            var settings = new Dictionary<string, string>(config.Settings, System.StringComparer.Ordinal);
            foreach (var field in info.Fields.Where(f => f.Kind == "Password"))
            {
                settings.TryGetValue(field.Key, out var value);
                // A masked value means the admin left the secret untouched, so the stored value is
                // kept as it is. It is already protected, so it is not protected a second time.
                // With no saved watch, or no saved value for the field, it becomes an empty
                // string.
                if (value == "********")
                    settings[field.Key] = existing != null && existing.Settings.TryGetValue(field.Key, out var kept) ? kept : string.Empty;
                else
                    settings[field.Key] = SecretProtector.Protect(value ?? string.Empty);
            }

            using var conn = new SqliteConnection(ConnectionString);
            await conn.OpenAsync();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"INSERT INTO Watches (Id, Type, Name, Enabled, CheckSeconds, RecipientsJson, SettingsJson, CreatedUtc)
VALUES ($id, $type, $name, $enabled, $check, $recipients, $settings, $created)
ON CONFLICT(Id) DO UPDATE SET
    Type = excluded.Type, Name = excluded.Name, Enabled = excluded.Enabled,
    CheckSeconds = excluded.CheckSeconds, RecipientsJson = excluded.RecipientsJson,
    SettingsJson = excluded.SettingsJson;";
            cmd.Parameters.AddWithValue("$id", config.Id);
            cmd.Parameters.AddWithValue("$type", config.Type);
            cmd.Parameters.AddWithValue("$name", config.Name);
            cmd.Parameters.AddWithValue("$enabled", config.Enabled ? 1 : 0);
            cmd.Parameters.AddWithValue("$check", config.CheckSeconds);
            cmd.Parameters.AddWithValue("$recipients", JsonConvert.SerializeObject(config.Recipients));
            cmd.Parameters.AddWithValue("$settings", JsonConvert.SerializeObject(settings));
            // The conflict branch doesn't set CreatedUtc, so a watch keeps the creation time of
            // its first save.
            cmd.Parameters.AddWithValue("$created", System.DateTime.UtcNow.ToString("O"));
            await cmd.ExecuteNonQueryAsync();

            // The state is cleared only after the new config is written, and only for a watch that
            // existed before. A brand-new watch has no state to drop.
            if (existing != null)  //a changed config may invalidate stored results
                ClearState(config.Id);
            // The counter goes up only after every write has finished, so a reader that sees the
            // new value also sees the new row.
            Interlocked.Increment(ref _changeCounter);
        }

        public static async Task<bool> DeleteAsync(string id)
        {
            using var conn = new SqliteConnection(ConnectionString);
            await conn.OpenAsync();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "DELETE FROM Watches WHERE Id = $id;";
            cmd.Parameters.AddWithValue("$id", id);
            // This is captured before the cleanup. The cleanup runs even when no row matched,
            // which also removes leftovers of a watch deleted earlier.
            var affected = await cmd.ExecuteNonQueryAsync() > 0;
            ClearState(id);
            //the kept reports go with the watch they belong to.
            try
            {
                // Each cleanup is tried on its own, so a failure in one still lets the other run.
                ReportRunCleanup.DeleteForWatch(id, new SqliteReportRunLog(() => ConnectionString));
            }
            catch (SqliteException ex)
            {
                //a failed cleanup must not undo deleting the watch itself.
                Log.Warning(ex, "Could not remove the report run log of watch {Id}", id);
            }
            //and so does the history of how its page looked.
            try
            {
                new SqlitePageChangeHistory(() => ConnectionString).DeleteAll(id);
            }
            catch (SqliteException ex)
            {
                Log.Warning(ex, "Could not remove the page change history of watch {Id}", id);
            }
            Interlocked.Increment(ref _changeCounter);
            return affected;
        }

        /// <summary>
        /// A watch that was saved with a masked secret while its destination (the URL, the account or the server) was changed must not quietly send
        /// the stored secret to the new destination. Returns an explanation when that's the case, otherwise null.
        /// </summary>
        public static async Task<string> SecretReuseErrorAsync(WatchConfig posted, WatchTypeInfo info)
        {
            //a masked secret means "keep it", which is only legitimate while the destination it was saved for is unchanged.
            var masked = info.Fields.Where(f => f.Kind == "Password" && posted.Settings.GetValueOrDefault(f.Key) == "********").ToList();
            // Without a masked secret, nothing stored is reused, so any destination change is
            // allowed.
            if (masked.Count == 0)
                return null;

            //a new watch has nothing to keep.
            var existing = await GetAsync(posted.Id);
            if (existing == null)
                return null;

            //the destination fields are the ones that say where the secret goes.
            foreach (var key in SecretDestinationKeys.Where(k => info.Fields.Any(f => f.Key == k)))
            {
                // A missing key and an empty value count as equal. The comparison is
                // case-sensitive, so "Host" changed from "a.example" to "A.example" is also
                // refused.
                if (!string.Equals(posted.Settings.GetValueOrDefault(key) ?? string.Empty, existing.Settings.GetValueOrDefault(key) ?? string.Empty,
                    System.StringComparison.Ordinal))
                    return $"'{info.Fields.First(f => f.Key == key).Label}' was changed, so the saved {masked[0].Label.ToLowerInvariant()} can't be reused: type it again.";
            }

            return null;
        }

        /// <summary>What goes back to the admin console - secrets never leave the service.</summary>
        public static WatchConfig ForDisplay(WatchConfig config, WatchTypeInfo info)
        {
            var settings = new Dictionary<string, string>(config.Settings, System.StringComparer.Ordinal);
            foreach (var field in info.Fields.Where(f => f.Kind == "Password"))
            {
                // An empty or missing secret is left empty, so the console can tell "not set"
                // apart from "set".
                if (settings.TryGetValue(field.Key, out var value) && !string.IsNullOrEmpty(value))
                    settings[field.Key] = "********";
            }
            // The copy made above leaves the caller's dictionary untouched. Only the returned
            // record carries the mask.
            return config with { Settings = settings };
        }

        /// <summary>What a runner gets, with secrets in clear again.</summary>
        public static WatchConfig ForRuntime(WatchConfig config, WatchTypeInfo info)
        {
            var settings = new Dictionary<string, string>(config.Settings, System.StringComparer.Ordinal);
            foreach (var field in info.Fields.Where(f => f.Kind == "Password"))
            {
                // Only fields present in the settings are unprotected. A missing password field
                // stays missing, not empty.
                if (settings.TryGetValue(field.Key, out var value))
                    settings[field.Key] = SecretProtector.Unprotect(value);
            }
            return config with { Settings = settings };
        }

        /// <summary>The fields that say where a secret goes (a host, account, URL...); when one of them was changed,
        /// a masked secret is not reused.
        /// </summary>
        private static readonly string[] SecretDestinationKeys = { "Url", "UserName", "TenantId", "ClientId", "Mailbox", "Organization", "Project",
                                                                   "Host", "Server", "Repo", "AppId", "Repository", "AllowOtherHost" };

        private static void ClearState(string watchId)
        {
            using var con = new SqliteConnection(ConnectionString);
            con.Open();
            using var cmd = con.CreateCommand();
            cmd.CommandText = "DELETE FROM WatchState WHERE WatchId = $id;";
            cmd.Parameters.AddWithValue("$id", watchId);
            // This is a separate connection, so clearing isn't atomic with the watch write. A
            // failure here comes after the config is already saved.
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>The service-side <see cref="IWatchStateStore"/>, scoped to one watch, in the shared database.</summary>
    public sealed class SqliteWatchStateStore : IWatchStateStore
    {
        private readonly string _watchId;

        public SqliteWatchStateStore(string watchId)
        {
            _watchId = watchId;
        }

        /// <summary>
        /// This must name the same file as WatchStore, or the state would be read from one database
        /// and cleared in another.
        /// </summary>
        private static string ConnectionString => $"Data Source={Path.Combine(Settings.x.LocalDatabasePath, "Monitors.db3")}";

        public string Get(string key)
        {
            using var con = new SqliteConnection(ConnectionString);
            con.Open();
            using var cmd = con.CreateCommand();
            cmd.CommandText = "SELECT Value FROM WatchState WHERE WatchId = $id AND Key = $key;";
            cmd.Parameters.AddWithValue("$id", _watchId);
            cmd.Parameters.AddWithValue("$key", key);
            // With no row, the scalar is null and so is the result. The same holds for the memory
            // store's Get.
            return cmd.ExecuteScalar() as string;
        }

        public void Set(string key, string value)
        {
            using var con = new SqliteConnection(ConnectionString);
            con.Open();
            using var cmd = con.CreateCommand();
            cmd.CommandText = @"INSERT INTO WatchState (WatchId, Key, Value) VALUES ($id, $key, $value)
ON CONFLICT(WatchId, Key) DO UPDATE SET Value = excluded.Value;";
            cmd.Parameters.AddWithValue("$id", _watchId);
            cmd.Parameters.AddWithValue("$key", key);
            cmd.Parameters.AddWithValue("$value", value);
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>In-memory state store.</summary>
    public sealed class MemoryWatchStateStore : IWatchStateStore
    {
        private readonly Dictionary<string, string> _values = new Dictionary<string, string>();

        public string Get(string key) => _values.TryGetValue(key, out var value) ? value : null;
        public void Set(string key, string value) => _values[key] = value;
    }
}

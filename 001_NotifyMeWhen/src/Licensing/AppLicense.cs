using Serilog;
using SOLMEVIO.Tools;

namespace NotifyMeWhen.Licensing;

/// <summary>
/// Licensing surface of the service: every check, read and purchase flow goes through the
/// shared <see cref="AppLicenseCore"/>, which holds the product code and the pinned verification key.
/// </summary>
public static class AppLicense
{
	/// <summary>The product key used by the licensing core.</summary>
	public const string ProductKey = "NotifyMeWhen";
	/// <summary>Revalidation cadence for <see cref="MonitoringAllowed"/>' cached flag.</summary>
	private static readonly TimeSpan LocalRefreshInterval = TimeSpan.FromMinutes(5);
	/// <summary>How often the allow-flag's self-heal may try again to obtain a license while locked.</summary>
	private static readonly TimeSpan EnsureRetryInterval = TimeSpan.FromMinutes(15);
	/// <summary>
	/// 1 while a background license retry is in flight, 0 otherwise; set by CompareExchange so at
	/// most one retry runs at a time.
	/// </summary>
	private static int _ensureRunning;
	/// <summary>
	/// Starts at load time, so the first background license retry can run only after
	/// EnsureRetryInterval has passed since startup.
	/// </summary>
	private static DateTime _lastEnsureUtc = DateTime.UtcNow;

	/// <summary>
	/// The pinned verification keys (fingerprint -> PEM) that may verify licenses.
	/// </summary>
	public static Dictionary<string, string> PinnedKeys { get; } = new(StringComparer.OrdinalIgnoreCase)
	{
		["455d8d9e0a293e13"] =
			"-----BEGIN PUBLIC KEY-----\nMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEMLfp2sxC73v1A7rNt1bqvn2mLtzEKXSOKfmdQcn8\ncxzx5+56t6X3WHk+6Hbov+wjP2xHOV4LEKseQUmZ9hCiJA==\n-----END PUBLIC KEY-----"
	};

	/// <summary>
	/// The shared activation/licensing state machine every check reads from.
	/// </summary>
	public static AppLicenseCore Core { get; } = new(new AppLicenseOptions
	{
		ProductKey = ProductKey,
		DisplayName = "NotifyMeWhen",
		PurchaseUrl = "https://www.vendor.example/notifymewhen",
		PrivacyUrl = "https://www.vendor.example/privacy",
		SupportUrl = "https://support.vendor.example",
		TrialOffered = true,
		TrialDays = 7,
		PinnedKeys = PinnedKeys,
		RequirePinnedKeys = true,
		LicenseFilePath = () => LicenseFilePath,
		NotLicensedText = "Not licensed - watching is paused; start a free trial or activate a license",
		PersistRevalidationStamp = true,
		RevalidateTimeout = TimeSpan.FromSeconds(30),
	});

	/// <summary>
	/// Optional override of <see cref="LicenseFilePath"/>; null/blank keeps the default per-machine path.
	/// </summary>
	public static string? LicenseFilePathOverride { get; set; }

	/// <summary>
	/// Resolved on each read, so a later change to LicenseFilePathOverride takes effect on the
	/// core's next file access.
	/// </summary>
	public static string LicenseFilePath
	{
		get
		{
			if (!string.IsNullOrWhiteSpace(LicenseFilePathOverride))
				return LicenseFilePathOverride!;
			return @"C:\ProgramData\NotifyMeWhen\License\license.dat";
		}
	}

	private static DateTimeOffset? _expiresUtc;
	/// <summary>
	/// MinValue makes the first MonitoringAllowed or Snapshot call reload the state.
	/// </summary>
	private static DateTime _lastRefreshUtc = DateTime.MinValue;
	/// <summary>
	/// Starts true, so a service that is locked at startup logs the paused error on its first
	/// check.
	/// </summary>
	private static bool _lastAllowed = true;

	/// <summary>
	/// Fast local check against the CACHED state (call <see cref="Refresh"/> first to reload it);
	/// never makes a network call. Reflects the core's allow-flag plus the until-date.
	/// </summary>
	public static bool IsAllowed
	{
		get
		{
			if (!Core.IsAllowedToRun) return false;
			// No known until-date counts as unbounded; otherwise the date must still lie in the
			// future.
			return _expiresUtc is null || _expiresUtc > DateTimeOffset.UtcNow;
		}
	}

	/// <summary>
	/// The automatic gate for the watchers: reloads the cached state at most every
	/// <see cref="LocalRefreshInterval"/>, logs every transition, and when locked kicks a
	/// fire-and-forget license check on its own cadence. Never blocks.
	/// </summary>
	public static bool MonitoringAllowed()
	{
		// Throttles reloads: with a 5-minute interval, calls at 0:00 and 0:04 share one reload and
		// a call at 0:06 reloads.
		if (DateTime.UtcNow - _lastRefreshUtc > LocalRefreshInterval)
			Refresh();

		var allowed = IsAllowed;
		// The retry needs three things: locked, at least 15 minutes since the last attempt, and no
		// attempt still running.
		if (!allowed && DateTime.UtcNow - _lastEnsureUtc > EnsureRetryInterval
			&& Interlocked.CompareExchange(ref _ensureRunning, 1, 0) == 0)
		{
			// Stamped before the task starts, so the cadence counts from the attempt and not from
			// its result.
			_lastEnsureUtc = DateTime.UtcNow;
			// Fire-and-forget, so the gate never waits; the finally block always clears the
			// running flag, even when the retry throws.
			_ = Task.Run(async () =>
			{
				try { await EnsureLicensedAsync(); }
				catch (Exception ex) { Log.Error(ex, "Licensing: background license retry failed"); }
				finally { Interlocked.Exchange(ref _ensureRunning, 0); }
			});
		}

		// Logs only on a change of state, not on every call.
		if (allowed != _lastAllowed)
		{
			_lastAllowed = allowed;
			if (allowed)
				Log.Warning("NotifyMeWhen license is valid again ({Status}) - watching resumed.", Core.Status);
			else
				Log.Error("NotifyMeWhen is not licensed ({Status}) - watching is paused until a license or trial is active.", Core.Status);
		}

		return allowed;
	}

	/// <summary>
	/// Reloads the cached state via the shared core. A pin-rejected license file is logged on each load.
	/// </summary>
	public static void Refresh()
	{
		Core.Initialize();
		if (Core.IsPinRejected)
			Log.Error("NotifyMeWhen license is signed by an unrecognized key - it will not be honored.");
		// Cached so IsAllowed and Snapshot can read the until-date without asking the core again.
		_expiresUtc = Core.ExpiresUtc();
		_lastRefreshUtc = DateTime.UtcNow;
	}

	/// <summary>
	/// Reloads the local state, then revalidates with the license server when due.
	/// Never throws. Returns true only when watching is allowed afterwards.
	/// </summary>
	public static async Task<bool> EnsureLicensedAsync()
	{
		// Refreshes first, so the core works from the current file before deciding whether
		// revalidation is due.
		Refresh();
		try
		{
			var revalidated = await Core.RevalidateIfDueAsync();
			if (revalidated)
				Refresh(); // re-evaluate AFTER the server answer was persisted
		}
		catch (Exception ex)
		{
			Log.Error(ex, "Licensing: revalidation failed");
		}
		// Read from the cache after any refresh; a failed revalidation falls back to the
		// previously loaded state.
		return IsAllowed;
	}

	/// <summary>
	/// Activates a license key through the shared core and returns (ok, message).
	/// </summary>
	public static async Task<(bool ok, string message)> ActivateAsync(string licenseKey, string email)
	{
		var result = await Core.ActivateAsync(licenseKey, email ?? "");
		Refresh();
		return result;
	}

	/// <summary>
	/// Installs a license file's content locally by staging the text in a temporary file and
	/// running the same install/verify path as a manual file import.
	/// </summary>
	public static async Task<(bool ok, string message)> ImportLicenseAsync(string content)
	{
		// A unique name per call, so concurrent imports never share a staging file.
		var temp = Path.Combine(Path.GetTempPath(), $"notifymewhen-import-{Guid.NewGuid():N}.lic");
		try
		{
			await File.WriteAllTextAsync(temp, content ?? "");
			return await Core.ImportLicenseFileAsync(temp);
		}
		catch (Exception ex)
		{
			return (false, ex.Message);
		}
		finally
		{
			// Deletes the temp file on every path, and a delete error cannot hide the import
			// result; the refresh also runs when the import fails.
			try { File.Delete(temp); } catch { /* best-effort */ }
			Refresh();
		}
	}

	/// <summary>
	/// Starts the free trial (requires an email) and returns (ok, message).
	/// </summary>
	public static async Task<(bool ok, string message)> StartTrialAsync(string email)
	{
		if (string.IsNullOrWhiteSpace(email))
			return (false, $"An email address is required to start the free trial. Enter it in NotifyMeWhen's License window and click Start free {7}-day trial.");
		if (!AppLicenseCore.IsValidEmail(email.Trim()))
			return (false, "Enter a valid email address to start your free trial.");
		var result = await Core.StartTrialAsync(email.Trim());
		Refresh();
		return result;
	}

	/// <summary>
	/// Read-only facts for the "License" screen, all read from the shared core.
	/// </summary>
	public static object Snapshot()
	{
		if (DateTime.UtcNow - _lastRefreshUtc > LocalRefreshInterval)
			Refresh();
		// Details are withheld for a license signed by an unpinned key.
		var details = Core.IsPinRejected ? null : Core.Details();
		return new
		{
			allowed = IsAllowed,
			status = Core.Status.ToString(),
			isTrial = Core.IsTrialActive,
			trialDaysRemaining = Core.TrialDaysRemaining,
			expiresUtc = _expiresUtc,
			statusText = Core.StatusText(),
			purchaseUrl = "https://www.vendor.example/notifymewhen",
			screen = ScreenState(),
			expiryWarning = Core.ExpiryWarning(),
			canStartTrial = Core.CanStartTrial,
			canConfirmRollback = Core.Status == SOLMEVIO.Tools.LicenseStatus.Valid,
			computerName = Environment.MachineName,
			// null when there is no valid license.
			details = details == null ? null : new
			{
				application = details.Application,
				licensedTo = details.LicensedTo,
				customer = details.Customer,
				type = details.Type,
				issued = details.Issued,
				expires = details.Expires,
				computer = details.Computer,
				appVersion = details.AppVersion,
			},
		};
	}

	/// <summary>
	/// The license screen state derived from the shared core: Licensed / Trial / Expired / NotLicensed.
	/// Computed from the cached state only - never a network call.
	/// </summary>
	public static string ScreenState()
	{
		switch (Core.Status)
		{
			case SOLMEVIO.Tools.LicenseStatus.Valid:
				return "Licensed";
			case SOLMEVIO.Tools.LicenseStatus.Trial:
				return "Trial";
			case SOLMEVIO.Tools.LicenseStatus.Expired:
				return "Expired";
			default:
				// Expired via expiry date; never for a pin-rejected key (that stays NotLicensed).
				var expired = Core.ExpiresUtc() is { } exp && exp < DateTimeOffset.UtcNow && !Core.IsPinRejected;
				return expired ? "Expired" : "NotLicensed";
		}
	}
}

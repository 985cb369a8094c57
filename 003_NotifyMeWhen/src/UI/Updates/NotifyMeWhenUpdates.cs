using SOLMEVIO.Tools;
using Serilog;

namespace NotifyMeWhen.UI.Updates;

/// <summary>
/// Decides which parts of an update check's <see cref="UpdateCheckResult"/> the main window
/// shows now: the new-version line when a newer version is out and the message is on, the
/// Ratchet tip otherwise, nothing while messages are off. Both prompts ride one bar at the top
/// of the window.
///
/// <para>
/// Checking and the Ratchet reminder's bookkeeping are the shared
/// <see cref="RatchetUpdateChecker"/>. This class adds the message pick, the click handlers,
/// and the About panel's two lines.
/// </para>
/// </summary>
internal sealed class NotifyMeWhenUpdates
{
	/// <summary>NotifyMeWhen's Ratchet product guid, as text.</summary>
	public const string ProductGuidText = "00000000-0000-0000-0000-000000000000";

	/// <summary>NotifyMeWhen's Ratchet product guid.</summary>
	public static Guid ProductGuid { get; } =
		Guid.Parse(ProductGuidText);

	/// <summary>The application name given to the checker.</summary>
	public const string Name = "NotifyMeWhen";

	/// <summary>The checker configuration for this product.</summary>
	public static RatchetUpdateCheckerConfig Config() => new()
	{
		ProductGuid = ProductGuid,
		AppName = Name
	};

	/// <summary>A checker for this product, with the version this program is running.</summary>
	public static NotifyMeWhenUpdates ForProduct()
	{
		// GetName().Version can be null, and then the installed version reads 0.0.0.
		var version = typeof(NotifyMeWhenUpdates).Assembly.GetName().Version ?? new Version(0, 0, 0);
		var installed = $"{version.Major}.{version.Minor}." + Math.Max(version.Build, 0);
		var checker = new RatchetUpdateChecker(Config());
		return new NotifyMeWhenUpdates(checker: checker, installedVersion:
			installed);
	}

	private readonly RatchetUpdateChecker _checker;
	private bool _reminderMarked; // per check: the tip is marked once however often the bar repaints
	/// <summary>
	/// The result before turning update messages off replaced it, so showing messages again brings
	/// it back without a fresh check.
	/// </summary>
	private UpdateCheckResult? _beforeOff;

	public NotifyMeWhenUpdates(RatchetUpdateChecker checker, string installedVersion)
	{
		// Every member uses the checker, so a missing one fails here rather than at the first
		// click.
		_checker = checker ?? throw new ArgumentNullException(nameof(checker));
		InstalledVersion = installedVersion;
	}

	public string InstalledVersion { get; }

	/// <summary>
	/// What the last check found, null until one has finished.
	/// </summary>
	public UpdateCheckResult? LastResult { get; internal set; }

	/// <summary>Fires when what the user should see changes.</summary>
	public event Action? Changed;

	/// <summary>
	/// Runs the check and publishes the result. Unexpected responses and errors are logged. An
	/// exception is logged and becomes null.
	/// </summary>
	public async Task<UpdateCheckResult?> CheckAsync()
	{
		try
		{
			var r = await _checker.CheckForUpdateAsync(InstalledVersion);
			if (r.Status == UpdateCheckStatus.UnexpectedResponse ||
			    r.Status == UpdateCheckStatus.Error)
				Log.Warning("NotifyMeWhen update check: {Status} {Error}", r.Status, r.Error);
			// A fresh result replaces whatever earlier clicks or an off switch hid, so all prompts
			// are due again.
			LastResult = r;
			// The new result's tip has not been marked yet, so the next display marks it once.
			_reminderMarked = false;
			// The result kept aside belongs to an older check. Dropping it stops a later show from
			// bringing back stale data over this one.
			_beforeOff = null;
			Changed?.Invoke();
			return r;
		}
		catch (Exception ex)
		{
			// Changed is not raised here, so the window keeps showing the previous result.
			Log.Warning(ex, "NotifyMeWhen update check failed");
			return null;
		}
	}

	/// <summary>The new-version line is due: the last result asks for the update notice.</summary>
	public bool NewVersionDue => LastResult is { ShowUpdateNotice: true };

	/// <summary>
	/// The Ratchet tip is due: the last result asks for the Ratchet reminder and there is text
	/// to show.
	/// </summary>
	public bool RatchetTipDue => LastResult is { ShowRatchetReminder: true } r &&
	                             TipFor(r).Length > 0;

	/// <summary>
	/// "Add NotifyMeWhen to Ratchet" is offered only while the tip is due and the result says
	/// the add is possible.
	/// </summary>
	public bool CanAddToRatchet => RatchetTipDue && LastResult!.CanAddToRatchet;

	/// <summary>The new-version line, shown when <see cref="NewVersionDue"/>.</summary>
	public string NewVersionText =>
		LastResult is not { } r
			? ""
			: $"NotifyMeWhen {r.LatestVersionText} is available (you have {InstalledVersion}).";

	/// <summary>The Ratchet tip's text; empty while there is no result.</summary>
	public string RatchetTipText => LastResult is not { } r ? "" : TipFor(r);

	/// <summary>The release notes link shown when <see cref="NewVersionDue"/>, null when the result carries none or a non-web one.</summary>
	public string? ReleaseNotesUrl =>
		IsWebLink(LastResult?.ReleaseNotesUrl) ? LastResult!.ReleaseNotesUrl : null;

	/// <summary>What the tip shows: the add offer when the add is possible and an offer is given, the reminder otherwise.</summary>
	private static string TipFor(UpdateCheckResult r) =>
		r.CanAddToRatchet && r.RatchetAddOffer.Length > 0 ? r.RatchetAddOffer : r.RatchetReminder;

	/// <summary>
	/// True when the URL is an absolute http(s) link, the only ones NotifyMeWhen opens.
	/// </summary>
	public static bool IsWebLink(string? url) =>
		Uri.TryCreate(url, UriKind.Absolute, out var u) &&
		(u.Scheme == Uri.UriSchemeHttps || u.Scheme == Uri.UriSchemeHttp);

	/// <summary>The tip is on screen: remembered once, however often the bar repaints (<see cref="RatchetUpdateChecker.MarkRatchetReminderShown"/>).</summary>
	public void RatchetTipDisplayed()
	{
		// Marks at most once per check, and only while the tip is actually due, however often the
		// bar repaints.
		if (_reminderMarked || !RatchetTipDue) return;
		_checker.MarkRatchetReminderShown();
		_reminderMarked = true;
	}

	/// <summary>Skips the offered version and hides the new-version notice (<see cref="RatchetUpdateChecker.SkipVersion"/>).</summary>
	public void SkipThisVersion()
	{
		// Before any check has finished, these handlers do nothing.
		if (LastResult is not { } r) return;
		_checker.SkipVersion(r.LatestVersionText);
		// The with copy keeps every other field, so a due Ratchet tip stays on screen.
		Update(r with { ShowUpdateNotice = false });
	}

	/// <summary>Remind me later: marks the reminder shown and hides the tip (<see cref="RatchetUpdateChecker.MarkRatchetReminderShown"/>).</summary>
	public void RemindLater()
	{
		if (LastResult is not { } r) return;
		_checker.MarkRatchetReminderShown();
		Update(r with { ShowRatchetReminder = false });
	}

	/// <summary>"Don't show this again": dismisses the reminder and hides the tip (<see cref="RatchetUpdateChecker.DismissRatchetReminder"/>).</summary>
	public void DontShowRatchetTipAgain()
	{
		if (LastResult is not { } r) return;
		_checker.DismissRatchetReminder();
		Update(r with { ShowRatchetReminder = false });
	}

	/// <summary>The new-version bar's X: hides the notice, nothing written.</summary>
	public void CloseNewVersionNotice()
	{
		if (LastResult is not { } r) return;
		Update(r with { ShowUpdateNotice = false });
	}

	/// <summary>
	/// Hands "keep NotifyMeWhen up to date" to Ratchet
	/// (<see cref="RatchetUpdateChecker.AddToRatchetAsync"/>) and updates the result to the state
	/// that answer set. Returns what to show: the message either way, true when the add landed
	/// and the main window should say so.
	/// </summary>
	public async Task<(bool Ok, string Message)> AddToRatchetAsync()
	{
		try
		{
			var result = await _checker.AddToRatchetAsync();
			// Only a managed result counts as success. Every other status falls through to the
			// failure message.
			if (result.IsManaged)
			{
				// Without a result there is nothing to hide, and only the message goes back.
				if (LastResult is { } r)
					Update(r with
					{
						ShowRatchetReminder = false, RatchetState = RatchetState.Healthy,
						IsManagedByRatchet = true, ShowUpdateNotice = false
					});
				return (true, "Ratchet will keep NotifyMeWhen up to date.");
			}

			// Writes the status and error to the log, and the user sees only the generic text
			// below.
			Log.Warning("Add NotifyMeWhen to Ratchet: {Status} {Error}", result.Status, result.Error);
		}
		catch (Exception ex)
		{
			Log.Warning(ex, "Add NotifyMeWhen to Ratchet failed");
		}

		return (false,
			"Couldn't add NotifyMeWhen to Ratchet. Open Ratchet from its tray " +
			"icon and add it with Add Service.");
	}

	/// <summary>Whether update messages are off; the About panel's show box reads it (<see cref="RatchetUpdateChecker.AreUpdateMessagesOff"/>).</summary>
	public bool MessagesOff => _checker.AreUpdateMessagesOff;

	/// <summary>
	/// The About toggle. It first turns update messages on
	/// (<see cref="RatchetUpdateChecker.TurnOnUpdateMessages"/>); off then turns them off
	/// (<see cref="RatchetUpdateChecker.TurnOffUpdateMessages"/>), <paramref name="allSolmevioApplications"/>
	/// false for just this application, true for every SOLMEVIO application on this computer. Off also
	/// hides whatever the last check found and keeps that result aside; turning messages on again
	/// restores it without a fresh check.
	/// </summary>
	public void SetMessages(bool show, bool allSolmevioApplications = false)
	{
		// Runs on every call, so an off call always starts from messages on and then applies only
		// the scope now chosen.
		_checker.TurnOnUpdateMessages();
		if (!show)
		{
			_checker.TurnOffUpdateMessages(allSolmevioApplications);
			// Only a result not yet hidden is put aside. A second off keeps the first saved
			// result, not the hidden copy.
			if (LastResult is { UpdateMessagesOff: false } r)
			{
				// Keep the result aside so turning messages on again restores it.
				_beforeOff = r;
				// Marks the copy as off, so the restore step can tell it apart from a result found
				// by a later check.
				LastResult = r with
				{
					ShowUpdateNotice = false, ShowRatchetReminder = false, UpdateMessagesOff = true
				};
			}
		}
		else
		{
			// Restores only over the hidden copy. A check since the off switch has already cleared
			// _beforeOff.
			if (_beforeOff is { } before && LastResult is { UpdateMessagesOff: true })
				LastResult = before;
		}

		// Once messages show, the saved result is spent, and a later off saves anew.
		if (show)
			_beforeOff = null;
		// Raised even without a result, so the bar and the About panel re-read MessagesOff.
		Changed?.Invoke();
	}

	/// <summary>Applies an interaction's outcome and tells the window to re-render.</summary>
	private void Update(UpdateCheckResult r)
	{
		// Every click handler goes through here, so the window re-renders after each one.
		LastResult = r;
		Changed?.Invoke();
	}

	/// <summary>
	/// The About panel's "Latest version" value: what the last check found out.
	/// </summary>
	public string LatestVersionLine =>
		LastResult switch
		{
			null => "Not checked yet",
			{ Status: UpdateCheckStatus.UpdateCheckingOff } =>
				"Not checked (update checks are turned off for this computer by an administrator)",
			{ Status: UpdateCheckStatus.UpdateAvailable } r =>
				r.LatestVersionText + " (a newer version is available)",
			{ Status: UpdateCheckStatus.NoUpdateFound } r =>
				r.LatestVersionText + " (you have the latest version)",
			{ Error: { Length: > 0 } error } => "Not known: " + error,
			_ => "Not known"
		};

	/// <summary>
	/// The About panel's Ratchet line, plain words for Ratchet's state as the last check found it.
	/// </summary>
	public string RatchetLine =>
		LastResult?.RatchetState switch
		{
			RatchetState.Healthy => "Keeps NotifyMeWhen up to date",
			RatchetState.NotInstalled => "Not installed on this computer",
			RatchetState.NotFunctional => "Installed, but not keeping NotifyMeWhen up to date",
			RatchetState.NotRunning => "Set up for NotifyMeWhen, but the Ratchet service is not running",
			_ => "Not checked yet"
		};
}

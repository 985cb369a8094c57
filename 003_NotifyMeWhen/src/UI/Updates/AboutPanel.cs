using System.Drawing;
using System.Windows.Forms;

namespace NotifyMeWhen.UI.Updates;

/// <summary>
/// The About tab: the installed versions, what the last update check found, and the switch for
/// update messages.
///
/// <para>
/// Builds once; <see cref="RefreshState"/> re-reads the values the update checker supplies.
/// </para>
/// </summary>
internal sealed class AboutPanel : UserControl
{
	private readonly NotifyMeWhenUpdates _updates;
	/// <summary>True while RefreshState pushes stored values into the checkboxes.</summary>
	private bool _loading;

	private readonly Label _service = Value();
	private readonly Label _ui = Value();
	private readonly Label _latest = Value();
	private readonly Label _ratchet = Value();
	private readonly CheckBox _show = new() { Text = "Show update messages", AutoSize = true, Margin = new Padding(0, 3, 12, 3) };
	private readonly CheckBox _all = new() { Text = "for all SOLMEVIO applications", AutoSize = true, Margin = new Padding(0, 3, 0, 3) };

	public AboutPanel(NotifyMeWhenUpdates updates, string serviceVersion, string uiVersion)
	{
		_updates = updates;
		Dock = DockStyle.Fill;
		AutoScroll = true;
		Padding = new Padding(12);
		(_service.Text, _ui.Text) = (serviceVersion, uiVersion);

		var facts = new TableLayoutPanel
		{
			Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, Margin = Padding.Empty
		};
		facts.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
		// Captions size to their text, and the value column takes all the remaining width.
		facts.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
		Row(facts, "Service version", _service);
		Row(facts, "App version", _ui);
		Row(facts, "Latest version", _latest);
		Row(facts, "Ratchet", _ratchet);

		var toggles = new FlowLayoutPanel
		{
			Dock = DockStyle.Top, AutoSize = true, WrapContents = true, Margin = Padding.Empty
		};
		toggles.Controls.AddRange([_show, _all]);
		var explanation = new WrapLabel
		{
			Dock = DockStyle.Top,
			Margin = new Padding(0, 6, 0, 0),
			ForeColor = SystemColors.GrayText,
			Text =
			"When a newer version is out, a short notice appears at the top of the main " +
			"window, with a link to the release notes and a tip about Ratchet, the free SOLMEVIO update service. " +
			"NotifyMeWhen never downloads or installs anything by itself. An administrator can turn update " +
			"checks off for the whole computer (registry policy " +
			@"HKLM\SOFTWARE\Policies\Solutions Group Unlimited\Updates, DisableUpdateChecks = 1)."
		};

		Controls.Add(explanation); // Dock=Top stacks last-added first, so bottommost here lands at the
		Controls.Add(toggles);     // top of the panel.
		Controls.Add(Heading("Update messages"));
		Controls.Add(facts);
		Controls.Add(Heading("NotifyMeWhen"));

		// Either box re-applies both values, because the all-applications choice only takes effect
		// together with an unchecked show box.
		_show.CheckedChanged += (_, _) => Apply();
		_all.CheckedChanged += (_, _) => Apply();
		// Fills the labels and the show box before the panel appears. The _loading guard keeps
		// this first fill from calling SetMessages.
		RefreshState();
	}

	private static Label Value() => new() { AutoSize = true, Margin = new Padding(0, 6, 0, 3) };

	/// <summary>A section heading in the bold system UI font.</summary>
	private static Label Heading(string text) => new()
	{
		Text = text,
		Dock = DockStyle.Top,
		AutoSize = true,
		Margin = new Padding(0, 8, 0, 4),
		Padding = new Padding(0, 8, 0, 4),
		Font = new Font(SystemFonts.MessageBoxFont ?? SystemFonts.DefaultFont, FontStyle.Bold)
	};

	/// <summary>
	/// Re-reads everything the panel shows from the checker's stored choices.
	/// </summary>
	public void RefreshState()
	{
		_latest.Text = _updates.LatestVersionLine;
		_ratchet.Text = _updates.RatchetLine;
		// Setting Checked raises CheckedChanged. The flag makes Apply ignore that echo, so
		// refreshing never writes the stored choice back to the checker.
		_loading = true;
		try { _show.Checked = !_updates.MessagesOff; } finally { _loading = false; }
	}

	/// <summary>Applies the checkboxes to the checker's update-message setting.</summary>
	private void Apply()
	{
		// Only a change the user makes reaches the checker. Changes made while RefreshState is
		// filling the box stop here.
		if (_loading) return;
		_updates.SetMessages(_show.Checked, _all.Checked);
	}

	private static void Row(TableLayoutPanel panel, string caption, Control value)
	{
		// RowCount++ yields the old count, so the first caption lands in row 0, the next in row 1,
		// and so on.
		var row = panel.RowCount++;
		panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
		panel.Controls.Add(new Label
		{
			Text = caption, AutoSize = true, Margin = new Padding(0, 6, 16, 3)
		}, column: 0, row: row);
		panel.Controls.Add(value, column: 1, row: row);
	}
}

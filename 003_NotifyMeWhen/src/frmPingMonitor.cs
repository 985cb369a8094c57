/*
 * Form behaviour for the ping monitor editor. The Load event and a 3000 ms timer both call
 * RefreshAsync, which fetches every monitor from ServiceApiClient and rebuilds the list view. The
 * fields below the list edit one monitor, identified by _currentId. Selecting a row copies its
 * config into the fields and sets _currentId, and New clears it. Save builds a PingMonitorConfig
 * from the fields, validates it, sends it and adopts the returned Id, while Delete removes the
 * monitor held in _currentId. The flags _loadingFields and _refreshing are shared between these
 * handlers so that a timed refill neither overwrites edits nor overlaps itself.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using NotifyMeWhen.Monitoring;
using NotifyMeWhen.UI;

namespace NotifyMeWhen;

/// <summary>
/// Manages ping monitors: the host to ping, how often, how many failures within what window
/// declare it down, and who is emailed. The list shows each monitor's reported state and
/// refreshes on a timer.
/// </summary>
public partial class frmPingMonitor : Form
{
    /// <summary>
    /// Id of the monitor being edited. When it is null the fields describe a new monitor, and Save
    /// sends an empty Id.
    /// </summary>
    private string? _currentId;
    /// <summary>
    /// True while RefreshAsync refills the list, so the SelectedIndexChanged events raised by Clear
    /// and by restoring the selection leave the fields alone.
    /// </summary>
    private bool _loadingFields;
    /// <summary>
    /// Save and Delete also call RefreshAsync, so a call made while a tick's request is still
    /// awaiting simply returns without reloading.
    /// </summary>
    private bool _refreshing;

    public frmPingMonitor()
    {
        InitializeComponent();
    }

    private async void frmPingMonitor_Load(object sender, EventArgs e)
    {
        // Recipients remembered by the last successful Save prefill the field.
        txtRecipients.Text = UiPreferences.Load().Recipients;
        tmrRefresh.Start();
        await RefreshAsync();
    }

    private void frmPingMonitor_FormClosing(object sender, FormClosingEventArgs e)
    {
        // Stops further ticks; a request already awaiting is handled by the IsDisposed checks
        // after each await.
        tmrRefresh.Stop();
    }

    private async void tmrRefresh_Tick(object sender, EventArgs e)
    {
        await RefreshAsync();
    }

    private async Task RefreshAsync()
    {
        // A request slower than the 3000 ms tick drops the extra tick instead of overlapping.
        if (_refreshing)
        {
            return;
        }
        _refreshing = true;
        try
        {
            var result = await ServiceApiClient.GetPingMonitorsAsync();
            // The form may have closed while the request awaited, and its controls can no longer
            // be used.
            if (IsDisposed)
            {
                return;
            }
            if (!result.Ok || result.Value is null)
            {
                // On failure the previous rows stay in the list and only the status line changes.
                lblStatus.Text = result.Error ?? "Could not load the ping monitors.";
                return;
            }

            // Rebuilt every tick; the selection is restored by monitor Id, and the flag keeps the
            // refill from loading fields over what the user is typing.
            var selectedId = _currentId;
            _loadingFields = true;
            lvMonitors.BeginUpdate();
            lvMonitors.Items.Clear();
            foreach (var monitor in result.Value)
            {
                var config = monitor.Config;
                // Tag holds the whole PingMonitorView so that selecting a row can read its Config
                // without another request.
                var item = new ListViewItem(config.Name) { Tag = monitor };
                item.SubItems.Add(config.Host);
                item.SubItems.Add(monitor.State);
                // For example, a successful ping at 14:03:07 local time shows '14:03:07 ok'; a
                // LastPingOk of false or null shows 'failed'.
                item.SubItems.Add(monitor.LastPingAt.HasValue
                    ? monitor.LastPingAt.Value.ToLocalTime().ToString("HH:mm:ss") + (monitor.LastPingOk == true ? " ok" : " failed")
                    : string.Empty);
                // Shows failures in the window against the threshold, e.g. 2 failures with a
                // threshold of 3 gives '2 / 3'.
                item.SubItems.Add(monitor.FailuresInWindow + " / " + config.FailureThreshold);
                item.SubItems.Add(monitor.DownSince.HasValue ? monitor.DownSince.Value.ToLocalTime().ToString("MM-dd HH:mm:ss") : string.Empty);
                item.SubItems.Add(monitor.LastError ?? string.Empty);
                item.SubItems.Add(config.Enabled ? "yes" : "no");
                // State strings are compared exactly and case-sensitively, and any other value
                // keeps the default colour.
                if (monitor.State == "Up")
                {
                    item.ForeColor = Color.DarkGreen;
                }
                else if (monitor.State == "DOWN")
                {
                    item.ForeColor = Color.Firebrick;
                }
                else if (monitor.State == "Failing")
                {
                    item.ForeColor = Color.DarkOrange;
                }
                else if (monitor.State == "Disabled")
                {
                    item.ForeColor = SystemColors.GrayText;
                }
                lvMonitors.Items.Add(item);
                // Selecting here raises SelectedIndexChanged, which returns early because
                // _loadingFields is set. If the monitor is no longer returned, nothing is selected
                // but _currentId keeps its value.
                if (config.Id == selectedId)
                {
                    item.Selected = true;
                }
            }
            lvMonitors.EndUpdate();
            _loadingFields = false;
            lblStatus.Text = result.Value.Count == 0
                ? "No ping monitors yet. Fill in the form below and click Save."
                : $"{result.Value.Count} monitor(s). State updates every few seconds.";
        }
        finally
        {
            _loadingFields = false;
            _refreshing = false;
        }
    }

    private void lvMonitors_SelectedIndexChanged(object? sender, EventArgs e)
    {
        if (_loadingFields)
        {
            return;
        }
        // No single selection, including the deselect step when another row is clicked, only
        // disables Delete and leaves the fields and _currentId as they were.
        if (lvMonitors.SelectedItems.Count != 1 ||
            lvMonitors.SelectedItems[0].Tag is not PingMonitorView view)
        {
            btnDelete.Enabled = false;
            return;
        }
        var config = view.Config;
        _currentId = config.Id;
        txtHost.Text = config.Host;
        txtName.Text = config.Name;
        // Stored values outside the spinner ranges would make setting Value throw.
        numInterval.Value = Math.Clamp(config.IntervalSeconds, (int)numInterval.Minimum, (int)numInterval.Maximum);
        numTimeout.Value = Math.Clamp(config.TimeoutMs, (int)numTimeout.Minimum, (int)numTimeout.Maximum);
        numFailures.Value = Math.Clamp(config.FailureThreshold, (int)numFailures.Minimum, (int)numFailures.Maximum);
        numWindow.Value = Math.Clamp(config.WindowSeconds, (int)numWindow.Minimum, (int)numWindow.Maximum);
        txtRecipients.Text = string.Join(", ", config.Recipients);
        chkRecovery.Checked = config.NotifyOnRecovery;
        chkEnabled.Checked = config.Enabled;
        btnDelete.Enabled = true;
    }

    private void btnNew_Click(object? sender, EventArgs e)
    {
        // Clearing the Id makes the next Save create a new monitor.
        _currentId = null;
        // Clearing the selection raises SelectedIndexChanged, which only disables Delete.
        // txtRecipients is not cleared, so the current list carries over to the new monitor.
        lvMonitors.SelectedItems.Clear();
        txtHost.Clear();
        txtName.Clear();
        // A fresh PingMonitorConfig supplies the spinner defaults, while the checkboxes are reset
        // to checked directly.
        var defaults = new PingMonitorConfig();
        numInterval.Value = defaults.IntervalSeconds;
        numTimeout.Value = defaults.TimeoutMs;
        numFailures.Value = defaults.FailureThreshold;
        numWindow.Value = defaults.WindowSeconds;
        chkRecovery.Checked = true;
        chkEnabled.Checked = true;
        btnDelete.Enabled = false;
        txtHost.Focus();
    }

    private async void btnSave_Click(object? sender, EventArgs e)
    {
        // The host is trimmed once and reused: with a blank label, host ' srv1 ' saves Name
        // 'srv1'.
        var host = txtHost.Text.Trim();
        var config = new PingMonitorConfig
        {
            Id = _currentId ?? string.Empty,
            Name = string.IsNullOrWhiteSpace(txtName.Text) ? host : txtName.Text.Trim(),
            Host = host,
            IntervalSeconds = (int)numInterval.Value,
            TimeoutMs = (int)numTimeout.Value,
            FailureThreshold = (int)numFailures.Value,
            WindowSeconds = (int)numWindow.Value,
            Recipients = UiPreferences.ParseRecipients(txtRecipients.Text),
            NotifyOnRecovery = chkRecovery.Checked,
            Enabled = chkEnabled.Checked
        };
        // Validation runs before any request, and a non-null message is shown with nothing sent.
        var problem = PingMonitorValidator.Validate(config);
        if (problem is not null)
        {
            MessageBox.Show(this, problem, "Ping Monitor", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // Disabled while the save is in flight so a double click cannot create the monitor twice.
        btnSave.Enabled = false;
        try
        {
            var result = await ServiceApiClient.SavePingMonitorAsync(config);
            if (IsDisposed)
            {
                return;
            }
            if (!result.Ok || result.Value is null)
            {
                MessageBox.Show(this, result.Error ?? "The monitor could not be saved.", "Ping Monitor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Adopting the returned Id makes a new monitor the one being edited, so the next Save
            // updates it instead of creating another.
            _currentId = result.Value.Id;
            btnDelete.Enabled = true;
            // The recipients text is remembered for the next Load only after a successful save.
            new UiPreferences { Recipients = txtRecipients.Text.Trim() }.Save();
            // The refresh runs before the status text is set, otherwise the count message
            // RefreshAsync writes would replace 'Saved'.
            await RefreshAsync();
            lblStatus.Text = "Saved '" + config.Name + "'.";
        }
        finally
        {
            // After disposal the button can no longer be touched, so it is left as it is.
            if (!IsDisposed)
            {
                btnSave.Enabled = true;
            }
        }
    }

    private async void btnDelete_Click(object? sender, EventArgs e)
    {
        // Without an Id the fields hold an unsaved monitor, and the Delete button is disabled in
        // that state.
        if (_currentId is null)
        {
            return;
        }
        // The name used in the prompt and the status comes from the fields, falling back to the
        // host text when the label is blank.
        var name = string.IsNullOrWhiteSpace(txtName.Text) ? txtHost.Text : txtName.Text;
        if (MessageBox.Show(this, "Delete the ping monitor '" + name + "'?", "Ping Monitor", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
        {
            return;
        }
        var result = await ServiceApiClient.DeletePingMonitorAsync(_currentId);
        if (IsDisposed)
        {
            return;
        }
        if (!result.Ok)
        {
            MessageBox.Show(this, result.Error ?? "The monitor could not be deleted.", "Ping Monitor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // Reusing the New handler clears _currentId and the fields, so they no longer point at the
        // deleted monitor.
        btnNew_Click(null, EventArgs.Empty);
        await RefreshAsync();
        lblStatus.Text = "Deleted '" + name + "'.";
    }
}

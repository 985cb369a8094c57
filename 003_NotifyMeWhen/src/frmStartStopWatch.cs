/*
 * Lists the start/stop watches that ServiceApiClient returns, lets the user edit one watch at a
 * time in the lower fields, and saves or deletes it through the same client. The designer's
 * 3-second timer and every save or delete call RefreshAsync, which rebuilds the list and reselects
 * the row whose Id is in _currentId. _currentId ties the edit fields to a stored watch, and
 * _loadingFields stops the selection handler from reloading those fields while the list is
 * rebuilt. The Service/program picker is filled on a worker thread, and a version counter drops
 * fills that a later kind change has superseded.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.ServiceProcess;
using System.Threading.Tasks;
using System.Windows.Forms;
using NotifyMeWhen.Monitoring;
using NotifyMeWhen.UI;
using Serilog;

namespace NotifyMeWhen;

/// <summary>
/// Manages Windows-service / program start-stop watches. A Service or Process choice and the
/// service/program picker say what to watch; the name, interval, confirm time and recipients
/// fill the rest of the watch. The list shows each watch's reported state and refreshes on a timer.
/// </summary>
public partial class frmStartStopWatch : Form
{
    /// <param name="Display">What the Service/program combo shows</param>
    /// <param name="Value">What's stored: the service NAME, or a process name without .exe</param>
    private sealed record TargetItem(string Display, string Value)
    {
        /// <summary>Display text is what makes a list row read naturally in the combo.</summary>
        public override string ToString() => Display;
    }

    /// <summary>
    /// Id of the watch being edited. Null means a new watch, which Save sends with an empty Id; it
    /// is set by row selection and by a successful save, and cleared by New.
    /// </summary>
    private string? _currentId;
    /// <summary>
    /// True while RefreshAsync rebuilds the rows, so reselecting the previously selected row does
    /// not overwrite the fields the user may be editing.
    /// </summary>
    private bool _loadingFields;
    /// <summary>
    /// Keeps refreshes from overlapping when a timer tick arrives while an earlier refresh, or one
    /// started by Save or Delete, is still awaiting the API.
    /// </summary>
    private bool _refreshing;
    /// <summary>
    /// Incremented by each picker fill; only the fill whose number is still current may write the
    /// list.
    /// </summary>
    private int _populateVersion;

    public frmStartStopWatch()
    {
        InitializeComponent();
    }

    private async void frmStartStopWatch_Load(object sender, EventArgs e)
    {
        txtRecipients.Text = UiPreferences.Load().Recipients;
        // Setting the index raises cboKind_SelectedIndexChanged, which sets the target label and
        // starts the first picker fill.
        cboKind.SelectedIndex = 0;
        tmrRefresh.Start();
        await RefreshAsync();
    }

    private void frmStartStopWatch_FormClosing(object sender, FormClosingEventArgs e)
    {
        // Stops ticks after closing starts; a refresh already awaiting still checks IsDisposed
        // before touching controls.
        tmrRefresh.Stop();
    }

    private async void tmrRefresh_Tick(object sender, EventArgs e)
    {
        await RefreshAsync();
    }

    /// <summary>
    /// Index 1 is the "Application (program)" entry; any other index, including -1 with nothing
    /// selected, counts as a service.
    /// </summary>
    private string SelectedKind => cboKind.SelectedIndex == 1
        ? "Process"
        : "Service";

    /// <summary>
    /// The typed target. A selected list entry's text is display-only decoration; its value is
    /// what gets stored, unless the text was edited away from the selection, in which case the
    /// typed text wins over the selection's stale value.
    /// </summary>
    private string TargetValue =>
        cboTarget.SelectedItem is TargetItem selected && cboTarget.Text == selected.Display
            ? selected.Value
            : cboTarget.Text.Trim();

    private async void cboKind_SelectedIndexChanged(object? sender, EventArgs e)
    {
        lblTarget.Text = SelectedKind == "Service" ? "Service" : "Program name";
        await PopulateTargetsAsync();
    }

    /// <summary>
    /// Fills the Service / program list for the chosen type. A service's value is its service
    /// NAME; a process's value is the process name without .exe. The fill keeps whatever was
    /// typed, so refilling the list never overwrites a hand-entered name.
    /// </summary>
    private async Task PopulateTargetsAsync()
    {
        // If the kind changes twice quickly, the first fill may finish last; its version no longer
        // matches, so it is discarded.
        var version = ++_populateVersion;
        var kind = SelectedKind;
        try
        {
            // kind was captured before the await, so the worker lists the kind chosen when this
            // fill began.
            var items = await Task.Run(() => kind == "Service"
                ? ListServices()
                : ListProcesses());
            if (IsDisposed || version != _populateVersion)
            {
                return;
            }
            // Clearing the items can disturb the edit text, so it is saved and put back; this also
            // keeps a target that the selection handler set while the list was loading.
            var typed = cboTarget.Text;
            cboTarget.BeginUpdate();
            cboTarget.Items.Clear();
            cboTarget.Items.AddRange([.. items]);
            cboTarget.Text = typed;
            cboTarget.EndUpdate();
        }
        catch (Exception exception)
        {
            // The picker is a convenience over typing the name.
            Log.Warning(exception, "Could not list {Kind} for the picker", kind);
        }
    }

    /// <summary>
    /// Each entry shows "DisplayName  [ServiceName]" and stores the ServiceName, for example "My
    /// Service  [mysvc]" stores "mysvc". The list is materialised before the finally block disposes
    /// the controllers.
    /// </summary>
    private static List<TargetItem> ListServices()
    {
        var services = ServiceController.GetServices();
        try
        {
            return services
                .Select(s => new TargetItem(s.DisplayName + "  [" + s.ServiceName + "]", s.ServiceName))
                .OrderBy(i => i.Display, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
        finally
        {
            foreach (var service in services)
            {
                service.Dispose();
            }
        }
    }

    /// <summary>
    /// Several running instances share one process name, so names are deduplicated
    /// case-insensitively; the display and the stored value are the same name.
    /// </summary>
    private static List<TargetItem> ListProcesses()
    {
        var processes = System.Diagnostics.Process.GetProcesses();
        try
        {
            return processes
                .Select(p => p.ProcessName)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Order(StringComparer.OrdinalIgnoreCase)
                .Select(n => new TargetItem(n, n))
                .ToList();
        }
        finally
        {
            foreach (var process in processes)
            {
                process.Dispose();
            }
        }
    }

    private async Task RefreshAsync()
    {
        if (_refreshing)
        {
            return;
        }
        _refreshing = true;
        try
        {
            var result = await ServiceApiClient.GetStartStopWatchesAsync();
            if (IsDisposed)
            {
                return;
            }
            // On failure, the existing rows stay on screen and only the status line shows the
            // error.
            if (!result.Ok || result.Value is null)
            {
                lblStatus.Text = result.Error ?? "Could not load the watches.";
                return;
            }

            var selectedId = _currentId;
            _loadingFields = true;
            lvWatches.BeginUpdate();
            lvWatches.Items.Clear();
            foreach (var watch in result.Value)
            {
                var config = watch.Config;
                var item = new ListViewItem(config.Name) { Tag = watch };
                item.SubItems.Add(config.Kind == "Service" ? "Service" : "Application");
                item.SubItems.Add(config.Target);
                // Both flags give "starts / stops" and only NotifyOnStart gives "starts"; every
                // other case, including neither flag set, shows "stops".
                item.SubItems.Add(config.NotifyOnStart && config.NotifyOnStop ? "starts / stops" : config.NotifyOnStart ? "starts" : "stops");
                item.SubItems.Add(watch.State);
                item.SubItems.Add(watch.Since.HasValue ? watch.Since.Value.ToLocalTime().ToString("MM-dd HH:mm:ss") : string.Empty);
                item.SubItems.Add(watch.Detail ?? string.Empty);
                item.SubItems.Add(config.Enabled ? "yes" : "no");
                // Running is green, Stopped and Not installed are red, Disabled is grey; any other
                // state keeps the default colour.
                if (watch.State == "Running")
                {
                    item.ForeColor = Color.DarkGreen;
                }
                else if (watch.State == "Stopped" || watch.State == "Not installed")
                {
                    item.ForeColor = Color.Firebrick;
                }
                else if (watch.State == "Disabled")
                {
                    item.ForeColor = SystemColors.GrayText;
                }
                lvWatches.Items.Add(item);
                if (config.Id == selectedId)
                {
                    item.Selected = true;
                }
            }
            lvWatches.EndUpdate();
            _loadingFields = false;
            lblStatus.Text = result.Value.Count == 0
                ? "No watches yet. Fill in the form below and click Save."
                : $"{result.Value.Count} watch(es). State updates every few seconds.";
        }
        finally
        {
            // Resetting the flags here also covers the early returns and exceptions; a flag left
            // true would make every later tick skip the refresh.
            _loadingFields = false;
            _refreshing = false;
        }
    }

    private void lvWatches_SelectedIndexChanged(object? sender, EventArgs e)
    {
        // Selections made by RefreshAsync are ignored here, so the fields keep any unsaved edits.
        if (_loadingFields)
        {
            return;
        }
        if (lvWatches.SelectedItems.Count != 1 ||
            lvWatches.SelectedItems[0].Tag is not StartStopWatchView view)
        {
            // With no usable row, only Delete is disabled; the fields and _currentId keep their
            // values.
            btnDelete.Enabled = false;
            return;
        }
        var config = view.Config;
        _currentId = config.Id;
        _loadingFields = true;
        // Changing the kind starts an asynchronous picker refill. The target text is set next, and
        // the refill keeps typed text, so the loaded target survives.
        cboKind.SelectedIndex = config.Kind == "Process" ? 1 : 0;
        _loadingFields = false;
        cboTarget.Text = config.Target;
        txtName.Text = config.Name;
        chkStart.Checked = config.NotifyOnStart;
        chkStop.Checked = config.NotifyOnStop;
        // NumericUpDown throws when Value is out of range, so stored values are clamped first:
        // CheckSeconds 0 becomes 1, and 7200 becomes 3600.
        numCheck.Value = Math.Clamp(config.CheckSeconds, (int)numCheck.Minimum, (int)numCheck.Maximum);
        numConfirm.Value = Math.Clamp(config.ConfirmSeconds, (int)numConfirm.Minimum, (int)numConfirm.Maximum);
        txtRecipients.Text = string.Join(", ", config.Recipients);
        chkEnabled.Checked = config.Enabled;
        btnDelete.Enabled = true;
    }

    private void btnNew_Click(object? sender, EventArgs e)
    {
        // Recipients and kind are left as they are; the other fields return to the designer
        // defaults.
        _currentId = null;
        lvWatches.SelectedItems.Clear();
        cboTarget.Text = string.Empty;
        txtName.Clear();
        chkStart.Checked = true;
        chkStop.Checked = true;
        numCheck.Value = 5;
        numConfirm.Value = 10;
        chkEnabled.Checked = true;
        btnDelete.Enabled = false;
        cboTarget.Focus();
    }

    private async void btnSave_Click(object? sender, EventArgs e)
    {
        var target = TargetValue;
        // An empty Id asks the service to create a watch; a blank label falls back to the target,
        // so a target "mysvc" with no label is saved with the name "mysvc".
        var config = new StartStopWatchConfig
        {
            Id = _currentId ?? string.Empty,
            Name = string.IsNullOrWhiteSpace(txtName.Text) ? target : txtName.Text,
            Kind = SelectedKind,
            Target = target,
            NotifyOnStart = chkStart.Checked,
            NotifyOnStop = chkStop.Checked,
            CheckSeconds = (int)numCheck.Value,
            ConfirmSeconds = (int)numConfirm.Value,
            Recipients = UiPreferences.ParseRecipients(txtRecipients.Text),
            Enabled = chkEnabled.Checked
        };
        // Validation runs on the normalised copy, and that copy is the one sent, so the check
        // matches what is stored.
        var normalized = StartStopWatchValidator.Normalize(config);
        var problem = StartStopWatchValidator.Validate(normalized);
        if (problem is not null)
        {
            MessageBox.Show(this, problem, "Start / Stop Watch", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // Disabled while the save is awaiting so a second click cannot send the same watch twice.
        btnSave.Enabled = false;
        try
        {
            var result = await ServiceApiClient.SaveStartStopWatchAsync(normalized);
            if (!result.Ok || result.Value is null)
            {
                MessageBox.Show(this, result.Error ?? "The watch could not be saved.", "Start / Stop Watch", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Keeping the returned Id makes the next Save update this watch instead of creating
            // another one.
            _currentId = result.Value.Id;
            // The refresh reselects the saved row without raising the selection handler, so Delete
            // is enabled here, as frmWatches does.
            btnDelete.Enabled = true;
            // Remembered recipients pre-fill the field the next time the form loads.
            new UiPreferences { Recipients = txtRecipients.Text.Trim() }.Save();
            await RefreshAsync();
            // Set after the refresh so the refresh's count message does not replace it.
            lblStatus.Text = "Saved '" + normalized.Name + "'.";
        }
        finally
        {
            btnSave.Enabled = true;
        }
    }

    private async void btnDelete_Click(object? sender, EventArgs e)
    {
        if (_currentId is null)
        {
            return;
        }
        var name = string.IsNullOrWhiteSpace(txtName.Text) ? TargetValue : txtName.Text;
        if (MessageBox.Show(this, "Delete the watch '" + name + "'?", "Start / Stop Watch", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
        {
            return;
        }
        var result = await ServiceApiClient.DeleteStartStopWatchAsync(_currentId);
        if (!result.Ok)
        {
            MessageBox.Show(this, result.Error ?? "The watch could not be deleted.", "Start / Stop Watch", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // Reuses New to clear _currentId and the fields before the list is rebuilt without the
        // deleted row.
        btnNew_Click(null, EventArgs.Empty);
        await RefreshAsync();
        lblStatus.Text = "Deleted '" + name + "'.";
    }
}

/*
 * Lists connected SSMS query windows, found on a background task, and lets the user start a
 * background watch on one of them with a set of email recipients, then shows every watch with its
 * live state. Watches live in a static list shared by all instances of the dialog. Opening the
 * form re-subscribes to each watch's Changed event and rebuilds its rows. Closing the form
 * unsubscribes and stops the one-second timer without cancelling anything. Changed may fire from
 * the thread pool, so it is marshalled through BeginInvoke into UpdateRow, which finds the row by
 * its tagged entry.
 */
using NotifyMeWhen.Monitoring;
using NotifyMeWhen.Ssms;
using NotifyMeWhen.UI;
using Serilog;

namespace NotifyMeWhen;

/// <summary>
/// "Watch the query in this SSMS window and email me when it's done."
///
/// <para>
/// The upper list shows the connected SSMS query windows; Watch starts a background
/// watch for the selected one. The lower list shows every watch with its live state,
/// and Stop cancels the selected watch. Closing the dialog leaves the watches running.
/// </para>
/// </summary>
public partial class frmSsmsWatch : Form
{
    /// <summary>
    /// The running watches. Static so they outlive the dialog AND so two dialogs can't
    /// watch the same window twice.
    /// </summary>
    private static readonly List<WatchEntry> _entries = new();

    /// <summary>
    /// Guards RefreshWindowsAsync against re-entry, since both Load and the Refresh button start
    /// it; the button is disabled only while a refresh runs.
    /// </summary>
    private bool _refreshing;

    public frmSsmsWatch()
    {
        InitializeComponent();
    }

    private async void frmSsmsWatch_Load(object? sender, EventArgs e)
    {
        txtRecipients.Text = UiPreferences.Load().Recipients;
        // Rows are rebuilt for watches started from earlier dialogs, finished ones included,
        // because nothing here removes entries from the static list.
        foreach (var entry in _entries)
        {
            entry.Watch.Changed += OnWatchChanged;
            AddRow(entry);
        }
        tmrTick.Start();
        await RefreshWindowsAsync();
    }

    private void frmSsmsWatch_FormClosing(object? sender, FormClosingEventArgs e)
    {
        tmrTick.Stop();
        // Without this, the static watches would keep a reference to the closed form and keep
        // trying to post row updates to it.
        foreach (var entry in _entries)
        {
            entry.Watch.Changed -= OnWatchChanged;
        }
    }

    private async void btnRefresh_Click(object? sender, EventArgs e) => await RefreshWindowsAsync();

    private async Task RefreshWindowsAsync()
    {
        if (_refreshing)
        {
            return;
        }
        _refreshing = true;
        btnRefresh.Enabled = false;
        lblStatus.Text = "Looking for SSMS query windows...";
        try
        {
            // Off the UI thread: SSMS can be mid-query and briefly unresponsive.
            var find = Task.Run(SsmsWindowFinder.FindQueryWindows);
            // After 20 seconds the method returns without awaiting the find; that task keeps
            // running and its result is dropped, and the finally block still re-enables Refresh.
            if (await Task.WhenAny(find, Task.Delay(TimeSpan.FromSeconds(20))) != find)
            {
                lblStatus.Text = "SSMS didn't answer in time (it may be busy). Try Refresh again.";
                return;
            }
            var found = await find;

            lvWindows.BeginUpdate();
            lvWindows.Items.Clear();
            // Sorted by server, then by file name; a trailing asterisk marks a modified file, and
            // the last column shows "yes" for the tab in front.
            foreach (var w in found.OrderBy(w => w.Server).ThenBy(w => w.FileName))
            {
                var item = new ListViewItem(w.FileName + (w.IsModified ? "*" : string.Empty)) { Tag = w };
                item.SubItems.Add(w.Server);
                item.SubItems.Add(w.Database);
                item.SubItems.Add(w.Login);
                item.SubItems.Add(w.Spid.ToString());
                item.SubItems.Add(w.IsSelected ? "yes" : string.Empty);
                lvWindows.Items.Add(item);
            }
            lvWindows.EndUpdate();

            lblStatus.Text = found.Count == 0
                ? "No connected SSMS query windows found. Open a query window in SSMS, then Refresh."
                : $"{found.Count} query window(s) found.";
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Could not enumerate SSMS windows");
            lblStatus.Text = "Could not read SSMS: " + ex.Message;
        }
        finally
        {
            _refreshing = false;
            btnRefresh.Enabled = true;
            // Runs after every refresh because clearing the list drops any selection, so Watch
            // must be disabled again.
            UpdateButtons();
        }
    }

    private SsmsQueryWindow? SelectedWindow =>
        lvWindows.SelectedItems.Count == 1 ? lvWindows.SelectedItems[0].Tag as SsmsQueryWindow : null;

    private WatchEntry? SelectedEntry =>
        lvWatches.SelectedItems.Count == 1 ? lvWatches.SelectedItems[0].Tag as WatchEntry : null;

    private void lvWindows_SelectedIndexChanged(object? sender, EventArgs e) => UpdateButtons();

    private void lvWatches_SelectedIndexChanged(object? sender, EventArgs e) => UpdateButtons();

    private void UpdateButtons()
    {
        btnWatch.Enabled = SelectedWindow is not null;
        // Stop is enabled only for a selected watch that is not done; the pattern is false when
        // nothing is selected.
        btnStop.Enabled = SelectedEntry?.Watch is { IsDone: false };
    }

    private void btnWatch_Click(object? sender, EventArgs e)
    {
        var window = SelectedWindow;
        if (window is null)
        {
            return;
        }

        var recipients = UiPreferences.ParseRecipients(txtRecipients.Text);
        // Returns a message to show when the list is rejected, or null when it is acceptable.
        var rejected = PingMonitorValidator.ValidateRecipients(recipients);
        if (rejected is not null)
        {
            MessageBox.Show(this, rejected, "Email address",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            txtRecipients.Focus();
            return;
        }

        // A window counts as already watched only when process ID, SPID and server all match a
        // live watch; done watches are skipped, so a window can be watched again after its query
        // ends.
        if (_entries.Any(x => !x.Watch.IsDone
                              && x.Watch.Window.ProcessId == window.ProcessId
                              && x.Watch.Window.Spid == window.Spid
                              && x.Watch.Window.Server == window.Server))
        {
            lblStatus.Text = "That window is already being watched.";
            return;
        }

        // Recipients are saved only after validation and the duplicate check have both passed.
        new UiPreferences { Recipients = txtRecipients.Text.Trim() }.Save();

        var watch = new SsmsQueryWatch(window, recipients);
        var cts = new CancellationTokenSource();
        var entry = new WatchEntry(watch, cts);
        _entries.Add(entry);
        watch.Changed += OnWatchChanged;
        AddRow(entry);
        lblStatus.Text = $"Watching {window.FileName} on {window.Server}.";

        // The task is discarded, so the watch's outcome reaches the UI only through Changed; the
        // token source kept in the entry is what Stop cancels.
        _ = Task.Run(() => watch.RunAsync(cts.Token));
    }

    private void btnStop_Click(object? sender, EventArgs e)
    {
        SelectedEntry?.Cts.Cancel();
    }

    private void OnWatchChanged(SsmsQueryWatch watch)
    {
        // BeginInvoke throws without a window handle; the catch below covers the form closing
        // between this check and the call.
        if (IsDisposed || !IsHandleCreated)
        {
            return;
        }
        try
        {
            BeginInvoke(() => UpdateRow(watch));
        }
        catch (InvalidOperationException)
        {
            // The form is closing; the row no longer matters.
        }
    }

    private void AddRow(WatchEntry entry)
    {
        var item = new ListViewItem(entry.Watch.Window.FileName) { Tag = entry };
        // Four blank subitems make indices 1 to 4 valid for UpdateRow; index 0 is the item's own
        // text.
        for (int i = 0; i < 4; i++)
        {
            item.SubItems.Add(string.Empty);
        }
        lvWatches.Items.Add(item);
        UpdateRow(entry.Watch);
    }

    private void UpdateRow(SsmsQueryWatch watch)
    {
        foreach (ListViewItem item in lvWatches.Items)
        {
            if (item.Tag is WatchEntry entry && entry.Watch == watch)
            {
                item.SubItems[0].Text = watch.Window.FileName;
                // For example, server "srv" with database "db" shows "srv.db", and an empty
                // database shows just "srv".
                item.SubItems[1].Text = watch.Window.Server
                    + (watch.Window.Database.Length > 0 ? "." + watch.Window.Database : string.Empty);
                item.SubItems[2].Text = StateText(watch);
                item.SubItems[3].Text = watch.QueryDuration is { } duration
                    ? SsmsQueryWatch.FormatDuration(duration)
                    : string.Empty;
                item.SubItems[4].Text = watch.Detail;
                break;
            }
        }
        UpdateButtons();
    }

    /// <summary>
    /// Arm order matters: Finished and SessionLost come first, then any other done watch reads
    /// "Stopped" before Running is tested, so a cancelled running watch is not shown as running.
    /// </summary>
    private static string StateText(SsmsQueryWatch watch) => watch.State switch
    {
        SsmsWatchState.Finished => "Finished",
        SsmsWatchState.SessionLost => "Connection ended",
        _ when watch.IsDone => "Stopped",
        SsmsWatchState.Running => "Query running",
        _ => "Waiting to start",
    };

    /// <summary>
    /// Once a second, only the elapsed column of unfinished running watches is rewritten, so the
    /// query time advances between Changed events.
    /// </summary>
    private void tmrTick_Tick(object? sender, EventArgs e)
    {
        foreach (ListViewItem item in lvWatches.Items)
        {
            if (item.Tag is WatchEntry { Watch: { IsDone: false, State: SsmsWatchState.Running } } entry
                && entry.Watch.QueryDuration is { } elapsed)
            {
                item.SubItems[3].Text = SsmsQueryWatch.FormatDuration(elapsed);
            }
        }
    }

    /// <summary>
    /// Pairs a watch with the token source that cancels it; each row in the lower list carries one
    /// of these as its Tag.
    /// </summary>
    private sealed record WatchEntry(SsmsQueryWatch Watch, CancellationTokenSource Cts);
}

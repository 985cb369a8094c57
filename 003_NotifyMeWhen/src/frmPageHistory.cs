/*
 * Loads one watch's recorded page changes from the service into a list and shows the before and
 * after excerpts of the selected change side by side. A load runs when the form loads and on
 * Refresh. Each load clears and refills the list, then selects the first row, and that selection
 * event fills both text boxes through ShowChange. The summary column is sized to fill whatever
 * width the When column leaves.
 */
using System;
using System.Windows.Forms;
using NotifyMeWhen.Monitoring;
using NotifyMeWhen.UI;

namespace NotifyMeWhen;

// The changes a web page monitor has noticed, newest first. Selecting one shows what
// the page looked like before and after.
public partial class frmPageHistory : Form {
    private readonly string _watchId;

    public frmPageHistory(string watchId, string watchName) {
        InitializeComponent();
        _watchId = watchId;
        Text = "History - " + watchName;
    }

    private async void frmPageHistory_Load(object? sender, EventArgs e) {
        colWhen.Width = MonoDpi.LogicalToDeviceUnits(this, 140);
        lvChanges_Resize(null, EventArgs.Empty);
        splitText.SplitterDistance = Math.Max(splitText.Panel1MinSize, splitText.Width / 2);
        await LoadHistoryAsync();
        }

    private async void btnRefresh_Click(object? sender, EventArgs e) => await LoadHistoryAsync();

    private async System.Threading.Tasks.Task LoadHistoryAsync() {
        btnRefresh.Enabled = false;
        try {
          var result = await ServiceApiClient.GetPageHistoryAsync(_watchId);
          // The form can be closed while the request is awaited, so stop before touching its
          // controls.
          if (IsDisposed) return;

          lvChanges.BeginUpdate();
          // The list is cleared before the result is checked, so a failed refresh leaves no stale
          // rows.
          lvChanges.Items.Clear();
          if (!result.Ok || result.Value == null) {
            lvChanges.EndUpdate();
            lblStatus.Text = result.Error ?? "Could not load the history.";
            return;
            }

          foreach (PageChangeView change in result.Value) {
            // Tag holds the whole change, so a selection can read its excerpts directly.
            ListViewItem item = new ListViewItem(change.DetectedUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.CurrentCulture)) { Tag = change };
            item.SubItems.Add(change.Summary);
            lvChanges.Items.Add(item);
            }

          lvChanges.EndUpdate();
          lblStatus.Text = result.Value.Count == 0 ? "No changes seen yet." : $"{result.Value.Count} change(s), newest first.";
          // Selecting the first row raises SelectedIndexChanged, which shows it. With no rows, the
          // text boxes are cleared here instead.
          if (lvChanges.Items.Count > 0)
            lvChanges.Items[0].Selected = true;
          else
            ShowChange(null);
          }
        finally {
          // This also runs after an exception, but only while the form still exists.
          if (!IsDisposed) btnRefresh.Enabled = true;
          }
        }

    private void lvChanges_SelectedIndexChanged(object? sender, EventArgs e) {
        ShowChange(lvChanges.SelectedItems.Count == 1 ? lvChanges.SelectedItems[0].Tag as PageChangeView : null);
        }

    private void ShowChange(PageChangeView? change) {
        txtOld.Text = change == null ? string.Empty : Shown(change.OldExcerpt);
        txtNew.Text = change == null ? string.Empty : Shown(change.NewExcerpt);
        }

    private static string Shown(string? excerpt) {
        // A null or empty excerpt shows a placeholder. Otherwise "a ... b" becomes a, then a line
        // with "...", then b.
        if (string.IsNullOrEmpty(excerpt)) return "(not kept for this change)";

          // Show each part around " ... " on its own paragraph rather than running
          // the whole thing together on one line.
        return excerpt.Replace(" ... ", Environment.NewLine + "..." + Environment.NewLine);
        }

    private void lvChanges_Resize(object? sender, EventArgs e) {
        // The result never drops below 200 logical units. For example, a client width of 900 with
        // a When column of 140 gives 756.
        colSummary.Width = Math.Max(MonoDpi.LogicalToDeviceUnits(this, 200), lvChanges.ClientSize.Width - colWhen.Width - 4);
        }
    }

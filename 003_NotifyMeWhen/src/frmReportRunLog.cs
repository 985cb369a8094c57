/*
 * Loads the run history of one watch, whose Id is given to the constructor, from ServiceApiClient
 * and fills the list view with it. Both Load and the Refresh button call LoadRunsAsync, which
 * keeps Refresh disabled while its request awaits.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using NotifyMeWhen.Monitoring;
using NotifyMeWhen.UI;

namespace NotifyMeWhen;

// The runs of a scheduled report, newest first: when, how it ended, what it produced and how
// each send went.
public partial class frmReportRunLog : Form {
    /// <summary>
    /// This Id is sent with every request; the name given alongside it only sets the window title.
    /// </summary>
    private readonly string _watchId;

    public frmReportRunLog(string watchId, string watchName) {
        InitializeComponent();
        _watchId = watchId;
        Text = "Run log - " + watchName;
    }

    private async void frmReportRunLog_Load(object? sender, EventArgs e) => await LoadRunsAsync();

    private async void btnRefresh_Click(object? sender, EventArgs e) => await LoadRunsAsync();

    private async System.Threading.Tasks.Task LoadRunsAsync() {
        btnRefresh.Enabled = false;
        try {
          var result = await ServiceApiClient.GetReportRunsAsync(_watchId);
          if (IsDisposed) return;

          lvRuns.BeginUpdate();
          lvRuns.Items.Clear();
          // The list was cleared before the result was checked, so a failed load leaves it empty.
          // EndUpdate must still be called before returning.
          if (!result.Ok || result.Value == null) {
            lvRuns.EndUpdate();
            lblStatus.Text = result.Error ?? "Could not load the run log.";
            return;
            }

          foreach (ReportRunView run in result.Value) {
            ListViewItem item = new ListViewItem(run.StartedUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.CurrentCulture)) { Tag = run };
            item.SubItems.Add(run.Outcome);
            item.SubItems.Add(run.Rows.ToString(System.Globalization.CultureInfo.CurrentCulture));
            item.SubItems.Add(run.FileName ?? string.Empty);
            item.SubItems.Add(string.Join(", ", run.Deliveries.Select(d => d.Channel + ": " + d.Status)));
            // Shows the run's own error, else the first non-empty delivery error; a run without an
            // error whose second delivery failed shows that delivery's message.
            item.SubItems.Add(run.Error ?? run.Deliveries.Select(d => d.LastError).FirstOrDefault(m => !string.IsNullOrEmpty(m)) ?? string.Empty);
            lvRuns.Items.Add(item);
            }

          lvRuns.EndUpdate();
          lblStatus.Text = result.Value.Count == 0 ? "No runs yet." : $"{result.Value.Count} run(s), newest first.";
          }
        finally {
          // Re-enabled only while the form is still open.
          if (!IsDisposed) btnRefresh.Enabled = true;
          }
        }
    }

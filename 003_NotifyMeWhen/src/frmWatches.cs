using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using NotifyMeWhen.Monitoring;
using NotifyMeWhen.UI;

namespace NotifyMeWhen
{
    /// <summary>
    /// The watches window: lists the service's watches and lets the user add, edit, test and delete them.
    /// </summary>
    public partial class frmWatches : Form, IFitsAnySize
    {
        /// <summary>Lets picking a kind from the list.</summary>
        private sealed record KindItem(WatchTypeInfo Info)
        {
            public override string ToString() => Info.DisplayName;
        }

        private readonly Dictionary<string, Control> _fieldControls = new(StringComparer.Ordinal);
        private List<WatchTypeInfo> _types = new();
        private string _currentId;            // null for a new watch
        private bool _loadingFields;
        private bool _refreshing;
        private bool _sizingSplitter;
        private bool _userMovedSplitter;
        private const string ReportWatchType = "sql.report";
        private const string PageWatchType = "pagechange";
        private const int LABEL_WIDTH = 210;
        private const int LEFT_PAD = 6;
        private const int ROW_PAD = 8;
        private const int ROW_HEIGHT = 28;

        public frmWatches()
        {
            InitializeComponent();

            lblNotice.Resize += (_, _) => FitNotice();

            // Only a drag with the left mouse button counts as the user moving the splitter; our own sizing does not.
            splitMain.SplitterMoved += (_, _) => { if (!_sizingSplitter && MouseButtons == MouseButtons.Left) _userMovedSplitter = true; };
            splitMain.Resize += (_, _) => SizeSplitter();
        }

        /// <summary>
        /// Put the list/form divider about a fifth of the way down, unless the user has dragged it.
        /// </summary>
        private void SizeSplitter()
        {
            if (_userMovedSplitter || splitMain.Height <= 0) return;

            // Roughly a fifth of the height, kept between 90 and 200 logical pixels. For example,
            // 710 / 5 = 142, which is left as it is. The next line then fits it between
            // Panel1MinSize and Height - Panel2MinSize - SplitterWidth, which is 80..400 at 710.
            var distance = Math.Clamp(splitMain.Height / 5, MonoDpi.LogicalToDeviceUnits(this, 90), MonoDpi.LogicalToDeviceUnits(this, 200));
            distance = Math.Max(splitMain.Panel1MinSize, Math.Min(distance, splitMain.Height - splitMain.Panel2MinSize - splitMain.SplitterWidth));
            if (distance <= 0 || distance == splitMain.SplitterDistance) return;

            // This marks the SplitterMoved event that follows as our own, so it is not counted as
            // a user drag.
            _sizingSplitter = true;
            // If the container rejects the distance, for example while it is too small for both
            // minimum sizes, the current layout is kept.
            try { splitMain.SplitterDistance = distance; }
            catch (InvalidOperationException) { }
            finally { _sizingSplitter = false; }
        }

        private WatchTypeInfo CurrentType => (cboKind.SelectedItem as KindItem)?.Info;

        private async void frmWatches_Load(object sender, EventArgs e)
        {
            // Remember who the alerts go to between runs.
            txtRecipients.Text = UiPreferences.Load().Recipients;
            SizeSplitter();

            var types = await ServiceApiClient.GetWatchTypesAsync();
            if (!types.Ok || types.Value == null)
            {
                lblStatus.Text = types.Error ?? "Could not load the kinds of watch from the service.";
                return;
            }

            _types = types.Value.OrderBy(t => t.DisplayName, StringComparer.OrdinalIgnoreCase).ToList();
            cboKind.Items.AddRange(_types.Select(t => new KindItem(t)).ToArray());
            // Selecting an item raises cboKind_SelectedIndexChanged. That builds the first kind's
            // fields and its default interval.
            cboKind.SelectedIndex = 0;

            // The timer starts before the first refresh is awaited. _refreshing keeps a tick from
            // overlapping that first call.
            tmrRefresh.Start();
            await RefreshAsync();
        }

        /// <summary>
        /// Stopping the timer keeps ticks from starting requests against a closing form.
        /// </summary>
        private void frmWatches_FormClosing(object sender, FormClosingEventArgs e) => tmrRefresh.Stop();

        private async void tmrRefresh_Tick(object sender, EventArgs e) => await RefreshAsync();

        // ---- The list ---------------------------------------------------

        private async Task RefreshAsync()
        {
            if (_refreshing) return;            // a slow answer must not overlap the next tick
            _refreshing = true;
            try
            {
                var result = await ServiceApiClient.GetWatchesAsync();
                // The window may have closed while the request was pending. Its controls must not
                // be touched then.
                if (IsDisposed) return;
                if (!result.Ok || result.Value == null)
                {
                    lblStatus.Text = result.Error ?? "Could not load the watches.";
                    return;
                }

                var keep = _currentId;

                // Clearing and refilling the list raises SelectedIndexChanged for every change.
                // This flag makes that handler return early, so a refresh never reloads the form
                // over what the user is typing.
                _loadingFields = true;
                lvWatches.BeginUpdate();
                lvWatches.Items.Clear();

                foreach (var watch in result.Value)
                {
                    var item = new ListViewItem(watch.Config.Name) { Tag = watch };
                    item.SubItems.Add(watch.TypeName);
                    item.SubItems.Add(watch.State);
                    item.SubItems.Add(watch.Detail ?? string.Empty);
                    // Service times are shown in local time. A null time leaves the cell empty.
                    item.SubItems.Add(watch.Since?.ToLocalTime().ToString("MM-dd HH:mm:ss") ?? string.Empty);
                    item.SubItems.Add(watch.LastCheckAt?.ToLocalTime().ToString("HH:mm:ss") ?? string.Empty);

                    // States not listed here keep the list's default colour.
                    item.ForeColor = watch.State switch
                    {
                        "ALERT" => Color.Firebrick,
                        "Error" => Color.DarkOrange,
                        "OK" => Color.DarkGreen,
                        "Disabled" => SystemColors.GrayText,
                        _ => item.ForeColor
                    };

                    lvWatches.Items.Add(item);
                    // Reselects the watch being edited by its id, so the selection survives the
                    // list being rebuilt every tick. A watch deleted elsewhere simply ends up with
                    // no row selected.
                    if (watch.Config.Id == keep) item.Selected = true;
                }

                lvWatches.EndUpdate();
                _loadingFields = false;

                lblStatus.Text = result.Value.Count == 0
                    ? "No watches yet. Pick a kind below, fill it in, and click Save."
                    : $"{result.Value.Count} watch(es). State updates every few seconds.";
            }
            finally
            {
                // This is set again here because an exception between BeginUpdate and the normal
                // reset would otherwise leave selection handling switched off for good.
                _loadingFields = false;
                _refreshing = false;
            }
        }

        private void lvWatches_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (_loadingFields) return;

            if (lvWatches.SelectedItems.Count != 1
                || lvWatches.SelectedItems[0].Tag is not WatchView view)
            {
                btnDelete.Enabled = false;
                UpdateRunLogButton();
                return;
            }

            var config = view.Config;
            var kind = cboKind.Items.Cast<KindItem>().FirstOrDefault(k => k.Info.Type == config.Type);
            // The form and _currentId keep their previous contents, so Save still applies to the
            // watch shown before.
            if (kind == null) return;            // a kind this app does not know about - leave it alone

            _currentId = config.Id;
            // Setting cboKind.SelectedItem raises cboKind_SelectedIndexChanged. Without this flag
            // that handler would clear _currentId and the fields, turning the selected watch into
            // a new one.
            _loadingFields = true;               // keeps the kind change below from starting a new watch
            cboKind.SelectedItem = kind;
            ShowKind(kind.Info, config.Settings);
            _loadingFields = false;

            txtName.Text = config.Name;
            chkEnabled.Checked = config.Enabled;
            // The saved interval may fall outside this kind's limits. It is clamped rather than
            // letting NumericUpDown throw.
            numCheck.Value = Math.Clamp(config.CheckSeconds, (int)numCheck.Minimum, (int)numCheck.Maximum);
            txtRecipients.Text = string.Join(", ", config.Recipients);
            txtResult.Clear();
            btnDelete.Enabled = true;
            UpdateRunLogButton();
        }

        private void UpdateRunLogButton()
        {
            var type = CurrentType?.Type;
            var isReport = type == ReportWatchType;
            var isPage = type == PageWatchType;

            // A page watch swaps the report's Run log for History, the same seat at the button bar.
            btnRunLog.Text = type == PageWatchType ? "History..." : "Run log...";
            // The button only appears for report and page watches.
            btnRunLog.Visible = isReport || isPage;
            // The log only exists for a saved watch, so a new one shows the button disabled.
            btnRunLog.Enabled = (isReport || isPage) && _currentId != null;
        }

        private void btnRunLog_Click(object sender, EventArgs e)
        {
            if (_currentId == null) return;

            if (CurrentType?.Type == ReportWatchType)
            {
                // pending #9: using var dlg = new frmReportRunLog(_currentId, txtName.Text);
                // pending #9: dlg.ShowDialog(this);
            }
            else if (CurrentType?.Type == PageWatchType)
            {
                using var dlg = new frmPageHistory(_currentId, txtName.Text);
                dlg.ShowDialog(this);
            }
        }

        private void cboKind_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (_loadingFields || CurrentType is not WatchTypeInfo info) return;

            // Changing the kind while a saved watch is selected means "a new watch of this kind".
            _currentId = null;
            // Clearing the selection raises lvWatches_SelectedIndexChanged with no row selected.
            // That only disables Delete.
            lvWatches.SelectedItems.Clear();
            btnDelete.Enabled = false;

            ShowKind(info, null);
            numCheck.Value = Math.Clamp(info.DefaultCheckSeconds, (int)numCheck.Minimum, (int)numCheck.Maximum);
            txtName.Clear();
            txtResult.Clear();
            UpdateRunLogButton();
        }

        private void ShowKind(WatchTypeInfo info, Dictionary<string, string> values)
        {
            lblDescription.Text = info.Description;
            lblNotice.Text = info.Notice ?? string.Empty;
            FitNotice();
            // The minimum is set here, before callers clamp and assign the kind's default
            // interval, so the clamp uses the new kind's bounds.
            numCheck.Minimum = Math.Max(1, info.MinCheckSeconds);
            BuildFields(info, values);
        }

        private bool _fitting;

        /// <summary>
        /// Give the notice the height its wrapped text needs (within limits) and move the top of the fields panel
        /// to just below it, keeping the panel's bottom where it was.
        /// </summary>
        private void FitNotice()
        {
            // Setting lblNotice.Height raises Resize, which calls this method again. The flag
            // stops that recursion. A zero width would measure every word on its own line.
            if (_fitting || lblNotice.Width <= 0) return;
            _fitting = true;

            try
            {
                var height = TextRenderer.MeasureText(lblNotice.Text, lblNotice.Font,
                    new Size(lblNotice.Width, 0), TextFormatFlags.WordBreak | TextFormatFlags.NoPadding).Height + 4;
                // The height is kept between 36 and 120 pixels. For example, a two-line notice
                // measuring 34 plus 4 becomes 38, while a blank notice still keeps 36.
                height = Math.Clamp(height, 36, 120);

                var bottom = pnlFields.Bottom;                 // the button bar does not move
                lblNotice.Height = height;
                // The panel keeps at least 60 pixels even if a tall notice would push its top
                // below the button bar.
                pnlFields.SetBounds(pnlFields.Left, lblNotice.Bottom + 4, pnlFields.Width,
                    Math.Max(60, bottom - (lblNotice.Bottom + 4)));
            }
            finally { _fitting = false; }
        }

        private void BuildFields(WatchTypeInfo info, Dictionary<string, string> values)
        {
            pnlFields.SuspendLayout();
            // The controls are copied to a list first, because disposing a control removes it from
            // the collection being enumerated.
            foreach (var control in pnlFields.Controls.Cast<Control>().ToList())
                control.Dispose();
            pnlFields.Controls.Clear();
            _fieldControls.Clear();

            // Input width is the panel width minus the label column, but never below 300. For
            // example, 946 - 210 - 24 = 712.
            var wide = Math.Max(300, pnlFields.ClientSize.Width - LABEL_WIDTH - 24);
            var y = LEFT_PAD;

            foreach (var field in info.Fields)
            {
                var label = new Label
                {
                    Text = field.Label + (field.Required ? " *" : string.Empty),
                    Location = new Point(LEFT_PAD, y + 4),
                    Size = new Size(LABEL_WIDTH - 10, 20),
                    AutoEllipsis = true
                };

                // A saved value wins. A new watch, or a key missing from the saved settings, takes
                // the field's default.
                var current = values != null && values.TryGetValue(field.Key, out var v) ? v : field.Default;
                var control = CreateControl(field, current, LABEL_WIDTH, y, wide, out var rowHeight);
                // Keys are compared ordinally. A duplicate key replaces the earlier control, so
                // only the last one is read back.
                _fieldControls[field.Key] = control;
                pnlFields.Controls.Add(label);
                pnlFields.Controls.Add(control);
                y += rowHeight;

                if (!string.IsNullOrWhiteSpace(field.Hint))
                {
                    var hint = new Label
                    {
                        Text = field.Hint,
                        ForeColor = SystemColors.GrayText,
                        Location = new Point(LABEL_WIDTH, y - 2),
                        AutoSize = false,
                        Width = wide
                    };
                    // Grow to the hint's own line count and push the next row down.
                    var hintSize = TextRenderer.MeasureText(field.Hint, hint.Font, new Size(wide, 0), TextFormatFlags.WordBreak);
                    hint.Height = hintSize.Height + 4;
                    pnlFields.Controls.Add(hint);
                    y += hint.Height;
                }

                y += ROW_PAD;
            }

            pnlFields.ResumeLayout();
        }

        private Control CreateControl(WatchField field, string current, int left, int y, int width, out int rowHeight)
        {
            rowHeight = ROW_HEIGHT;

            switch (field.Kind)
            {
                case "MultiLine":
                    rowHeight = 92;
                    return new TextBox
                    {
                        Text = current,
                        Multiline = true,
                        AcceptsReturn = true,
                        ScrollBars = ScrollBars.Vertical,
                        Location = new Point(left, y),
                        Size = new Size(width, 88),
                        Anchor = AnchorStyles.Left | AnchorStyles.Top | AnchorStyles.Right
                    };

                case "Number":
                    var number = new NumericUpDown
                    {
                        Minimum = field.Min ?? 0,
                        Maximum = field.Max ?? 1000000,
                        DecimalPlaces = 0,
                        Location = new Point(left, y),
                        Size = new Size(110, 23)
                    };
                    // The value is parsed with the invariant culture to match ReadValue, which
                    // writes it the same way. Unparsable or empty text becomes the minimum, and
                    // out-of-range values are clamped.
                    number.Value = decimal.TryParse(current, System.Globalization.NumberStyles.Number,
                        System.Globalization.CultureInfo.InvariantCulture, out var n)
                        ? Math.Clamp(n, number.Minimum, number.Maximum)
                        : number.Minimum;
                    return number;

                case "Bool":
                    return new CheckBox
                    {
                        Checked = bool.TryParse(current, out var b) && b,
                        Location = new Point(left, y + 2),
                        AutoSize = true
                    };

                case "Choice":
                    var combo = new ComboBox
                    {
                        DropDownStyle = ComboBoxStyle.DropDownList,
                        Location = new Point(left, y),
                        Size = new Size(Math.Min(width, 420), 23)
                    };
                    combo.Items.AddRange((field.Choices ?? new List<string>()).Cast<object>().ToArray());
                    // The match is exact and case-sensitive.
                    var pick = (field.Choices ?? new List<string>()).FindIndex(c => c == current);
                    if (pick < 0 && !string.IsNullOrEmpty(current))
                    {
                        combo.Items.Add(current);    // keep a value that is no longer offered
                        pick = combo.Items.Count - 1;
                    }
                    // With no match and no saved value, the first choice is selected, or nothing
                    // if there are no choices.
                    combo.SelectedIndex = pick >= 0 ? pick : (combo.Items.Count > 0 ? 0 : -1);
                    return combo;

                case "Password":
                    return new TextBox
                    {
                        Text = current,
                        UseSystemPasswordChar = true,
                        Location = new Point(left, y),
                        Size = new Size(Math.Min(width, 420), 23)
                    };

                case "Cron":
                {
                    // The box takes the panel's font, and the row takes the box's preferred height.
                    var cronText = new TextBox
                    {
                        Text = current,
                        Dock = DockStyle.Fill,
                        Name = "cron",
                        Font = pnlFields.Font
                    };
                    // The height is at least 24, even with a small font.
                    var boxHeight = Math.Max(24, cronText.PreferredHeight);

                    var row = new Panel { Location = new Point(left, y), Size = new Size(Math.Min(width, 520), boxHeight), Anchor = AnchorStyles.Left | AnchorStyles.Top };
                    rowHeight = Math.Max(rowHeight, boxHeight + 4);

                    var build = new Button { Text = "Build...", Dock = DockStyle.Right, Width = 82 };
                    build.Click += (_, _) =>
                    {
                        // pending #9: using var dlg = new frmCronBuilder(cronText.Text);
                        // pending #9: if (dlg.ShowDialog(this) == DialogResult.OK)
                        // pending #9:     cronText.Text = dlg.Expression;
                    };

                    row.Controls.Add(cronText);
                    row.Controls.Add(build);
                    return row;
                }

                case "Path":
                {
                    var row = new Panel { Location = new Point(left, y), Size = new Size(width, 24), Anchor = AnchorStyles.Left | AnchorStyles.Top | AnchorStyles.Right };
                    // ReadValue finds the text box inside this row by this name. The two must stay
                    // the same.
                    var text = new TextBox { Text = current, Dock = DockStyle.Fill, Name = "path" };
                    var browse = new Button { Text = "Browse...", Dock = DockStyle.Right, Width = 82 };
                    browse.Click += (_, _) => BrowseFor(text);
                    row.Controls.Add(text);
                    row.Controls.Add(browse);
                    return row;
                }

                default:
                    return new TextBox
                    {
                        Text = current,
                        Location = new Point(left, y),
                        Size = new Size(width, 23),
                        Anchor = AnchorStyles.Left | AnchorStyles.Top | AnchorStyles.Right
                    };
            }
        }

        private void BrowseFor(TextBox target)
        {
            // A file or a folder - offer both, since a watch may target either.
            var menu = new ContextMenuStrip();
            menu.Items.Add("Choose a folder...", null, (_, _) =>
            {
                // Folder text that does not exist leaves the dialog at its own starting place.
                using var dlg = new FolderBrowserDialog { InitialDirectory = Directory.Exists(target.Text) ? target.Text : string.Empty };
                if (dlg.ShowDialog(this) == DialogResult.OK) target.Text = dlg.SelectedPath;
            });
            menu.Items.Add("Choose a file...", null, (_, _) =>
            {
                // A path that does not exist yet can still be chosen.
                using var dlg = new OpenFileDialog { CheckFileExists = false };
                if (dlg.ShowDialog(this) == DialogResult.OK) target.Text = dlg.FileName;
            });
            // The menu opens at the mouse pointer, next to the Browse button that was clicked.
            menu.Show(Cursor.Position);
        }

        /// <summary>
        /// Each case must match the control type CreateControl builds for that Kind, or the cast
        /// throws. Unknown kinds fall back to the control's Text.
        /// </summary>
        private static string ReadValue(WatchField field, Control control) => field.Kind switch
        {
            "Number" => ((NumericUpDown)control).Value.ToString(System.Globalization.CultureInfo.InvariantCulture),
            "Bool" => ((CheckBox)control).Checked ? "true" : "false",
            "Choice" => ((ComboBox)control).SelectedItem?.ToString() ?? string.Empty,
            "Path" => control.Controls.Find("path", false).FirstOrDefault()?.Text ?? string.Empty,
            "Cron" => control.Controls.Find("cron", false).FirstOrDefault()?.Text ?? string.Empty,
            _ => control.Text
        };

        private WatchConfig ReadConfig(out WatchTypeInfo info, out string error)
        {
            info = CurrentType;
            error = null;
            if (info == null)
            {
                error = "Choose a kind of watch.";
                return null;
            }

            var values = new Dictionary<string, string>(StringComparer.Ordinal);
            // A field without a control, which can happen if the kind changed without rebuilding,
            // is left out of the settings rather than sent empty.
            foreach (var field in info.Fields)
                if (_fieldControls.TryGetValue(field.Key, out var control))
                    values[field.Key] = ReadValue(field, control);

            var config = WatchValidator.Normalize(new WatchConfig
            {
                Id = _currentId ?? string.Empty,
                Type = info.Type,
                Name = string.IsNullOrWhiteSpace(txtName.Text) ? info.DisplayName : txtName.Text,
                Enabled = chkEnabled.Checked,
                CheckSeconds = (int)numCheck.Value,
                Recipients = UiPreferences.ParseRecipients(txtRecipients.Text),
                Settings = values
            }, info);

            // Validation runs on the normalized config, so its messages describe what would
            // actually be saved.
            error = WatchValidator.Validate(config, info);
            return error == null ? config : null;
        }

        // ---- Buttons ----------------------------------------------------

        private void btnNew_Click(object sender, EventArgs e)
        {
            _currentId = null;
            lvWatches.SelectedItems.Clear();
            btnDelete.Enabled = false;

            if (CurrentType is { } info)
            {
                ShowKind(info, null);
                numCheck.Value = Math.Clamp(info.DefaultCheckSeconds, (int)numCheck.Minimum, (int)numCheck.Maximum);
            }
            txtName.Clear();
            chkEnabled.Checked = true;
            txtResult.Clear();
            UpdateRunLogButton();
            txtName.Focus();
        }

        private async void btnSave_Click(object sender, EventArgs e)
        {
            var config = ReadConfig(out _, out var error);
            if (config == null)
            {
                MessageBox.Show(this, error, "Watch", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            btnSave.Enabled = false;
            try
            {
                var result = await ServiceApiClient.SaveWatchAsync(config);
                if (IsDisposed) return;
                if (!result.Ok || result.Value == null)
                {
                    MessageBox.Show(this, result.Error ?? "The watch could not be saved.", "Watch", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // Keeping the id the service returned makes the next Save update this watch
                // instead of adding another.
                _currentId = result.Value.Id;

                // Remember the recipients.
                new UiPreferences { Recipients = txtRecipients.Text.Trim() }.Save();

                btnDelete.Enabled = true;
                UpdateRunLogButton();
                // The refresh reselects the saved row through _currentId.
                await RefreshAsync();
                lblStatus.Text = $"Saved '{config.Name}'.";
            }
            finally
            {
                // On a closed form the button is disposed - leave it alone
                if (!IsDisposed) btnSave.Enabled = true;
            }
        }

        private async void btnTest_Click(object sender, EventArgs e)
        {
            var config = ReadConfig(out _, out var error);
            if (config == null)
            {
                MessageBox.Show(this, error, "Watch", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            btnTest.Enabled = false;
            // While the test runs, the button is disabled so a second click cannot start another
            // check.
            txtResult.Text = "Testing... (one real check; nothing is saved or emailed)";
            try
            {
                var result = await ServiceApiClient.TestWatchAsync(config);
                if (IsDisposed) return;
                if (!result.Ok || result.Value == null)
                {
                    txtResult.Text = "Test failed: " + (result.Error ?? "no answer from the service.");
                    return;
                }

                var r = result.Value;
                var lines = new List<string> { (r.Ok ? "Works" : "Problem") + ": " + r.State + (string.IsNullOrWhiteSpace(r.Detail) ? string.Empty : " - " + r.Detail) };
                // The error is shown on its own line only when it adds something beyond the detail
                // already shown.
                if (r.Error != null && r.Error != r.Detail) lines.Add(r.Error);
                if (r.WouldAlert.Count > 0) lines.Add("It would email now: " + string.Join(" | ", r.WouldAlert));

                txtResult.Text = string.Join(Environment.NewLine, lines);
            }
            finally
            {
                if (!IsDisposed) btnTest.Enabled = true;
            }
        }

        private async void btnDelete_Click(object sender, EventArgs e)
        {
            if (_currentId == null) return;
            // The name is taken now because btnNew_Click clears the name box before the status
            // message is shown.
            var name = txtName.Text;

            if (MessageBox.Show(this, $"Delete the watch '{name}'?", "Watch", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;

            var result = await ServiceApiClient.DeleteWatchAsync(_currentId);
            // A failed delete keeps the form as it was, so the user can try again.
            if (IsDisposed) return;             // closed mid-flight - the delete still ran, do not touch the disposed form
            if (!result.Ok)
            {
                MessageBox.Show(this, result.Error ?? "The watch could not be deleted.", "Watch", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // This resets the form to a blank watch of the current kind, so _currentId no longer
            // points at the deleted watch.
            btnNew_Click(null, EventArgs.Empty);
            await RefreshAsync();
            lblStatus.Text = $"Deleted '{name}'.";
        }
    }
}

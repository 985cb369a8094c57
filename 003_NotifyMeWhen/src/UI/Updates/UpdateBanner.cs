using System.ComponentModel;
using System.Diagnostics;
using Serilog;
using System.Text.RegularExpressions;

namespace NotifyMeWhen.UI.Updates;

/// <summary>
/// The dialog's update bar: an update banner def!70 and a Ratchet tip notice.
///
/// Layout notes: every row is wrapped in a TableLayoutPanel; the banner measures against the width the list
/// below it actually gets (the dialog makes list + banner share one content width) and turns into a
/// 200-logical-pixel scroll box (def!72) when the notices don't fit; and a notice closes with no gap -
/// refreshing rebuilds the rows and re-runs <see cref="FitHeight"/> (def!70).
/// </summary>
[System.Diagnostics.CodeAnalysis.SuppressMessage(
    "Design", "CA1001:Types that own disposable fields should be disposable",
    Justification = "Disposed with the UpdateDialog that hosts it (a banner's rows are added to the dialog's controls).")]
internal sealed partial class UpdateBanner : UserControl
{
    private readonly NotifyMeWhenUpdates _updates;

    /// <summary>Def!70: the most logical pixels the banner grows to before it scrolls.</summary>
    internal const int MaxLogicalHeight = 200;

    private bool _fitting;
    /// <summary>
    /// The outer table has one full-width column and grows and shrinks with its rows, so its
    /// preferred height is the sum of the notice rows.
    /// </summary>
    private readonly TableLayoutPanel _rows = new() { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, ColumnCount = 1, Margin = Padding.Empty };
    private int _fittedWidth = -1;

    public UpdateBanner(NotifyMeWhenUpdates updates)
    {
        _updates = updates;
        Dock = DockStyle.Top;
        // Height stays 0 until FitHeight measures the notices, so a banner with no notices takes
        // no space even while shown.
        AutoSize = false; AutoScroll = false; Height = 0;   // measured when there are notices
        Padding = new Padding(10, 4, 10, 5);
        BackColor = SystemColors.Info; ForeColor = SystemColors.InfoText;
        Visible = false;
        AccessibleName = "Update messages";
        _rows.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        Controls.Add(_rows);
    }

    /// <summary>The pixel height the current notices want.</summary>
    internal int ContentHeight => _rows.Controls.Count == 0 ? 0
        : _rows.GetPreferredSize(new Size(Math.Max(1, ClientSize.Width - Padding.Horizontal), 0)).Height + Padding.Vertical;

    internal int NoticeCount => _rows.Controls.Count;

    /// <summary>Rebuilds the notices due right now (marks the Ratchet tip shown).</summary>
    public void RefreshNotices()
    {
        _rows.SuspendLayout();
        // The list is copied before removing, because removing from Controls while enumerating it
        // would change the collection mid-loop.
        foreach (Control c in _rows.Controls.Cast<Control>().ToList())
        {
            _rows.Controls.Remove(c); c.Dispose();
        }
        // RowCount is reset as well, since AddRow uses it as the next free row index; a stale
        // count would leave empty rows above the new notices.
        _rows.RowStyles.Clear(); _rows.RowCount = 0;

        if (_updates.NewVersionDue)
        {
            AddRow(NewVersionRow());
        }
        if (_updates.RatchetTipDue)
        {
            AddRow(RatchetRow());
            // The tip is marked shown only once its row is actually built, so a tip that is not
            // due is never recorded as displayed.
            _updates.RatchetTipDisplayed();
        }

        _rows.ResumeLayout(false);
        Visible = _rows.Controls.Count > 0;
        // Clearing the fitted width makes FitHeight measure again even when the width has not
        // changed, because the rows themselves are new.
        _fittedWidth = -1;       // the list width may differ from last fit
        FitHeight();             // def!70: no gap left behind if a notice's link was just closed away
    }

    /// <summary>Sizes the banner to its notices - height from measuring the rows as they'll draw at
    /// the width the list below gets, wrapping to at most 200 logical pixels and scrolling past that
    /// (def!72). Idempotent, and guarded against the layout events it triggers.</summary>
    private void FitHeight()
    {
        // Setting Height and AutoScroll raises size and layout events that call back into
        // FitHeight; this flag stops that re-entry.
        if (_fitting) return;
        _fitting = true;
        try
        {
            // The width is recorded before measuring, so OnSizeChanged skips the resize that
            // FitHeight itself causes.
            _fittedWidth = Width;
            if (_rows.Controls.Count == 0)
            {
                AutoScroll = false; Height = 0; return;
            }
            // The cap is scaled with the current DPI, so it stays 200 logical pixels; at 150% that
            // is 300 device pixels.
            int cap = MonoDpi.LogicalToDeviceUnits(this, MaxLogicalHeight);
            // NotifyMeWhenDialog shares one content width between the list and this banner, so the
            // banner's own width is the width the list will get.
            int inner = Math.Max(1, Width - Padding.Horizontal);
            int measured = MeasureRows(inner) + Padding.Vertical;
            bool scroll = measured > cap;
            // Once the banner scrolls, the vertical scroll bar takes width from the rows, so they
            // are measured again at the narrower width for their wrapping to match.
            if (scroll) MeasureRows(Math.Max(1, inner - MonoDpi.VerticalScrollBarWidthForDpi(MonoDpi.DeviceDpi(this))));
            AutoScroll = scroll;
            Height = scroll ? cap : measured;
            // Any earlier measurement at the full width is replaced by this layout at the final
            // width.
            _rows.PerformLayout();      // re-lay the rows at the final width
        }
        finally
        {
            _fitting = false;
        }
    }

    /// <summary>Measures the rows at the width they'll draw: the row tables are pinned to it, and the
    /// wrapping labels measure against it explicitly.</summary>
    private int MeasureRows(int width)
    {
        foreach (TableLayoutPanel row in _rows.Controls.OfType<TableLayoutPanel>())
        {
            // Setting both minimum and maximum width fixes each row at exactly this width, so its
            // preferred height comes from wrapping at it.
            row.MinimumSize = new Size(width, 0);
            row.MaximumSize = new Size(width, 0);
            foreach (Label l in row.Controls.OfType<Label>())
            {
                // A height of 0 in MaximumSize leaves height open, so each label wraps at this
                // width and grows downward.
                l.MaximumSize = new Size(width, 0);
            }
        }
        return _rows.GetPreferredSize(new Size(width, 0)).Height;
    }

    protected override void OnSizeChanged(EventArgs e)
    {
        base.OnSizeChanged(e);
        // Only a real width change triggers a refit; a height change from FitHeight alone does
        // not.
        if (Width != _fittedWidth) FitHeight();     // the dialog changed the shared content width
    }

    protected override void OnFontChanged(EventArgs e)
    {
        base.OnFontChanged(e);
        // A new font or DPI changes the text metrics at the same width, so the fitted width is
        // cleared to force a fresh measure.
        _fittedWidth = -1; FitHeight();
    }

    protected override void OnDpiChangedAfterParent(EventArgs e)
    {
        base.OnDpiChangedAfterParent(e);
        _fittedWidth = -1; FitHeight();
    }

    private void AddRow(Control row)
    {
        _rows.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        // The post-increment places the row at the current count and then advances it, so rows
        // keep the order they were added in.
        _rows.Controls.Add(row, 0, _rows.RowCount++);
    }

    private Control NewVersionRow()
    {
        FlowLayoutPanel actions = Actions();
        string? notes = _updates.ReleaseNotesUrl;
        if (notes is not null)
        {
            actions.Controls.Add(Link("Release notes", () => Open(notes)));
        }
        actions.Controls.Add(Link("Skip this version", _updates.SkipThisVersion));
        actions.Controls.Add(Link("Don't show update messages", () => _updates.SetMessages(false, false)));
        actions.Controls.Add(Link("Close", _updates.CloseNewVersionNotice));
        Control text = NoticeText(_updates.NewVersionText);
        // The bold font is a new Font built from the banner's font.
        text.Font = new Font(Font, FontStyle.Bold);
        return Row(text, null, actions);
    }

    private Control RatchetRow()
    {
        FlowLayoutPanel actions = Actions();
        // The result line starts hidden and only appears after an add attempt, which is why the
        // height has to be refit then.
        var result = new WrapLabel { Dock = DockStyle.Fill, Visible = false, Margin = new Padding(0, 0, 0, 2) };
        if (_updates.CanAddToRatchet)
        {
            var add = new Button { Text = "Add to Ratchet", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Margin = new Padding(0, 0, 10, 0), UseVisualStyleBackColor = true };
            add.Click += async (_, _) =>
            {
                add.Enabled = false;
                (bool ok, string message) = await _updates.AddToRatchetAsync();
                // This runs after an await, when the dialog may already have disposed the row, so
                // no disposed control is touched.
                if (result.IsDisposed)
                {
                    // The dialog closed while the add was in flight - there's nothing left to tell.
                    return;
                }
                result.Text = message; result.Visible = true;
                add.Enabled = !ok;      // re-arm a failed add; an added trigger stays disabled
                _fittedWidth = -1;      // the result line grew the banner: sync the height (def!70)
                FitHeight();
            };
            actions.Controls.Add(add);
        }
        actions.Controls.Add(Link("Remind me later", _updates.RemindLater));
        actions.Controls.Add(Link("Don't show again", _updates.DontShowRatchetTipAgain));
        actions.Controls.Add(Link("Don't show update messages", () => _updates.SetMessages(false, false)));
        return Row(NoticeText(_updates.RatchetTipText), result, actions);
    }

    private static TableLayoutPanel Row(Control text, Control? result, Control actions)
    {
        var r = new TableLayoutPanel
        {
            Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 1, RowCount = 3, Margin = new Padding(0, 2, 0, 2)
        };
        // Each row has a single column; MeasureRows pins the row's width, so the text wraps inside
        // it.
        r.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        for (int i = 0; i < 3; i++) r.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        r.Controls.Add(text, 0, 0);
        if (result is not null)
        {
            r.Controls.Add(result, 0, 1);
        }
        r.Controls.Add(actions, 0, 2);
        return r;
    }

    private static FlowLayoutPanel Actions() => new()
    {
        Dock = DockStyle.Fill, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
        WrapContents = true, Margin = Padding.Empty
    };

    private static WrapLinkLabel NoticeText(string text)
    {
        var label = new WrapLinkLabel { Text = text, Dock = DockStyle.Fill, Margin = new Padding(0, 2, 0, 2) };
        // A LinkLabel starts with one link over the whole text; clearing it means only the URLs
        // found below can be clicked.
        label.Links.Clear();                         // LinkLabel's default whole-text link
        foreach (Match m in WebLink().Matches(text))
        {
            string url = m.Value.TrimEnd('.', ',', ';', ':', ')', '!', '?');   // keep sentence punctuation
            label.Links.Add(m.Index, url.Length, url);
        }
        // LinkData may be null or not a string; Open gives up on anything that is not a web link.
        label.LinkClicked += (_, e) => Open(e.Link?.LinkData as string);
        return label;
    }

    private static LinkLabel Link(string text, Action click)
    {
        var link = new LinkLabel { Text = text, AutoSize = true, Margin = new Padding(0, 4, 14, 2) };
        link.LinkClicked += (_, _) => click();
        return link;
    }

    /// <summary>A notice's link: only http/https links open, in the shell - a mangled or hijacked
    /// link must not start an arbitrary process.</summary>
    internal static void Open(string? url)
    {
        // Open only goes ahead when NotifyMeWhenUpdates.IsWebLink accepts the URL, so nothing else
        // is passed to the shell.
        if (!NotifyMeWhenUpdates.IsWebLink(url)) return;
        try
        {
            using Process? p = Process.Start(new ProcessStartInfo(url!) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or IOException)
        {
            // A failed open is logged and otherwise ignored, so the banner stays usable.
            Log.Warning(ex, "Could not open {Url}", url);
        }
    }

    [GeneratedRegex(@"https?://\S+", RegexOptions.IgnoreCase)]
    private static partial Regex WebLink();

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        using (var pen = new Pen(SystemColors.ControlDark))
        {
            // A one-pixel line along the bottom edge separates the banner from the list below.
            e.Graphics.DrawLine(pen, 0, Height - 1, Width, Height - 1);
        }
    }
}

/// <summary>A Label that sizes to its text wrapped at its proposed width, for the def!70 banner rows.</summary>
internal class WrapLabel : Label
{
    public WrapLabel() => AutoSize = true;

    public override Size GetPreferredSize(Size proposedSize) =>
        WrapLinkLabel.Wrapped(this, proposedSize, base.GetPreferredSize);
}

/// <summary>A LinkLabel that sizes to its text wrapped at its proposed width (WrapLabel's link twin),
/// for the def!70 banner rows. <see cref="Wrapped"/> is static so WrapLabel can share it.</summary>
[System.Diagnostics.CodeAnalysis.SuppressMessage(
    "Design", "CA1001:Types that own disposable fields should be disposable",
    Justification = "Disposed with the parent UpdateBanner / UpdateDialog.")]
internal class WrapLinkLabel : LinkLabel
{
    public WrapLinkLabel() => AutoSize = true;

    internal static Size Wrapped(Control c, Size proposed, Func<Size, Size> measure)
    {
        // With no usable proposed width, measure against the parent's display width.
        int width = proposed.Width is > 0 and < int.MaxValue ? proposed.Width : c.Parent?.DisplayRectangle.Width ?? 0;
        // With no width from either source, the base measurement is used unchanged.
        return width <= 0 ? measure(proposed) : measure(new Size(width, 0));
    }
}

/*
 * Shows a window holding an AboutPanel built from the update source and two version strings, and
 * refreshes that panel whenever the source raises Changed; the subscription is dropped when the
 * form is disposed.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using NotifyMeWhen.UI.Updates;

namespace NotifyMeWhen;

internal sealed class frmUpdates : Form, IFitsAnySize
{
    private readonly NotifyMeWhenUpdates _updates;
    private readonly AboutPanel _about;

    public frmUpdates(NotifyMeWhenUpdates updates, string serviceVersion, string uiVersion)
    {
        _updates = updates ?? throw new ArgumentNullException(nameof(updates));

        AutoScaleDimensions = new SizeF(7F, 15F);
        AutoScaleMode = AutoScaleMode.Font;
        ClientSize = new Size(560, 360);
        MinimumSize = new Size(320, 200);
        Name = "frmUpdates";
        Text = "Updates - NotifyMeWhen";
        StartPosition = FormStartPosition.Manual;
        Location = new Point(40, 40);

        _about = new AboutPanel(updates, serviceVersion, uiVersion);
        Controls.Add(_about);

        _updates.Changed += OnUpdatesChanged;
        // Without this, the update source would keep a delegate to the disposed form and keep
        // calling into it.
        Disposed += (_, _) => _updates.Changed -= OnUpdatesChanged;
    }

    private void OnUpdatesChanged()
    {
        if (IsDisposed) return;
        // When called off the UI thread, it queues itself onto the form's thread and is checked
        // again there. Before the handle exists, it refreshes on the calling thread.
        if (IsHandleCreated && InvokeRequired)
        {
            BeginInvoke(new Action(OnUpdatesChanged));
            return;
        }
        _about.RefreshState();
    }
}

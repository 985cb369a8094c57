/*
 * Shows a license panel filling a window at a fixed position, and re-raises the panel's change
 * notifications as this form's own event. Once the window is shown, it asks the adapter to update
 * and then refreshes the panel. It also finds a nested label by name and scrolls it into view
 * whenever its text changes.
 */
using System.Linq;
using NotifyMeWhen.UI.Licensing;
using SOLMEVIO.Tools.LicensingUI;

namespace NotifyMeWhen
{
    /// <summary>
    /// Maintain the license: a plain window containing the shared license panel,
    /// backed by the local service.
    /// </summary>
    internal sealed class frmLicense : System.Windows.Forms.Form, IFitsAnySize
    {
        private readonly ServiceLicenseAdapter _adapter;
        private readonly LicensePanel _panel;

        public event EventHandler? LicenseChanged;

        public frmLicense(ServiceLicenseAdapter adapter)
        {
            // A null adapter fails here at once, because both the panel and the refresh depend on
            // it.
            _adapter = adapter ?? throw new ArgumentNullException(nameof(adapter));
            AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(640, 640);
            MinimumSize = new System.Drawing.Size(360, 240);
            Name = "frmLicense";
            Text = "License - NotifyMeWhen";
            StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            Location = new System.Drawing.Point(20, 20);
            _panel = new LicensePanel(_adapter) { Dock = System.Windows.Forms.DockStyle.Fill };
            // Re-raised with this form as the sender, so subscribers see the form and not the
            // panel.
            _panel.LicenseChanged += (_, _) => LicenseChanged?.Invoke(this, EventArgs.Empty);
            Controls.Add(_panel);
            // The package reports problems in a label nested a couple of layers down;
            // bring it into view whenever its text changes.
            var message = _panel.Controls.Find("Message", true).FirstOrDefault();
            // Find searches all nested controls; if none is named "Message", the scroll-to-message
            // handling is never attached.
            if (message != null)
            {
                message.TextChanged += (_, _) =>
                {
                    // BeginInvoke runs the scroll after the text change has been handled, and it
                    // needs a window handle, so text changes made before the handle exists are
                    // ignored.
                    if (IsHandleCreated) BeginInvoke(new Action(() => ShowInView(message)));
                };
            }
        }

        private void ShowInView(System.Windows.Forms.Control control)
        {
            // Empty text means there is no message to bring into view.
            if (string.IsNullOrEmpty(control.Text) || !control.IsHandleCreated) return;
            // Scroll the nearest scrolling ancestor, not the window.
            for (var parent = control.Parent; parent != null; parent = parent.Parent)
            {
                if (parent is System.Windows.Forms.ScrollableControl sc && sc.AutoScroll)
                {
                    sc.ScrollControlIntoView(control);
                    break;
                }
                // Stops at this form so that controls outside it are never scrolled.
                if (parent == this) break;
            }
        }

        protected override async void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // The update runs after the window is visible, so the form appears before the update
            // finishes.
            await RefreshLicenseAsync();
        }

        private async Task RefreshLicenseAsync()
        {
            await _adapter.UpdateAsync();
            // The form may be closed while the update is awaited, which disposes the panel; the
            // check skips the refresh in that case.
            if (!_panel.IsDisposed) _panel.RefreshState();
        }
    }
}

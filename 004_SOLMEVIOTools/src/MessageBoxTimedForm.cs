//MessageBoxTimedForm.cs
using System; // Provides basic classes and base classes for commonly used types.
using System.Drawing; // Provides access to graphics functionality.
using System.Media; // Provides access to system sounds.
using System.Windows.Forms; // Provides classes for creating Windows-based applications.

namespace SOLMEVIO.Tools
{
    /// <summary>
    /// A Form implementation with an optional progress bar and button customization.
    /// This class handles the display of the message box with a progress indicator.
    /// </summary>
    internal class MessageBoxTimedForm : Form
    {
        // Reference to the message label control
        private readonly Label messageLabel;
        // Reference to the progress bar control
        private readonly ProgressBar? progressBar;
        // Reference to the panel containing buttons
        private readonly FlowLayoutPanel buttonPanel;
        // Stores the result of the dialog
        private DialogResult dialogResult = DialogResult.None;
        // Store which buttons are configured
        private readonly MessageBoxButtons buttons;

        /// <summary>
        /// Constructor for the MessageBoxTimedForm
        /// </summary>
        /// <param name="text">The message text to display</param>
        /// <param name="caption">The title of the message box</param>
        /// <param name="buttons">Which buttons to show</param>
        /// <param name="icon">Which icon to show</param>
        /// <param name="showProgressBar">Whether to show the progress bar</param>
        public MessageBoxTimedForm(
            string text,
            string caption,
            MessageBoxButtons buttons,
            MessageBoxIcon icon,
            bool showProgressBar)
        {
            // Kept so the choice of buttons stays available after the constructor finishes.
            this.buttons = buttons;
            // Set form properties
            Text = caption ?? string.Empty; // Handle null caption
            FormBorderStyle = FormBorderStyle.FixedDialog; // Fixed dialog cannot be resized
            MaximizeBox = false; // Disable maximize button
            MinimizeBox = false; // Disable minimize button
            StartPosition = FormStartPosition.CenterParent; // Center over parent form
            // The extra 30 pixels of height make room for the progress bar row at y 75, which
            // moves the buttons from 75 down to 105.
            Size = new Size(400, showProgressBar ? 180 : 150); // Set dialog size, larger if progress bar is shown
            ShowInTaskbar = false; // Don't show in taskbar

            // Create icon picture box if needed
            PictureBox? iconBox = null;
            // Choosing an icon also plays its matching system sound while the form is being built,
            // before it is shown.
            if (icon != MessageBoxIcon.None)
            {
                iconBox = new PictureBox
                {
                    Size = new Size(32, 32),
                    Location = new Point(10, 10),
                    SizeMode = PictureBoxSizeMode.StretchImage
                };

                // Set the appropriate icon
                switch (icon)
                {
                    case MessageBoxIcon.Error:
                        iconBox.Image = SystemIcons.Error.ToBitmap();
                        SystemSounds.Hand.Play();
                        break;
                    case MessageBoxIcon.Question:
                        iconBox.Image = SystemIcons.Question.ToBitmap();
                        SystemSounds.Question.Play();
                        break;
                    case MessageBoxIcon.Warning:
                        iconBox.Image = SystemIcons.Warning.ToBitmap();
                        SystemSounds.Exclamation.Play();
                        break;
                    case MessageBoxIcon.Information:
                        iconBox.Image = SystemIcons.Information.ToBitmap();
                        SystemSounds.Asterisk.Play();
                        break;
                }

                Controls.Add(iconBox);
            }

            // Create label to display the message text
            int labelX = icon != MessageBoxIcon.None ? 50 : 10;
            // Label width follows the client width: it leaves 10 pixels on the right and starts at
            // 50 when an icon takes the left side.
            messageLabel = new Label
            {
                Text = text,
                Location = new Point(labelX, 10),
                Size = new Size(ClientSize.Width - labelX - 10, 60),
                AutoSize = false
            };
            Controls.Add(messageLabel);

            // Create progress bar if requested
            if (showProgressBar)
            {
                progressBar = new ProgressBar
                {
                    Location = new Point(10, 75),
                    Size = new Size(ClientSize.Width - 20, 20),
                    Minimum = 0,
                    Maximum = 100,
                    Value = 0
                };
                Controls.Add(progressBar);
            }

            // Create button panel
            buttonPanel = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.RightToLeft,
                Location = new Point(0, showProgressBar ? 105 : 75),
                Size = new Size(ClientSize.Width, 40),
                Padding = new Padding(0, 5, 10, 0)
            };

            // Add buttons based on the buttons parameter
            CreateButtons(buttons);

            Controls.Add(buttonPanel);
        }

        /// <summary>
        /// Creates buttons based on the specified button configuration
        /// </summary>
        /// <param name="buttons">The button configuration</param>
        private void CreateButtons(MessageBoxButtons buttons)
        {
            // The panel flows right to left, so the first button added is on the far right; Cancel
            // or No therefore sits right of the default button.
            switch (buttons)
            {
                case MessageBoxButtons.OK:
                    // Buttons not listed in this switch leave the panel empty, so the dialog can
                    // then close only through the window frame.
                    AddButton("OK", DialogResult.OK, true);
                    break;

                case MessageBoxButtons.OKCancel:
                    AddButton("Cancel", DialogResult.Cancel);
                    AddButton("OK", DialogResult.OK, true);
                    break;

                case MessageBoxButtons.YesNo:
                    AddButton("No", DialogResult.No);
                    AddButton("Yes", DialogResult.Yes, true);
                    break;

                case MessageBoxButtons.YesNoCancel:
                    AddButton("Cancel", DialogResult.Cancel);
                    AddButton("No", DialogResult.No);
                    AddButton("Yes", DialogResult.Yes, true);
                    break;

                case MessageBoxButtons.RetryCancel:
                    AddButton("Cancel", DialogResult.Cancel);
                    AddButton("Retry", DialogResult.Retry, true);
                    break;

                case MessageBoxButtons.AbortRetryIgnore:
                    AddButton("Ignore", DialogResult.Ignore);
                    AddButton("Retry", DialogResult.Retry);
                    AddButton("Abort", DialogResult.Abort, true);
                    break;
            }
        }

        /// <summary>
        /// Adds a button to the button panel
        /// </summary>
        /// <param name="text">The button text</param>
        /// <param name="result">The dialog result for this button</param>
        /// <param name="isDefault">Whether this is the default button</param>
        private void AddButton(string text, DialogResult result, bool isDefault = false)
        {
            Button button = new Button
            {
                Text = text,
                Size = new Size(75, 25),
                DialogResult = result,
                Tag = result // Store the result in the Tag for reference
            };

            // Add click handler to set the result and close
            button.Click += (s, e) => {
                // The result stored in Tag is copied to the field, which the custom ShowDialog
                // returns in place of the base result.
                dialogResult = (DialogResult)((Button)s!).Tag!;
                Close();
            };

            // Set as accept button if it's the default
            if (isDefault)
            {
                // Only the last button marked as default becomes AcceptButton; the Enter key
                // triggers it.
                AcceptButton = button;
            }

            buttonPanel.Controls.Add(button);
        }

        /// <summary>
        /// Updates the progress bar value
        /// </summary>
        /// <param name="percentComplete">Percentage of completion (0-100)</param>
        public void UpdateProgress(int percentComplete)
        {
            // A null bar means the form was built without one; a disposed form would throw if
            // touched.
            if (progressBar == null || IsDisposed) return;

            // Update the progress bar on the UI thread
            if (InvokeRequired)
            {
                // BeginInvoke posts the update without waiting, so timer threads are not blocked
                // by the UI thread.
                BeginInvoke(new Action(() => UpdateProgress(percentComplete)));
                return;
            }

            // Make sure value is in valid range
            progressBar.Value = Math.Min(100, Math.Max(0, percentComplete));
        }

        /// <summary>
        /// Updates the text of buttons with the specified results
        /// </summary>
        /// <param name="buttonResult">The dialog result of the button to update</param>
        /// <param name="text">The new text for the button</param>
        public void UpdateButtonText(DialogResult buttonResult, string text)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action(() => UpdateButtonText(buttonResult, text)));
                return;
            }

            foreach (Control control in buttonPanel.Controls)
            {
                // The match uses Tag, not the button text, so it still works after an earlier
                // rename. Only the first match changes.
                if (control is Button button && button.Tag is DialogResult result && result == buttonResult)
                {
                    button.Text = text;
                    break;
                }
            }
        }

        /// <summary>
        /// Shows the dialog and returns which button the user clicked
        /// </summary>
        /// <returns>The dialog result</returns>
        public new DialogResult ShowDialog()
        {
            base.ShowDialog();
            // Closing by the frame or Esc leaves no button result, and that is reported as Cancel.
            return dialogResult != DialogResult.None ? dialogResult : DialogResult.Cancel;
        }

        /// <summary>
        /// Shows the dialog with a specific owner and returns which button the user clicked
        /// </summary>
        /// <param name="owner">The owner window</param>
        /// <returns>The dialog result</returns>
        public new DialogResult ShowDialog(IWin32Window owner)
        {
            base.ShowDialog(owner);
            return dialogResult != DialogResult.None ? dialogResult : DialogResult.Cancel;
        }

        /// <summary>
        /// Handles the form closing event
        /// </summary>
        /// <param name="e">Form closing event arguments</param>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // A close that did not come from a button is recorded as Cancel, matching what
            // ShowDialog returns.
            if (dialogResult == DialogResult.None)
            {
                dialogResult = DialogResult.Cancel;
            }

            base.OnFormClosing(e);
        }
    }
}

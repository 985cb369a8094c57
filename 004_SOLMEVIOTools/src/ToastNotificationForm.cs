// ToastNotificationForm.cs
using System; // Provides basic classes and base classes for commonly used types.
using System.Drawing; // Provides access to graphics functionality.
using System.Windows.Forms; // Provides classes for creating Windows-based applications.
using Timer = System.Windows.Forms.Timer;

namespace SOLMEVIO.Tools
{
    /// <summary>
    /// Position for toast notifications
    /// </summary>
    public enum ToastPosition
    {
        /// <summary>
        /// Top left corner
        /// </summary>
        TopLeft,

        /// <summary>
        /// Top center
        /// </summary>
        TopCenter,

        /// <summary>
        /// Top right corner
        /// </summary>
        TopRight,

        /// <summary>
        /// Bottom left corner
        /// </summary>
        BottomLeft,

        /// <summary>
        /// Bottom center
        /// </summary>
        BottomCenter,

        /// <summary>
        /// Bottom right corner
        /// </summary>
        BottomRight,

        /// <summary>
        /// Center of the screen
        /// </summary>
        Center
    }

    /// <summary>
    /// Animation style for toast appearance
    /// </summary>
    public enum ToastAnimation
    {
        /// <summary>
        /// No animation
        /// </summary>
        None,

        /// <summary>
        /// Fade in
        /// </summary>
        Fade,

        /// <summary>
        /// Slide in
        /// </summary>
        Slide,

        /// <summary>
        /// Pop up
        /// </summary>
        Pop
    }

    /// <summary>
    /// Toast notification form that fades in at a screen position and auto-closes
    /// </summary>
    internal class ToastNotificationForm : Form
    {
        private readonly Label messageLabel;
        /// <summary>
        /// This default box is replaced when an icon is chosen and is never added to Controls
        /// otherwise.
        /// </summary>
        private readonly PictureBox iconBox = new PictureBox();
        /// <summary>
        /// These timers are replaced in the constructor when a duration or an animation is set; the
        /// defaults stay stopped.
        /// </summary>
        private readonly Timer autoCloseTimer = new Timer();
        private readonly Timer animationTimer = new Timer();
        private readonly ToastAnimation animation;
        /// <summary>
        /// The fade is tracked here as well as in Form.Opacity, and each animation tick steps this
        /// value by 0.1.
        /// </summary>
        private double opacity = 0;
        private bool closing = false;

        /// <summary>
        /// Event raised when toast is clicked
        /// </summary>
        public event EventHandler? ToastClicked;

        /// <summary>
        /// Event raised when toast is closed
        /// </summary>
        public event EventHandler? ToastClosed;

        /// <summary>
        /// Creates a new toast notification
        /// </summary>
        public ToastNotificationForm(
            string text,
            string? caption,
            int duration,
            MessageBoxIcon icon,
            ToastPosition position,
            ToastAnimation animation)
        {
            this.animation = animation;

            // Form setup
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            // TopMost keeps the toast above other windows, because it has no owner or taskbar
            // entry.
            TopMost = true;
            Size = new Size(300, 80);
            BackColor = Color.FromArgb(45, 45, 48); // Dark gray
            Cursor = Cursors.Hand;

            // Draw border
            Paint += (s, e) =>
            {
                using (Pen borderPen = new Pen(Color.FromArgb(63, 63, 70), 2))
                {
                    e.Graphics.DrawRectangle(borderPen, 0, 0, Width - 1, Height - 1);
                }
            };

            // Add caption label if provided
            if (!string.IsNullOrEmpty(caption))
            {
                Label captionLabel = new Label
                {
                    Text = caption,
                    ForeColor = Color.White,
                    Font = new Font("Segoe UI", 9, FontStyle.Bold),
                    Location = new Point(icon != MessageBoxIcon.None ? 50 : 10, 8),
                    Size = new Size(Width - (icon != MessageBoxIcon.None ? 60 : 20), 20),
                    AutoSize = false
                };
                Controls.Add(captionLabel);
            }

            // Add icon if needed
            if (icon != MessageBoxIcon.None)
            {
                // The icon sits lower when there is a caption, so it lines up beside the message
                // text rather than the caption.
                iconBox = new PictureBox
                {
                    Size = new Size(32, 32),
                    Location = new Point(10, string.IsNullOrEmpty(caption) ? 24 : 35),
                    SizeMode = PictureBoxSizeMode.CenterImage
                };

                // Set the appropriate icon
                switch (icon)
                {
                    case MessageBoxIcon.Error:
                        iconBox.Image = SystemIcons.Error.ToBitmap();
                        break;
                    case MessageBoxIcon.Question:
                        iconBox.Image = SystemIcons.Question.ToBitmap();
                        break;
                    case MessageBoxIcon.Warning:
                        iconBox.Image = SystemIcons.Warning.ToBitmap();
                        break;
                    case MessageBoxIcon.Information:
                        iconBox.Image = SystemIcons.Information.ToBitmap();
                        break;
                }

                Controls.Add(iconBox);
            }

            // Create label to display the message text
            int textLabelY = string.IsNullOrEmpty(caption) ? 10 : 30;
            messageLabel = new Label
            {
                Text = text,
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 9),
                Location = new Point(icon != MessageBoxIcon.None ? 50 : 10, textLabelY),
                Size = new Size(Width - (icon != MessageBoxIcon.None ? 60 : 20), Height - textLabelY - 10),
                AutoSize = false
            };
            Controls.Add(messageLabel);

            // Add close button
            Label closeButton = new Label
            {
                Text = "×",
                ForeColor = Color.Gray,
                Font = new Font("Segoe UI", 14, FontStyle.Bold),
                Location = new Point(Width - 25, 5),
                Size = new Size(20, 20),
                Cursor = Cursors.Hand
            };
            // Clicking the close mark closes at once, with no fade out.
            closeButton.Click += (s, e) => Close();
            closeButton.MouseEnter += (s, e) => closeButton.ForeColor = Color.White;
            closeButton.MouseLeave += (s, e) => closeButton.ForeColor = Color.Gray;
            Controls.Add(closeButton);

            // Set position
            PositionToast(position);

            // Setup auto-close timer
            if (duration > 0)
            {
                autoCloseTimer = new Timer { Interval = duration };
                autoCloseTimer.Tick += (s, e) => {
                    autoCloseTimer.Stop();
                    CloseWithAnimation();
                };
            }

            // Setup animation if needed
            if (animation != ToastAnimation.None)
            {
                animationTimer = new Timer { Interval = 20 };
                animationTimer.Tick += AnimationTimer_Tick;
                // Starting fully transparent stops a one-frame flash before the first fade tick.
                Opacity = 0;
            }

            // Click events
            Click += (s, e) => ToastClicked?.Invoke(this, EventArgs.Empty);
            messageLabel.Click += (s, e) => ToastClicked?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Positions the toast on screen based on the specified position
        /// </summary>
        private void PositionToast(ToastPosition position)
        {
            // With no primary screen the working area is empty, and positions are then computed
            // from the origin.
            Rectangle screen = Screen.PrimaryScreen?.WorkingArea ?? Rectangle.Empty;
            int padding = 10;

            // Example, bottom right on a 1920x1040 working area at the origin: x = 1920-300-10 =
            // 1610, y = 1040-80-10 = 950.
            Point location = position switch
            {
                ToastPosition.TopLeft => new Point(screen.Left + padding, screen.Top + padding),
                ToastPosition.TopCenter => new Point(screen.Left + (screen.Width - Width) / 2, screen.Top + padding),
                ToastPosition.TopRight => new Point(screen.Right - Width - padding, screen.Top + padding),
                ToastPosition.BottomLeft => new Point(screen.Left + padding, screen.Bottom - Height - padding),
                ToastPosition.BottomCenter => new Point(screen.Left + (screen.Width - Width) / 2, screen.Bottom - Height - padding),
                ToastPosition.BottomRight => new Point(screen.Right - Width - padding, screen.Bottom - Height - padding),
                ToastPosition.Center => new Point(screen.Left + (screen.Width - Width) / 2, screen.Top + (screen.Height - Height) / 2),
                _ => new Point(screen.Right - Width - padding, screen.Bottom - Height - padding) // Default to bottom right
            };

            Location = location;
        }

        /// <summary>
        /// Shows the toast notification
        /// </summary>
        public new void Show()
        {
            base.Show();
            // This starts the auto-close timer whether or not a duration was set; a timer that was
            // never given an interval or Tick handler does nothing.
            autoCloseTimer?.Start();

            if (animation != ToastAnimation.None)
            {
                animationTimer?.Start();
            }
            else
            {
                Opacity = 1;
            }
        }

        /// <summary>
        /// Handles animation timer tick
        /// </summary>
        private void AnimationTimer_Tick(object? sender, EventArgs e)
        {
            // One timer drives both directions: while opening it fades in and stops at full
            // opacity, and when closing is set it fades out and then closes.
            if (!closing)
            {
                // At a 20 ms interval and 0.1 steps, a full fade in takes about 10 ticks, or
                // roughly 200 ms.
                opacity += 0.1;
                if (opacity >= 1.0)
                {
                    opacity = 1.0;
                    Opacity = 1.0;
                    animationTimer?.Stop();
                }
                else
                {
                    Opacity = opacity;
                }
            }
            else
            {
                opacity -= 0.1;
                if (opacity <= 0)
                {
                    opacity = 0;
                    Opacity = 0;
                    animationTimer?.Stop();
                    Close();
                }
                else
                {
                    Opacity = opacity;
                }
            }
        }

        /// <summary>
        /// Closes the toast with animation
        /// </summary>
        private void CloseWithAnimation()
        {
            if (animation != ToastAnimation.None)
            {
                // The fade out always restarts from full opacity, even if the fade in has not
                // finished.
                closing = true;
                opacity = 1;
                animationTimer?.Start();
            }
            else
            {
                Close();
            }
        }

        /// <summary>
        /// Handles form closing event
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // The timers are stopped before base closing so no tick runs Close again on a form
            // that is closing.
            autoCloseTimer?.Stop();
            autoCloseTimer?.Dispose();
            animationTimer?.Stop();
            animationTimer?.Dispose();

            // ToastClosed fires before the base handler, so it is raised even if a FormClosing
            // handler later cancels the close.
            ToastClosed?.Invoke(this, EventArgs.Empty);

            base.OnFormClosing(e);
        }

        /// <summary>
        /// Handles paint event
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
        }

        /// <summary>
        /// Configures the form as a tool window
        /// </summary>
        protected override CreateParams CreateParams
        {
            get
            {
                var cp = base.CreateParams;
                cp.ExStyle |= 0x80; // WS_EX_TOOLWINDOW - keeps the window out of the taskbar and Alt+Tab
                return cp;
            }
        }
    }
}

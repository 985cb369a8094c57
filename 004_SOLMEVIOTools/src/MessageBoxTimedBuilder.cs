// MessageBoxTimedBuilder.cs
using System; // Provides basic classes and base classes for commonly used types.
using System.Drawing; // Provides access to graphics functionality.
using System.Threading.Tasks; // Provides types and APIs for asynchronous programming.
using System.Windows.Forms; // Provides classes for creating Windows-based applications.

namespace SOLMEVIO.Tools
{
    /// <summary>
    /// Provides a fluent builder interface for creating and showing MessageBoxTimed instances with customizable settings.
    /// </summary>
    public class MessageBoxTimedBuilder
    {
        // Message text to display in the dialog box
        private string _text = string.Empty;

        // Dialog box caption/title
        private string? _caption;

        // Auto-close timeout in milliseconds (default: 1 second)
        private int _timeout = 1000;

        // Which buttons to display (default: OK only)
        private MessageBoxButtons _buttons = MessageBoxButtons.OK;

        // Icon to display (default: none)
        private MessageBoxIcon _icon = MessageBoxIcon.None;

        // Which button is the default (default: first button)
        private MessageBoxDefaultButton _defaultButton = MessageBoxDefaultButton.Button1;

        // Options for the message box (default: none)
        private MessageBoxOptions _options;

        // Result when timeout occurs (default: None)
        private DialogResult _defaultResult = DialogResult.None;

        // Whether to show countdown timer on title (default: false)
        private bool _showCountDown = false;

        // Whether to show progress bar (default: false)
        private bool _showProgressBar = false;

        // Whether the dialog should be controllable (pause/resume/etc.) (default: false)
        private bool _controllable = false;

        // Position of the dialog on screen (default: CenterScreen)
        private MessageBoxPosition _position = MessageBoxPosition.CenterScreen;

        // Custom position coordinates (used when _position is Custom)
        private Point? _customLocation;

        // Owner window for this dialog (default: null)
        private IWin32Window? _owner;

        // Event handler for countdown ticks
        private EventHandler<MessageBoxTimedEventArgs>? _onCountdownTick;

        // Event handler for timeout events
        private EventHandler<MessageBoxTimedEventArgs>? _onTimeout;

        // Event handler for closed events
        private EventHandler<MessageBoxTimedEventArgs>? _onClosed;

        // Sound settings for the dialog
        private MessageBoxTimed.SoundSettings? _soundSettings;

        // Toast settings
        private bool _isToast = false;
        /// <summary>
        /// Toast position and animation are read only when AsToast has set _isToast; setting them
        /// here alone changes nothing.
        /// </summary>
        private ToastPosition _toastPosition = ToastPosition.BottomRight;
        private ToastAnimation _toastAnimation = ToastAnimation.Fade;

        /// <summary>
        /// Sets the message text to display in the dialog box.
        /// </summary>
        public MessageBoxTimedBuilder WithText(string text)
        {
            // Stored as given; a null passed here reaches the dialog and is not replaced by
            // string.Empty.
            _text = text;
            return this; // Return builder for method chaining
        }

        /// <summary>
        /// Sets the caption/title of the dialog box.
        /// </summary>
        public MessageBoxTimedBuilder WithCaption(string caption)
        {
            // Left null by default; the toast shows no caption line when this is null or empty.
            _caption = caption;
            return this; // Return builder for method chaining
        }

        /// <summary>
        /// Sets the auto-close timeout in milliseconds.
        /// </summary>
        public MessageBoxTimedBuilder WithTimeout(int timeout)
        {
            // Passed straight to MessageBoxTimed with no range check, so zero or negative values
            // reach it unchanged.
            _timeout = timeout;
            return this; // Return builder for method chaining
        }

        /// <summary>
        /// Sets which buttons are displayed in the dialog box.
        /// </summary>
        public MessageBoxTimedBuilder WithButtons(MessageBoxButtons buttons)
        {
            _buttons = buttons;
            return this; // Return builder for method chaining
        }

        /// <summary>
        /// Sets which icon is displayed in the dialog box.
        /// </summary>
        public MessageBoxTimedBuilder WithIcon(MessageBoxIcon icon)
        {
            _icon = icon;
            return this; // Return builder for method chaining
        }

        /// <summary>
        /// Sets which button is the default button.
        /// </summary>
        public MessageBoxTimedBuilder WithDefaultButton(MessageBoxDefaultButton defaultButton)
        {
            _defaultButton = defaultButton;
            return this; // Return builder for method chaining
        }

        /// <summary>
        /// Sets the message box options.
        /// </summary>
        public MessageBoxTimedBuilder WithOptions(MessageBoxOptions options)
        {
            _options = options;
            return this; // Return builder for method chaining
        }

        /// <summary>
        /// Sets what dialog result is returned when the timeout occurs.
        /// </summary>
        public MessageBoxTimedBuilder WithDefaultResult(DialogResult defaultResult)
        {
            // DialogResult.None is the starting value, so a timeout returns None unless this is
            // set.
            _defaultResult = defaultResult;
            return this; // Return builder for method chaining
        }

        /// <summary>
        /// Enables or disables the countdown timer display.
        /// </summary>
        public MessageBoxTimedBuilder WithCountdown(bool showCountDown = true)
        {
            // The countdown flag is passed only by the sound, position, default and async paths;
            // the toast, controllable and progress paths ignore it.
            _showCountDown = showCountDown;
            return this; // Return builder for method chaining
        }

        /// <summary>
        /// Sets the owner window for this dialog.
        /// </summary>
        public MessageBoxTimedBuilder WithOwner(IWin32Window owner)
        {
            // Every Show path except the toast chooses its owner overload by whether this is null.
            _owner = owner;
            return this; // Return builder for method chaining
        }

        /// <summary>
        /// Registers a handler for countdown tick events.
        /// </summary>
        public MessageBoxTimedBuilder OnCountdownTick(EventHandler<MessageBoxTimedEventArgs> handler)
        {
            // Only one handler is kept per builder; a second call replaces the first rather than
            // adding to it.
            _onCountdownTick = handler;
            return this; // Return builder for method chaining
        }

        /// <summary>
        /// Registers a handler for timeout events.
        /// </summary>
        public MessageBoxTimedBuilder OnTimeout(EventHandler<MessageBoxTimedEventArgs> handler)
        {
            _onTimeout = handler;
            return this; // Return builder for method chaining
        }

        /// <summary>
        /// Registers a handler for closed events.
        /// </summary>
        public MessageBoxTimedBuilder OnClosed(EventHandler<MessageBoxTimedEventArgs> handler)
        {
            // The handler is attached to a static event only while Show or ShowAsync runs, so it
            // may also see events from other dialogs open at that time.
            _onClosed = handler;
            return this; // Return builder for method chaining
        }

        /// <summary>
        /// Enables or disables the progress bar display.
        /// </summary>
        public MessageBoxTimedBuilder WithProgressBar(bool showProgressBar = true)
        {
            // The progress path passes neither default button, options, countdown nor sound
            // settings.
            _showProgressBar = showProgressBar;
            return this; // Return builder for method chaining
        }

        /// <summary>
        /// Makes the dialog controllable with pause, resume, and other control options.
        /// </summary>
        public MessageBoxTimedBuilder Controllable(bool controllable = true)
        {
            // Controllable takes priority over progress bar, sound and position in Show, but
            // ShowAsync ignores it.
            _controllable = controllable;
            return this; // Return builder for method chaining
        }

        /// <summary>
        /// Sets the position of the dialog on screen.
        /// </summary>
        public MessageBoxTimedBuilder AtPosition(MessageBoxPosition position)
        {
            _position = position;
            return this; // Return builder for method chaining
        }

        /// <summary>
        /// Sets a custom location for the dialog.
        /// </summary>
        public MessageBoxTimedBuilder AtCustomLocation(Point location)
        {
            // Setting a custom location also forces Custom position, so a later AtPosition call
            // can change the position while keeping these coordinates.
            _position = MessageBoxPosition.Custom;
            _customLocation = location;
            return this; // Return builder for method chaining
        }

        /// <summary>
        /// Sets the sound settings for the dialog.
        /// </summary>
        public MessageBoxTimedBuilder WithSound(MessageBoxTimed.SoundSettings soundSettings)
        {
            _soundSettings = soundSettings;
            return this; // Return builder for method chaining
        }

        /// <summary>
        /// Makes the dialog silent (no sounds).
        /// </summary>
        public MessageBoxTimedBuilder Silent()
        {
            // Any non-null sound setting, including Silent, sends Show down the sound path, which
            // ignores position and custom location.
            _soundSettings = MessageBoxTimed.SoundSettings.Silent;
            return this; // Return builder for method chaining
        }

        /// <summary>
        /// Uses a custom sound file.
        /// </summary>
        public MessageBoxTimedBuilder WithCustomSound(string soundPath)
        {
            _soundSettings = MessageBoxTimed.SoundSettings.Custom(soundPath);
            return this; // Return builder for method chaining
        }

        /// <summary>
        /// Configures this as a toast notification instead of a modal dialog.
        /// </summary>
        public MessageBoxTimedBuilder AsToast(ToastPosition position = ToastPosition.BottomRight,
                                             ToastAnimation animation = ToastAnimation.Fade)
        {
            // Toast mode wins over every other setting in Show; ShowAsync ignores it and always
            // shows a dialog.
            _isToast = true;
            _toastPosition = position;
            _toastAnimation = animation;
            return this; // Return builder for method chaining
        }

        /// <summary>
        /// Shows the dialog with the configured settings.
        /// </summary>
        public DialogResult Show()
        {
            // The control handle is discarded; use the out overload to get it for controllable
            // dialogs.
            return Show(out _);
        }

        /// <summary>
        /// Shows the dialog with the configured settings and returns a control interface for controllable dialogs.
        /// </summary>
        public DialogResult Show(out IMessageBoxTimedControl? control)
        {
            // Control stays null on every path except the controllable one.
            control = null;

            // Register event handlers if provided
            if (_onCountdownTick != null)
                MessageBoxTimed.CountdownTick += _onCountdownTick;
            // These handlers are attached to static events shared by all MessageBoxTimed dialogs,
            // so the finally block must detach them.
            if (_onTimeout != null)
                MessageBoxTimed.Timeout += _onTimeout;
            if (_onClosed != null)
                MessageBoxTimed.Closed += _onClosed;

            // The order of the checks below sets precedence: toast, then controllable, then
            // progress bar, then sound, then position, then default. Only the first matching
            // feature is used.
            try
            {
                // Handle toast notification
                if (_isToast)
                {
                    MessageBoxTimed.ShowToast(_text, _caption, _timeout, _icon, 
                                            _toastPosition, _toastAnimation, _soundSettings);
                    // A toast is not modal and has no buttons, so OK is returned at once, not a
                    // user choice.
                    return DialogResult.OK;
                }

                // Handle controllable dialog
                if (_controllable)
                {
                    if (_owner != null)
                        return MessageBoxTimed.ShowControllable(_owner, _text, out control, _caption, _timeout,
                                                              _buttons, _icon, _defaultButton, _options, _defaultResult);
                    else
                        return MessageBoxTimed.ShowControllable(_text, out control, _caption, _timeout,
                                                              _buttons, _icon, _defaultButton, _options, _defaultResult);
                }

                // Choose the appropriate method based on settings
                if (_showProgressBar)
                {
                    // Sound and countdown settings are dropped on this path.
                    return _owner != null
                        ? MessageBoxTimed.ShowWithProgress(_owner, _text, _caption, _timeout, _buttons, _icon, _defaultResult)
                        : MessageBoxTimed.ShowWithProgress(_text, _caption, _timeout, _buttons, _icon, _defaultResult);
                }
                
                if (_soundSettings != null)
                {
                    return _owner != null
                        ? MessageBoxTimed.ShowWithSound(_owner, _text, _caption, _timeout, _buttons, _icon,
                                                      _soundSettings, _defaultButton, _options, _defaultResult, _showCountDown)
                        : MessageBoxTimed.ShowWithSound(_text, _caption, _timeout, _buttons, _icon,
                                                      _soundSettings, _defaultButton, _options, _defaultResult, _showCountDown);
                }
                
                // A custom location with CenterScreen position can only come from AtCustomLocation
                // then AtPosition; the location still routes here.
                if (_position != MessageBoxPosition.CenterScreen || _customLocation.HasValue)
                {
                    return _owner != null
                        ? MessageBoxTimed.ShowAtPosition(_owner, _text, _caption, _position, _customLocation,
                                                       _timeout, _buttons, _icon, _defaultResult, _showCountDown)
                        : MessageBoxTimed.ShowAtPosition(_text, _caption, _position, _customLocation,
                                                       _timeout, _buttons, _icon, _defaultResult, _showCountDown);
                }
                
                // Default method
                return _owner != null
                    ? MessageBoxTimed.Show(_owner, _text, _caption, _timeout, _buttons, _icon,
                                         _defaultButton, _options, _defaultResult, _showCountDown)
                    : MessageBoxTimed.Show(_text, _caption, _timeout, _buttons, _icon,
                                         _defaultButton, _options, _defaultResult, _showCountDown);
            }
            finally
            {
                // Unregister event handlers to prevent memory leaks
                if (_onCountdownTick != null)
                    MessageBoxTimed.CountdownTick -= _onCountdownTick;
                // Detaching in finally keeps static event lists from holding this builder's
                // delegates when a Show call throws.
                if (_onTimeout != null)
                    MessageBoxTimed.Timeout -= _onTimeout;
                if (_onClosed != null)
                    MessageBoxTimed.Closed -= _onClosed;
            }
        }

        /// <summary>
        /// Shows the dialog asynchronously with the configured settings.
        /// </summary>
        public Task<DialogResult> ShowAsync(System.Threading.CancellationToken cancellationToken = default)
        {
            // Register event handlers if provided
            if (_onCountdownTick != null)
                MessageBoxTimed.CountdownTick += _onCountdownTick;
            if (_onTimeout != null)
                MessageBoxTimed.Timeout += _onTimeout;
            if (_onClosed != null)
                MessageBoxTimed.Closed += _onClosed;

            // The async path runs only the plain dialog; toast, controllable, progress, sound and
            // position settings are not used here.
            var task = _owner != null
                ? MessageBoxTimed.ShowAsync(_owner, _text, _caption, _timeout, _buttons, _icon,
                                          _defaultButton, _options, _defaultResult, _showCountDown, cancellationToken)
                : MessageBoxTimed.ShowAsync(_text, _caption, _timeout, _buttons, _icon,
                                          _defaultButton, _options, _defaultResult, _showCountDown, cancellationToken);

            // Return a task that will clean up event handlers when the dialog completes
            return task.ContinueWith(t =>
            {
                // Unregister event handlers to prevent memory leaks
                if (_onCountdownTick != null)
                    MessageBoxTimed.CountdownTick -= _onCountdownTick;
                if (_onTimeout != null)
                    MessageBoxTimed.Timeout -= _onTimeout;
                if (_onClosed != null)
                    MessageBoxTimed.Closed -= _onClosed;

                // t.Result rethrows a faulted show as an AggregateException after handlers are
                // detached.
                return t.Result;
            }, System.Threading.CancellationToken.None);
        }
    }

    /// <summary>
    /// Extended event args with additional information
    /// </summary>
    public class MessageBoxTimedEventArgs : EventArgs
    {
        /// <summary>
        /// Gets or sets the remaining time in milliseconds
        /// </summary>
        public int RemainingMilliseconds { get; set; }

        /// <summary>
        /// Gets or sets whether this was due to a timeout
        /// </summary>
        public bool TimedOut { get; set; }

        /// <summary>
        /// Gets or sets the dialog result
        /// </summary>
        public DialogResult Result { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the operation should be canceled
        /// </summary>
        public bool Cancel { get; set; }

        /// <summary>
        /// Gets the total timeout in milliseconds
        /// </summary>
        public int TotalTimeout { get; set; }

        /// <summary>
        /// Gets the percentage of time elapsed (0-100)
        /// </summary>
        public int PercentComplete => TotalTimeout > 0
            ? (int)(((TotalTimeout - RemainingMilliseconds) * 100.0) / TotalTimeout)
            : 0;
    }

    /// <summary>
    /// Interface for controllable message box operations
    /// </summary>
    public interface IMessageBoxTimedControl
    {
        /// <summary>
        /// Gets whether the timer is currently paused
        /// </summary>
        bool IsPaused { get; }

        /// <summary>
        /// Gets whether the timer is currently running
        /// </summary>
        bool IsRunning { get; }

        /// <summary>
        /// Gets the remaining time in milliseconds
        /// </summary>
        int RemainingMilliseconds { get; }

        /// <summary>
        /// Gets the total timeout in milliseconds
        /// </summary>
        int TotalTimeout { get; }

        /// <summary>
        /// Pauses the timeout countdown
        /// </summary>
        void Pause();

        /// <summary>
        /// Resumes the timeout countdown
        /// </summary>
        void Resume();

        /// <summary>
        /// Adds time to the countdown
        /// </summary>
        /// <param name="milliseconds">The number of milliseconds to add</param>
        void AddTime(int milliseconds);

        /// <summary>
        /// Resets the timer to its original value
        /// </summary>
        void ResetTimer();

        /// <summary>
        /// Cancels the dialog immediately
        /// </summary>
        void Cancel();
    }

    /// <summary>
    /// Position of the message box on screen
    /// </summary>
    public enum MessageBoxPosition
    {
        /// <summary>
        /// Center of the screen
        /// </summary>
        CenterScreen = 0,

        /// <summary>
        /// Center of the parent window
        /// </summary>
        CenterParent = 1,

        /// <summary>
        /// Top left corner
        /// </summary>
        TopLeft = 2,

        /// <summary>
        /// Top right corner
        /// </summary>
        TopRight = 3,

        /// <summary>
        /// Bottom left corner
        /// </summary>
        BottomLeft = 4,

        /// <summary>
        /// Bottom right corner
        /// </summary>
        BottomRight = 5,

        /// <summary>
        /// Custom location
        /// </summary>
        Custom = 6
    }
}

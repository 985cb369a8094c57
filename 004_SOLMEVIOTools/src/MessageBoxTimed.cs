using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Timer = System.Threading.Timer;

namespace SOLMEVIO.Tools;

public class MessageBoxTimed
{
    private string caption;

    private DialogResult result;

    // SetWindowPos flags
    private const uint SWP_NOSIZE = 0x0001;
    private const uint SWP_NOZORDER = 0x0004;

    [DllImport("user32.dll", EntryPoint = "SetWindowPos")]
    private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y,
        int cx, int cy, uint uFlags);

    // Events
    public static event EventHandler<MessageBoxTimedEventArgs>? CountdownTick;
    public static event EventHandler<MessageBoxTimedEventArgs>? Timeout;
    public static event EventHandler<MessageBoxTimedEventArgs>? Closed;

    /// <summary>
    ///     Async show with no owner window.
    /// </summary>
    public static Task<DialogResult> ShowAsync(string text, string? caption = null, int timeout = Timeout1024,
        MessageBoxButtons buttons = MessageBoxButtons.OK,
        MessageBoxIcon icon = MessageBoxIcon.None,
        MessageBoxDefaultButton defaultButton = MessageBoxDefaultButton.Button1,
        MessageBoxOptions options = 0,
        DialogResult defaultResult = DialogResult.None,
        bool showCountDown = false,
        CancellationToken cancellationToken = default)
    {
        // The box is shown on a thread-pool thread; cancellation is only checked before showing,
        // so a token cancelled later does not close an open box.
        return Task.Run(() =>
        {
            // A token already cancelled before the task starts returns the timeout result without
            // showing anything.
            if (cancellationToken.IsCancellationRequested)
                return defaultResult;

            return Show(text, caption, timeout, buttons, icon, defaultButton, options, defaultResult, showCountDown);
        }, cancellationToken);
    }

    /// <summary>
    ///     Async show with owner window.
    /// </summary>
    public static Task<DialogResult> ShowAsync(IWin32Window? owner, string text, string? caption = null,
        int timeout = Timeout1024,
        MessageBoxButtons buttons = MessageBoxButtons.OK,
        MessageBoxIcon icon = MessageBoxIcon.None,
        MessageBoxDefaultButton defaultButton = MessageBoxDefaultButton.Button1,
        MessageBoxOptions options = 0,
        DialogResult defaultResult = DialogResult.None,
        bool showCountDown = false,
        CancellationToken cancellationToken = default)
    {
        return Task.Run(() =>
        {
            if (cancellationToken.IsCancellationRequested)
                return defaultResult;

            return Show(owner, text, caption, timeout, buttons, icon, defaultButton, options, defaultResult,
                showCountDown);
        }, cancellationToken);
    }

    protected static void OnCountdownTick(MessageBoxTimedEventArgs e)
    {
        CountdownTick?.Invoke(null, e);
    }

    protected static void OnTimeout(MessageBoxTimedEventArgs e)
    {
        Timeout?.Invoke(null, e);
    }

    protected static void OnClosed(MessageBoxTimedEventArgs e)
    {
        Closed?.Invoke(null, e);
    }

    // Controllable functionality

    /// <summary>
    ///     Shows the MessageBox with timeout and provides control interface.
    /// </summary>
    /// <see cref="MessageBox" />
    public static DialogResult ShowControllable(string text, out IMessageBoxTimedControl control,
        string? caption = null, int timeout = Timeout1024,
        MessageBoxButtons buttons = MessageBoxButtons.OK, MessageBoxIcon icon = MessageBoxIcon.None,
        MessageBoxDefaultButton defaultButton = MessageBoxDefaultButton.Button1,
        MessageBoxOptions options = 0,
        DialogResult defaultResult = DialogResult.None)
    {
        var mbt = new MessageBoxTimed();
        mbt.caption = caption ?? string.Empty;
        // The result is first set to the button that timing out should press; the strategy sends a
        // click to that button's id.
        mbt.result = buttons.ToDialogResult(defaultResult);

        var strategy = new ControllableCountDownStrategy(
            caption ?? string.Empty,
            mbt.result.ToDialogButtonId(buttons),
            timeout);

        // The control object is handed back through an out parameter, but the method only returns
        // after the box closes, so callers on the same thread cannot use it while it is open.
        control = strategy;

        // Timer that ticks frequently to allow control interaction
        using var timer = new Timer(
            state => ((ControllableCountDownStrategy)state!).Proceed(),
            strategy,
            50, // Start after 50ms
            250); // Tick every 250ms

        // Whatever button is clicked, including the automatic click on timeout, becomes the
        // returned result.
        mbt.result = MessageBox.Show(text, mbt.caption, buttons, icon, defaultButton, options);
        return mbt.result;
    }

    /// <summary>
    ///     Shows the MessageBox with timeout and provides control interface.
    /// </summary>
    /// <see cref="MessageBox" />
    public static DialogResult ShowControllable(IWin32Window? owner, string text, out IMessageBoxTimedControl control,
        string? caption = null, int timeout = Timeout1024,
        MessageBoxButtons buttons = MessageBoxButtons.OK, MessageBoxIcon icon = MessageBoxIcon.None,
        MessageBoxDefaultButton defaultButton = MessageBoxDefaultButton.Button1,
        MessageBoxOptions options = 0,
        DialogResult defaultResult = DialogResult.None)
    {
        var mbt = new MessageBoxTimed();
        mbt.caption = caption ?? string.Empty;
        mbt.result = buttons.ToDialogResult(defaultResult);

        var strategy = new ControllableCountDownStrategy(
            caption ?? string.Empty,
            mbt.result.ToDialogButtonId(buttons),
            timeout);

        control = strategy;

        using var timer = new Timer(
            state => ((ControllableCountDownStrategy)state!).Proceed(),
            strategy,
            50,
            250);

        mbt.result = MessageBox.Show(owner, text, mbt.caption, buttons, icon, defaultButton, options);
        return mbt.result;
    }

    /// <summary>
    ///     Controllable countdown strategy that supports pause/resume.
    /// </summary>
    internal sealed class ControllableCountDownStrategy : IMessageBoxTimedControl
    {
        private readonly string caption;
        private readonly int dlgButtonId;
        private readonly Stopwatch stopwatch = new();
        private readonly int originalTimeout;
        private int totalTimeout;
        private int lastRemainingSeconds = -1;
        private IntPtr hWndMsgBox;
        private string? dlgButtonInitialText;
        private bool timeoutRaised;
        private bool isPaused;
        private long pausedElapsed;

        public bool IsPaused => isPaused;
        public bool IsRunning => stopwatch.IsRunning && !isPaused;

        public int RemainingMilliseconds
        {
            get
            {
                if (isPaused)
                {
                    // While paused the stopwatch is stopped, so the value snapshotted in Pause is
                    // used; AddTime during a pause still raises the result because totalTimeout is
                    // read live.
                    return totalTimeout - (int)pausedElapsed;
                }
                var elapsed = stopwatch.ElapsedMilliseconds;
                return totalTimeout - (int)elapsed;
            }
        }

        public int TotalTimeout => totalTimeout;

        public ControllableCountDownStrategy(string caption, int dlgButtonId, int timeout)
        {
            this.caption = caption;
            this.dlgButtonId = dlgButtonId;
            totalTimeout = timeout;
            this.originalTimeout = timeout;
            stopwatch.Start();
        }

        public void Pause()
        {
            if (isPaused || !stopwatch.IsRunning)
            {
                return;
            }
            // The snapshot must be taken before Stop so RemainingMilliseconds keeps reporting the
            // value at the moment of pausing.
            pausedElapsed = stopwatch.ElapsedMilliseconds;
            stopwatch.Stop();
            isPaused = true;
        }

        public void Resume()
        {
            if (!isPaused)
            {
                return;
            }
            // Start continues from the stopped elapsed time rather than from zero, so time spent
            // paused is not counted against the timeout.
            stopwatch.Start();
            isPaused = false;
        }

        public void AddTime(int milliseconds)
        {
            // Zero and negative amounts are ignored, so AddTime can only extend the countdown.
            if (milliseconds <= 0)
            {
                return;
            }
            totalTimeout += milliseconds;
        }

        public void ResetTimer()
        {
            if (isPaused)
            {
                pausedElapsed = 0;
                // Reset leaves the stopwatch stopped, so a reset while paused stays paused at the
                // full original timeout until Resume.
                stopwatch.Reset();
            }
            else
            {
                stopwatch.Restart();
            }
            // Any time added with AddTime is discarded by a reset.
            totalTimeout = originalTimeout;
            // Clearing the flag lets the Timeout event be raised again if the reset timer later
            // runs out.
            timeoutRaised = false;
        }

        public void Cancel()
        {
            stopwatch.Stop();
            if (hWndMsgBox != IntPtr.Zero)
            {
                Utils.Win32Api.SendCommandToDlgButton(hWndMsgBox, dlgButtonId);
            }
        }

        public void Proceed()
        {
            // The box is looked up lazily on the first tick because the timer starts before
            // MessageBox.Show has created the window; until found, the handle stays zero and the
            // lookup repeats each tick.
            if (hWndMsgBox == IntPtr.Zero)
            {
                hWndMsgBox = Utils.Win32Api.FindMessageBox(caption);
                dlgButtonInitialText = Utils.Win32Api.GetDlgButtonText(hWndMsgBox, dlgButtonId);
            }

            // Don't update UI if paused
            if (isPaused)
            {
                return;
            }

            var remainingMs = RemainingMilliseconds;

            // Raise countdown tick event
            if (remainingMs > 0)
            {
                // A remaining value of exactly zero raises neither a tick nor a timeout; the next
                // tick will be negative.
                OnCountdownTick(new MessageBoxTimedEventArgs { RemainingMilliseconds = remainingMs, TotalTimeout = totalTimeout });
            }

            // Timeout exceeded
            if (remainingMs < 0)
            {
                stopwatch.Stop();
                // The timer keeps firing after the stopwatch stops, so this flag keeps the Timeout
                // event to a single raise while the close command is resent every tick.
                if (!timeoutRaised)
                {
                    OnTimeout(new MessageBoxTimedEventArgs { RemainingMilliseconds = 0, TotalTimeout = totalTimeout, TimedOut = true });
                    timeoutRaised = true;
                }
                Utils.Win32Api.SendCommandToDlgButton(hWndMsgBox, dlgButtonId);
                return;
            }

            // Ceiling rounds partial seconds up, so 1001 ms shows 2 and 1000 ms shows 1; the label
            // only reaches zero once the timeout branch above has already closed the box.
            var remainingSeconds = (int)Math.Ceiling(remainingMs / 1000d);
            // Rewriting the button only when the whole-second value changes avoids flicker from
            // the 250 ms ticks.
            if (lastRemainingSeconds == remainingSeconds || dlgButtonInitialText is null)
            {
                return;
            }

            // isPaused is always false here because paused ticks return earlier, so the pause
            // marker form is never produced.
            var format = isPaused ? $"{dlgButtonInitialText} (⏸ {remainingSeconds})" : $"{dlgButtonInitialText} ({remainingSeconds})";
            Utils.Win32Api.SetDlgButtonText(hWndMsgBox, dlgButtonId, format);
            lastRemainingSeconds = remainingSeconds;
        }
    }

    /// <summary>
    ///     this strategy simply sends a command to the MessageBoxTimed's button to close.
    /// </summary>
    /// <seealso cref="MessageBoxTimed.CountDownStrategy" />
    private sealed class DelayedCloseUpStrategy
    {
        private readonly string caption;
        private readonly int dlgButtonId;

        public DelayedCloseUpStrategy(string caption, int dlgButtonId)
        {
            this.caption = caption ?? string.Empty;
            this.dlgButtonId = dlgButtonId;
        }

        public void Proceed()
        {
            Utils.Win32Api.SendCommandToDlgButton(Utils.Win32Api.FindMessageBox(caption), dlgButtonId);
        }
    }

    /// <summary>
    ///     This strategy simply sends a command to the MessageBoxTimed's button (default or set by the user) to close,
    ///     and also updates the text of the corresponding button with the remaining time in the closing process.
    /// </summary>
    /// <seealso cref="MessageBoxTimed.DelayedCloseUpStrategy" />
    private sealed class CountDownStrategy
    {
        private readonly string caption;
        private readonly int dlgButtonId;
        private readonly int totalTimeout;
        private readonly Stopwatch stopwatch = new();
        private int lastRemainingSeconds = -1;
        private IntPtr hWndMsgBox;
        private string? dlgButtonInitialText;
        private TimeSpan timeout;
        private bool timeoutRaised;

        public CountDownStrategy(string caption, int dlgButtonId, int timeout)
        {
            this.caption = caption ?? string.Empty;
            this.dlgButtonId = dlgButtonId;
            this.timeout = TimeSpan.FromMilliseconds(timeout);
            totalTimeout = timeout;
            stopwatch.Start();
        }

        public void Proceed()
        {
            var remaining = timeout - stopwatch.Elapsed;
            var remainingMs = (int)remaining.TotalMilliseconds;

            if (hWndMsgBox == IntPtr.Zero)
            {
                hWndMsgBox = Utils.Win32Api.FindMessageBox(caption);
                dlgButtonInitialText = Utils.Win32Api.GetDlgButtonText(hWndMsgBox, dlgButtonId);
            }

            // Raise countdown tick event
            if (remainingMs > 0)
            {
                OnCountdownTick(new MessageBoxTimedEventArgs { RemainingMilliseconds = remainingMs, TotalTimeout = totalTimeout });
            }

            if (remainingMs < 0)
            {
                stopwatch.Stop();
                if (!timeoutRaised)
                {
                    OnTimeout(new MessageBoxTimedEventArgs { RemainingMilliseconds = 0, TotalTimeout = totalTimeout, TimedOut = true });
                    timeoutRaised = true;
                }
                Utils.Win32Api.SendCommandToDlgButton(hWndMsgBox, dlgButtonId);
                return;
            }

            // Round differs from the controllable strategy's Ceiling: 1400 ms shows 1 and 1600 ms
            // shows 2, so the label can read 0 for the last half second.
            var remainingSeconds = (int)Math.Round(remaining.TotalSeconds);
            if (lastRemainingSeconds != remainingSeconds && dlgButtonInitialText is not null)
            {
                Utils.Win32Api.SetDlgButtonText(hWndMsgBox, dlgButtonId,
                    $"{dlgButtonInitialText} ({remainingSeconds})");
                lastRemainingSeconds = remainingSeconds;
            }
        }
    }

    /// <summary>
    ///     Implementation for MessageBoxTimed's static Show method receiving delegates for building a MessageBox-like call
    /// </summary>
    /// <seealso cref="MessageBoxTimed.IMessageBoxTimed" />
    private sealed class Impl : IMessageBoxTimed
    {
        private readonly Func<int, MessageBoxButtons, DialogResult, DialogResult> getResult;

        internal Impl(Func<string, MessageBoxButtons, DialogResult> showMethod, string? caption,
            bool showCountDown)
        {
            // Icon, default button and options are dropped here because the supplied show method
            // only accepts text and buttons; the caption argument carries the message text
            // position for it.
            this.getResult = (timeout, buttons, defaultResult) => new MessageBoxTimed(caption, timeout,
                (capt, btns, _, _, _) => showMethod(capt, btns), buttons, defaultResult: defaultResult,
                showCountDown: showCountDown).result;
        }

        DialogResult IMessageBoxTimed.Show(int timeout, MessageBoxButtons buttons, DialogResult defaultResult)
        {
            return getResult(timeout, buttons, defaultResult);
        }

        DialogResult IMessageBoxTimed.Show(int timeout, MessageBoxButtons buttons, MessageBoxIcon icon,
            DialogResult defaultResult)
        {
            return getResult(timeout, buttons, defaultResult);
        }

        DialogResult IMessageBoxTimed.Show(int timeout, MessageBoxButtons buttons, MessageBoxIcon icon,
            MessageBoxDefaultButton defaultButton, DialogResult defaultResult)
        {
            return getResult(timeout, buttons, defaultResult);
        }

        DialogResult IMessageBoxTimed.Show(int timeout, MessageBoxButtons buttons, MessageBoxIcon icon,
            MessageBoxDefaultButton defaultButton, MessageBoxOptions options, DialogResult defaultResult)
        {
            return getResult(timeout, buttons, defaultResult);
        }
    }

    /// <summary>
    ///     Implementation for MessageBoxTimed's static Show method receiving delegates for building a MessageBox-like call
    /// </summary>
    /// <seealso cref="MessageBoxTimed.IMessageBoxTimed" />
    private sealed class ImplWithIcon : IMessageBoxTimed
    {
        private readonly Func<int, MessageBoxButtons, MessageBoxIcon, DialogResult, DialogResult> getResult;

        internal ImplWithIcon(Func<string, MessageBoxButtons, MessageBoxIcon, DialogResult> showMethod,
            string? caption, bool showCountDown)
        {
            this.getResult = (timeout, buttons, icon, defaultResult) => new MessageBoxTimed(caption, timeout,
                (capt, btns, icn, _, _) => showMethod(capt, btns, icn), buttons, icon,
                defaultResult: defaultResult, showCountDown: showCountDown).result;
        }

        DialogResult IMessageBoxTimed.Show(int timeout, MessageBoxButtons buttons, DialogResult defaultResult)
        {
            return getResult(timeout, buttons, MessageBoxIcon.None, defaultResult);
        }

        DialogResult IMessageBoxTimed.Show(int timeout, MessageBoxButtons buttons, MessageBoxIcon icon,
            DialogResult defaultResult)
        {
            return getResult(timeout, buttons, icon, defaultResult);
        }

        DialogResult IMessageBoxTimed.Show(int timeout, MessageBoxButtons buttons, MessageBoxIcon icon,
            MessageBoxDefaultButton defaultButton, DialogResult defaultResult)
        {
            return getResult(timeout, buttons, icon, defaultResult);
        }

        DialogResult IMessageBoxTimed.Show(int timeout, MessageBoxButtons buttons, MessageBoxIcon icon,
            MessageBoxDefaultButton defaultButton, MessageBoxOptions options, DialogResult defaultResult)
        {
            return getResult(timeout, buttons, icon, defaultResult);
        }
    }

    /// <summary>
    ///     Implementation for MessageBoxTimed's static Show method receiving delegates for building a MessageBox-like call
    /// </summary>
    /// <seealso cref="MessageBoxTimed.IMessageBoxTimed" />
    private sealed class ImplFull : IMessageBoxTimed
    {
        private readonly Func<int, MessageBoxButtons, MessageBoxIcon, MessageBoxDefaultButton, MessageBoxOptions,
            DialogResult, DialogResult> getResult;

        internal ImplFull(
            Func<string, MessageBoxButtons, MessageBoxIcon, MessageBoxDefaultButton, MessageBoxOptions, DialogResult>
                showMethod,
            string? caption,
            bool showCountDown)
        {
            this.getResult = (timeout, buttons, icon, defaultButton, options, defaultResult) => new MessageBoxTimed(
                caption, timeout,
                showMethod, buttons, icon, defaultButton, options, defaultResult, showCountDown).result;
        }

        DialogResult IMessageBoxTimed.Show(int timeout, MessageBoxButtons buttons, DialogResult defaultResult)
        {
            return getResult(timeout, buttons, MessageBoxIcon.None, MessageBoxDefaultButton.Button1,
                0,
                defaultResult);
        }

        DialogResult IMessageBoxTimed.Show(int timeout, MessageBoxButtons buttons, MessageBoxIcon icon,
            DialogResult defaultResult)
        {
            return getResult(timeout, buttons, icon, MessageBoxDefaultButton.Button1, 0,
                defaultResult);
        }

        DialogResult IMessageBoxTimed.Show(int timeout, MessageBoxButtons buttons, MessageBoxIcon icon,
            MessageBoxDefaultButton defaultButton, DialogResult defaultResult)
        {
            return getResult(timeout, buttons, icon, defaultButton, 0, defaultResult);
        }

        DialogResult IMessageBoxTimed.Show(int timeout, MessageBoxButtons buttons, MessageBoxIcon icon,
            MessageBoxDefaultButton defaultButton, MessageBoxOptions options, DialogResult defaultResult)
        {
            return getResult(timeout, buttons, icon, defaultButton, options, defaultResult);
        }
    }

    /// <summary>
    ///     The MessageBoxTimed's version of the MessageBox class.
    /// </summary>
    public interface IMessageBoxTimed
    {
        /// <summary>
        ///     Shows a MessageBoxTimed using the specified timeout, and defines icon and buttons.
        /// </summary>
        /// <param name="timeout">Timeout in milliseconds</param>
        /// <param name="buttons">One of the <see cref="MessageBoxButtons" /> enumeration, by default OK</param>
        /// <param name="defaultResult">
        ///     One of the <see cref="DialogResult" /> enumeration, returned when timeout occurs, by
        ///     default
        ///     None
        /// </param>
        /// <returns>One of the <see cref="DialogResult" /> values.</returns>
        /// <see cref="MessageBox" />
        DialogResult Show(int timeout = 1000,
            MessageBoxButtons buttons = MessageBoxButtons.OK,
            DialogResult defaultResult = DialogResult.None);

        /// <summary>
        ///     Shows a MessageBoxTimed using the the specified timeout, and defines icon and buttons.
        /// </summary>
        /// <param name="timeout">Timeout in milliseconds</param>
        /// <param name="buttons">One of the <see cref="MessageBoxButtons" /> enumeration, by default OK</param>
        /// <param name="icon">One of the <see cref="MessageBoxIcon" /> enumeration, by default None</param>
        /// <param name="defaultResult">
        ///     One of the <see cref="DialogResult" /> enumeration, returned when timeout occurs, by
        ///     default
        ///     None
        /// </param>
        /// <returns>One of the <see cref="DialogResult" /> values.</returns>
        /// <see cref="MessageBox" />
        DialogResult Show(int timeout,
            MessageBoxButtons buttons,
            MessageBoxIcon icon,
            DialogResult defaultResult = DialogResult.None);

        /// <summary>
        ///     Shows a MessageBoxTimed using the specified timeout and defines icon, buttons and the default button.
        /// </summary>
        /// <param name="timeout">Timeout in milliseconds</param>
        /// <param name="buttons">One of the <see cref="MessageBoxButtons" /> enumeration, by default OK</param>
        /// <param name="icon">One of the <see cref="MessageBoxIcon" /> enumeration, by default None</param>
        /// <param name="defaultButton">One of the <see cref="MessageBoxDefaultButton" /> enumeration, by default Button1</param>
        /// <param name="defaultResult">
        ///     One of the <see cref="DialogResult" /> enumeration, returned when timeout occurs, by
        ///     default
        ///     None
        /// </param>
        /// <returns>One of the <see cref="DialogResult" /> values.</returns>
        /// <see cref="MessageBox" />
        DialogResult Show(int timeout,
            MessageBoxButtons buttons,
            MessageBoxIcon icon,
            MessageBoxDefaultButton defaultButton,
            DialogResult defaultResult = DialogResult.None);

        /// <summary>
        ///     Shows a MessageBoxTimed using the specified timeout and defines icon, buttons and options.
        /// </summary>
        /// <param name="timeout">Timeout in milliseconds</param>
        /// <param name="buttons">One of the <see cref="MessageBoxButtons" /> enumeration, by default OK</param>
        /// <param name="icon">One of the <see cref="MessageBoxIcon" /> enumeration, by default None</param>
        /// <param name="defaultButton">One of the <see cref="MessageBoxDefaultButton" /> enumeration, by default Button1</param>
        /// <param name="options">One of the <see cref="MessageBoxOptions" /> enumeration, by default MessageBoxOptions.None</param>
        /// <param name="defaultResult">
        ///     One of the <see cref="DialogResult" /> enumeration, returned when timeout occurs, by
        ///     default
        ///     None
        /// </param>
        /// <returns>One of the <see cref="DialogResult" /> values.</returns>
        /// <see cref="MessageBox" />
        DialogResult Show(int timeout,
            MessageBoxButtons buttons,
            MessageBoxIcon icon,
            MessageBoxDefaultButton defaultButton,
            MessageBoxOptions options,
            DialogResult defaultResult = DialogResult.None);
    }

    /// <summary>
    ///     Calls the show method with a message box method receiving two arguments;
    /// </summary>
    /// <param name="showMethod">
    ///     The method. It receives two parameters; text and buttons. These values will be supplied when
    ///     calling the Sowh method of the returned instance.
    /// </param>
    /// <param name="caption">An optional caption</param>
    /// <returns>An instance of IMessageBoxTimed</returns>
    /// <exception cref="ArgumentNullException"></exception>
    public static IMessageBoxTimed Factory(Func<string, MessageBoxButtons, DialogResult> showMethod,
        string? caption = null, bool showCountDown = false)
    {
        if (showMethod is null)
        {
            throw new ArgumentNullException(nameof(showMethod));
        }

        return new Impl(showMethod, caption, showCountDown);
    }

    /// <summary>
    ///     Calls the show method with a message box method receiving three arguments;
    /// </summary>
    /// <param name="showMethod">
    ///     The method. It receives three parameters; text, buttons and icon. These values will be supplied when
    ///     calling the Sowh method of the returned instance.
    /// </param>
    /// <param name="caption">An optional caption</param>
    /// <returns>An instance of IMessageBoxTimed</returns>
    /// <exception cref="ArgumentNullException"></exception>
    public static IMessageBoxTimed FactoryWithIcon(Func<string, MessageBoxButtons, MessageBoxIcon, DialogResult> showMethod,
        string? caption = null, bool showCountDown = false)
    {
        if (showMethod is null)
        {
            throw new ArgumentNullException(nameof(showMethod));
        }

        return new ImplWithIcon(showMethod, caption, showCountDown);
    }

    /// <summary>
    ///     Calls the show method with a message box method receiving all its arguments;
    /// </summary>
    /// <param name="showMethod">
    ///     The method. It receives all the parameters; text, buttons, icon, default button and options.
    ///     These values will be supplied when
    ///     calling the Show method o the returned instance.
    /// </param>
    /// <param name="caption">An optional caption</param>
    /// <returns>An instance of IMessageBoxTimed</returns>
    /// <exception cref="ArgumentNullException"></exception>
    public static IMessageBoxTimed FactoryFull(
        Func<string, MessageBoxButtons, MessageBoxIcon, MessageBoxDefaultButton, MessageBoxOptions, DialogResult>
            showMethod,
        string? caption = null, bool showCountDown = false)
    {
        if (showMethod is null)
        {
            throw new ArgumentNullException(nameof(showMethod));
        }

        return new ImplFull(showMethod, caption, showCountDown);
    }

    /// <summary>
    ///     Shows a MessageBoxTimed using no MessageBox owner window.
    /// </summary>
    /// <param name="text">The message body.</param>
    /// <param name="caption">
    ///     The optional message caption. When not specified, the MessageBoxTimed receives an empty string
    ///     by default.
    /// </param>
    /// <param name="timeout">The timeout value, in ms. (1000 by 1 second by default).</param>
    /// <param name="buttons">One of the MessageBoxButtons enumeration (MessageBoxButtons.OK by default).</param>
    /// <param name="defaultResult">One of the DialogResult enumeration (None by default).</param>
    /// <param name="showCountDown"></param>
    /// <returns></returns>
    /// <see cref="MessageBox" />
    [SuppressMessage("ReSharper", "MethodOverloadWithOptionalParameter")]
    public static DialogResult Show(string text, string? caption = null, int timeout = Timeout1024,
        MessageBoxButtons buttons = MessageBoxButtons.OK, DialogResult defaultResult = DialogResult.None,
        bool showCountDown = false)
    {
        return new MessageBoxTimed(caption, timeout,
            (capt, btns, icn, db, opts) => MessageBox.Show(text, capt, btns, icn, db, opts), buttons,
            defaultResult: defaultResult, showCountDown: showCountDown).result;
    }

    /// <summary>
    ///     Shows a MessageBoxTimed using no MessageBox owner window.
    /// </summary>
    /// <param name="text">The message body.</param>
    /// <param name="caption">
    ///     The optional message caption. When not specified, the MessageBoxTimed receives an empty string
    ///     by default.
    /// </param>
    /// <param name="timeout">The timeout value, in ms.</param>
    /// <param name="buttons">One of the MessageBoxButtons enumeration.</param>
    /// <param name="icon">One of the MessageBoxIcon enumeration.</param>
    /// <param name="defaultResult">One of the DialogResult enumeration (None by default).</param>
    /// <param name="showCountDown"></param>
    /// <returns></returns>
    public static DialogResult Show(string text, string caption, int timeout, MessageBoxButtons buttons,
        MessageBoxIcon icon, DialogResult defaultResult = DialogResult.None, bool showCountDown = false)
    {
        return new MessageBoxTimed(caption, timeout,
            (capt, btns, icn, db, opts) => MessageBox.Show(text, capt, btns, icn, db, opts), buttons, icon,
            defaultResult: defaultResult, showCountDown: showCountDown).result;
    }

    /// <summary>
    ///     Shows a MessageBoxTimed using no MessageBox owner handler.
    /// </summary>
    /// <param name="text">The message body.</param>
    /// <param name="caption">A message caption.</param>
    /// <param name="timeout">The timeout value, in ms. (1000 by 1 second)</param>
    /// <param name="buttons">One of the MessageBoxButtons enumeration (MessageBoxButtons.OK by default).</param>
    /// <param name="icon">One of the MessageBoxIcon enumeration.</param>
    /// <param name="defaultButton">One of the MessageBoxDefaultButton enumeration.</param>
    /// <param name="defaultResult">One of the DialogResult enumeration (None by default).</param>
    /// <param name="showCountDown"></param>
    /// <returns></returns>
    public static DialogResult Show(string text, string caption, int timeout, MessageBoxButtons buttons,
        MessageBoxIcon icon, MessageBoxDefaultButton defaultButton, DialogResult defaultResult = DialogResult.None,
        bool showCountDown = false)
    {
        return new MessageBoxTimed(caption, timeout,
            (capt, btns, icn, db, opts) => MessageBox.Show(text, capt, btns, icn, db, opts), buttons, icon,
            defaultButton, defaultResult: defaultResult, showCountDown: showCountDown).result;
    }

    /// <summary>
    ///     Shows a MessageBoxTimed using an owner window and other parameters.
    /// </summary>
    /// <param name="owner">An object that implements IWin32Window that will own the MessageBoxTimed.</param>
    /// <param name="text">The message body.</param>
    /// <param name="caption">
    ///     An optional message caption. When not specified, the MessageBoxTimed receives an empty string by
    ///     default.
    /// </param>
    /// <param name="timeout">The timeout value, in ms. (1000 by 1 second by default).</param>
    /// <param name="buttons">OOne of the MessageBoxButtons enumeration (MessageBoxButtons.OK by default).</param>
    /// <param name="defaultResult">One of the DialogResult enumeration (None by default).</param>
    /// <param name="showCountDown"></param>
    /// <returns></returns>
    /// <see cref="MessageBox" />
    [SuppressMessage("Major Code Smell", "S3427:Method overloads with default parameter values should not overlap")]
    [SuppressMessage("Minor Code Smell", "S4136:Method overloads should be grouped together")]
    [SuppressMessage("Style", "IDE0060:Remove unused parameter", Justification = "Keep signature")]
    public static DialogResult Show(IWin32Window? owner, string text, string? caption = null, int timeout = Timeout1024,
        MessageBoxButtons buttons = MessageBoxButtons.OK, DialogResult defaultResult = DialogResult.None,
        bool showCountDown = false)
    {
        return new MessageBoxTimed(caption, timeout,
            (capt, btns, icn, db, opts) => MessageBox.Show(owner, text, capt, btns, icn, db, opts), buttons,
            defaultResult: defaultResult, showCountDown: showCountDown).result;
    }

    /// <summary>
    ///     Shows a MessageBoxTimed, specifying its parameters and an owner window.
    /// </summary>
    /// <param name="owner">An object that implements IWin32Window that will own the MessageBoxTimed.</param>
    /// <param name="text">The message body.</param>
    /// <param name="caption">A message caption.</param>
    /// <param name="timeout">The timeout value, in ms.</param>
    /// <param name="buttons">One of the MessageBoxButtons enumeration.</param>
    /// <param name="icon">One of the MessageBoxIcon enumeration.</param>
    /// <param name="defaultResult">One of the DialogResult enumeration (None by default).</param>
    /// <param name="showCountDown"></param>
    /// <returns></returns>
    public static DialogResult Show(IWin32Window? owner, string text, string caption, int timeout,
        MessageBoxButtons buttons, MessageBoxIcon icon, DialogResult defaultResult = DialogResult.None, bool showCountDown = false)
    {
        return new MessageBoxTimed(caption, timeout,
            (capt, btns, icn, db, opts) => MessageBox.Show(owner, text, capt, btns, icn, db, opts), buttons, icon,
            defaultResult: defaultResult, showCountDown: showCountDown).result;
    }

    /// <summary>
    ///     Shows a MessageBoxTimed, specifying its parameters and an owner window.
    /// </summary>
    /// <param name="owner">An object that implements IWin32Window that will own the MessageBoxTimed.</param>
    /// <param name="text">The message body.</param>
    /// <param name="caption">A message caption.</param>
    /// <param name="timeout">The timeout value, in ms.</param>
    /// <param name="buttons">One of the MessageBoxButtons enumeration.</param>
    /// <param name="icon">One of the MessageBoxIcon enumeration.</param>
    /// <param name="defaultButton">One of the MessageBoxDefaultButton enumeration.</param>
    /// <param name="defaultResult">One of the DialogResult enumeration (None by default).</param>
    /// <param name="showCountDown"></param>
    /// <returns></returns>
    public static DialogResult Show(IWin32Window? owner, string text, string caption, int timeout,
        MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton defaultButton,
        DialogResult defaultResult = DialogResult.None, bool showCountDown = false)
    {
        return new MessageBoxTimed(caption, timeout,
            (capt, btns, icn, db, opts) => MessageBox.Show(owner, text, capt, btns, icn, db, opts), buttons, icon,
            defaultButton, defaultResult: defaultResult, showCountDown: showCountDown).result;
    }

    /// <summary>
    ///     Shows a MessageBoxTimed, specifying its parameters.
    /// </summary>
    /// <param name="text">The message body.</param>
    /// <param name="caption">A message caption.</param>
    /// <param name="timeout">The timeout value, in ms.</param>
    /// <param name="buttons">One of the MessageBoxButtons enumeration.</param>
    /// <param name="icon">One of the MessageBoxIcon enumeration.</param>
    /// <param name="defaultButton">One of the MessageBoxDefaultButton enumeration.</param>
    /// <param name="options">One of the MessageBoxOptions enumeration.</param>
    /// <param name="defaultResult">One of the DialogResult enumeration (None by default).</param>
    /// <param name="showCountDown"></param>
    /// <returns></returns>
    public static DialogResult Show(string text, string caption, int timeout, MessageBoxButtons buttons,
        MessageBoxIcon icon, MessageBoxDefaultButton defaultButton, MessageBoxOptions options,
        DialogResult defaultResult = DialogResult.None, bool showCountDown = false)
    {
        return new MessageBoxTimed(caption, timeout,
            (capt, btns, icn, db, opts) => MessageBox.Show(text, capt, btns, icn, db, opts), buttons, icon,
            defaultButton, options, defaultResult, showCountDown).result;
    }

    /// <summary>
    ///     Shows a MessageBoxTimed, specifying its parameters and an owner window.
    /// </summary>
    /// <param name="owner">An object that implements IWin32Window that will own the MessageBoxTimed.</param>
    /// <param name="text">The message body.</param>
    /// <param name="caption">A message caption.</param>
    /// <param name="timeout">The timeout value, in ms.</param>
    /// <param name="buttons">One of the MessageBoxButtons enumeration.</param>
    /// <param name="icon">One of the MessageBoxIcon enumeration.</param>
    /// <param name="defaultButton">One of the MessageBoxDefaultButton enumeration.</param>
    /// <param name="options">One of the MessageBoxOptions enumeration.</param>
    /// <param name="defaultResult">One of the DialogResult enumeration (None by default).</param>
    /// <param name="showCountDown"></param>
    /// <returns></returns>
    public static DialogResult Show(IWin32Window? owner, string text, string caption, int timeout,
        MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton defaultButton,
        MessageBoxOptions options, DialogResult defaultResult = DialogResult.None, bool showCountDown = false)
    {
        return new MessageBoxTimed(caption, timeout,
            (capt, btns, icn, db, opts) => MessageBox.Show(owner, text, capt, btns, icn, db, opts), buttons, icon,
            defaultButton, options, defaultResult, showCountDown).result;
    }

    /// <summary>
    ///     Available for v3.8.4
    /// </summary>
    /// <returns></returns>
    public static MessageBoxTimedBuilder Create()
    {
        // Available for v3.8.4
        return new MessageBoxTimedBuilder();
    }

    private MessageBoxTimed()
    {
        caption = string.Empty;
    }

    private MessageBoxTimed(string? caption, int timeout,
        Func<string, MessageBoxButtons, MessageBoxIcon, MessageBoxDefaultButton, MessageBoxOptions, DialogResult>
            showMethod, MessageBoxButtons buttons = MessageBoxButtons.OK, MessageBoxIcon icon = MessageBoxIcon.None,
        MessageBoxDefaultButton defaultButton = MessageBoxDefaultButton.Button1,
        MessageBoxOptions options = 0, DialogResult defaultResult = DialogResult.None,
        bool showCountDown = false)
    {
        this.caption = caption ?? string.Empty;
        // The result starts as the button chosen for timeouts and is then overwritten by whatever
        // the show method returns.
        result = buttons.ToDialogResult(defaultResult);

        if (!showCountDown)
        {
            var delayedCloseUpStrategy =
                new DelayedCloseUpStrategy(caption, result.ToDialogButtonId(buttons));

            // A one-shot timer: it fires once after the timeout and then never again, because the
            // period is Infinite.
            using var timer = new Timer(OnTimerElapsed, delayedCloseUpStrategy, timeout, System.Threading.Timeout.Infinite);
            // The show call blocks until the box closes; the using declaration disposes the timer
            // only after that, so the timer can close the box it is waiting on.
            result = showMethod(this.caption, buttons, icon, defaultButton, options);
        }
        else
        {
            var countDownStrategy =
                new CountDownStrategy(caption, result.ToDialogButtonId(buttons), timeout);

            // The first tick is delayed 50 ms to give the box time to appear before the caption
            // lookup.
            using var timer = new Timer(OnCountDownTimer, countDownStrategy, 50, Timer_Interval250);
            result = showMethod(this.caption, buttons, icon, defaultButton, options);
        }
    }

    private static void OnTimerElapsed(object? state)
    {
        ((DelayedCloseUpStrategy)state!).Proceed();
    }

    private static void OnCountDownTimer(object? state)
    {
        ((CountDownStrategy)state!).Proceed();
    }

    // ==================== NEW ADVANCED FEATURES ====================
    // Available in v3.9.2+

    #region Advanced Features (v3.9.2+)

    private static Point CalculatePosition(MessageBoxPosition position, Point? customLocation, IWin32Window? owner)
    {
        // Without an owner the primary screen is used; if that is null the working area is empty
        // and positions are computed from the origin.
        var screen = owner != null ? Screen.FromHandle(owner.Handle) : Screen.PrimaryScreen;
        var workingArea = screen?.WorkingArea ?? Rectangle.Empty;

        // The real box size is not measured, so centring uses this fixed 400 by 150 estimate and
        // may be off for larger boxes.
        const int defaultWidth = 400;
        const int defaultHeight = 150;
        var size = new Size(defaultWidth, defaultHeight);

        return position switch
        {
            MessageBoxPosition.CenterScreen => new Point(
                workingArea.Left + (workingArea.Width - size.Width) / 2,
                workingArea.Top + (workingArea.Height - size.Height) / 2),

            MessageBoxPosition.CenterParent => owner is Control parent
                ? new Point(
                    parent.Left + (parent.Width - size.Width) / 2,
                    parent.Top + (parent.Height - size.Height) / 2)
                : new Point(
                    workingArea.Left + (workingArea.Width - size.Width) / 2,
                    workingArea.Top + (workingArea.Height - size.Height) / 2),

            MessageBoxPosition.TopLeft => new Point(workingArea.Left + DefaultMargin, workingArea.Top + DefaultMargin),
            MessageBoxPosition.TopRight => new Point(workingArea.Right - size.Width - DefaultMargin,
                workingArea.Top + DefaultMargin),
            MessageBoxPosition.BottomLeft => new Point(workingArea.Left + DefaultMargin,
                workingArea.Bottom - size.Height - DefaultMargin),
            MessageBoxPosition.BottomRight => new Point(workingArea.Right - size.Width - DefaultMargin,
                workingArea.Bottom - size.Height - DefaultMargin),

            MessageBoxPosition.Custom => customLocation ?? new Point(
                workingArea.Left + (workingArea.Width - size.Width) / 2,
                workingArea.Top + (workingArea.Height - size.Height) / 2),

            _ => new Point(
                workingArea.Left + (workingArea.Width - size.Width) / 2,
                workingArea.Top + (workingArea.Height - size.Height) / 2)
        };
    }

    public static DialogResult ShowAtPosition(
        string text,
        string? caption = null,
        MessageBoxPosition position = MessageBoxPosition.CenterScreen,
        Point? customLocation = null,
        int timeout = Timeout1024,
        MessageBoxButtons buttons = MessageBoxButtons.OK,
        MessageBoxIcon icon = MessageBoxIcon.None,
        DialogResult defaultResult = DialogResult.None,
        bool showCountDown = false)
    {
        return ShowAtPositionInternal(null, text, caption, position, customLocation, timeout, buttons, icon, defaultResult, showCountDown);
    }

    public static DialogResult ShowAtPosition(
        IWin32Window? owner,
        string text,
        string? caption = null,
        MessageBoxPosition position = MessageBoxPosition.CenterScreen,
        Point? customLocation = null,
        int timeout = Timeout1024,
        MessageBoxButtons buttons = MessageBoxButtons.OK,
        MessageBoxIcon icon = MessageBoxIcon.None,
        DialogResult defaultResult = DialogResult.None,
        bool showCountDown = false)
    {
        return ShowAtPositionInternal(owner, text, caption, position, customLocation, timeout, buttons, icon, defaultResult, showCountDown);
    }

    private static DialogResult ShowAtPositionInternal(
        IWin32Window? owner,
        string text,
        string? caption,
        MessageBoxPosition position,
        Point? customLocation,
        int timeout,
        MessageBoxButtons buttons,
        MessageBoxIcon icon,
        DialogResult defaultResult,
        bool showCountDown)
    {
        var res = defaultResult;
        var hWnd = IntPtr.Zero;
        var positioned = false;

        // Start timer to find and position the MessageBox
        var positionTimer = new Timer(_ =>
        {
            if (positioned)
            {
                return;
            }

            // The timer callback writes hWnd and positioned on pool threads while the captured
            // locals are shared across overlapping callbacks.
            hWnd = Utils.Win32Api.FindMessageBox(caption ?? string.Empty);
            if (hWnd != IntPtr.Zero)
            {
                var targetPos = CalculatePosition(position, customLocation, owner);
                // The caption is the only key used to find the box, so two open boxes with the
                // same caption can be confused; SWP_NOSIZE and SWP_NOZORDER keep the box's own
                // size and stacking order, and only the zero X/Y size arguments are ignored.
                SetWindowPos(hWnd, IntPtr.Zero, targetPos.X, targetPos.Y, 0, 0,
                    SWP_NOSIZE | SWP_NOZORDER);
                positioned = true;
            }
        }, null, 0, 10); // Check every 10ms

        try
        {
            var mbt = new MessageBoxTimed();
            mbt.caption = caption ?? string.Empty;
            mbt.result = buttons.ToDialogResult(defaultResult);

            if (showCountDown)
            {
                var countDownStrategy =
                    new CountDownStrategy(caption ?? string.Empty, mbt.result.ToDialogButtonId(buttons), timeout);
                using var timer = new Timer(OnCountDownTimer, countDownStrategy, 50, Timer_Interval250);
                // The box is shown without a default button or options, so only buttons and icon
                // reach MessageBox.Show in this path.
                res = owner != null
                    ? MessageBox.Show(owner, text, mbt.caption, buttons, icon)
                    : MessageBox.Show(text, mbt.caption, buttons, icon);
            }
            else
            {
                var delayedCloseUpStrategy =
                    new DelayedCloseUpStrategy(caption ?? string.Empty, mbt.result.ToDialogButtonId(buttons));
                using var timer = new Timer(OnTimerElapsed, delayedCloseUpStrategy, timeout, System.Threading.Timeout.Infinite);
                res = owner != null
                    ? MessageBox.Show(owner, text, mbt.caption, buttons, icon)
                    : MessageBox.Show(text, mbt.caption, buttons, icon);
            }
        }
        finally
        {
            positionTimer.Dispose();
        }

        return res;
    }

    public static DialogResult ShowWithProgress(
        string text,
        string? caption = null,
        int timeout = Timeout1024,
        MessageBoxButtons buttons = MessageBoxButtons.OK,
        MessageBoxIcon icon = MessageBoxIcon.None,
        DialogResult defaultResult = DialogResult.None)
    {
        return ShowWithProgressInternal(null, text, caption, timeout, buttons, icon, defaultResult);
    }

    public static DialogResult ShowWithProgress(
        IWin32Window? owner,
        string text,
        string? caption = null,
        int timeout = Timeout1024,
        MessageBoxButtons buttons = MessageBoxButtons.OK,
        MessageBoxIcon icon = MessageBoxIcon.None,
        DialogResult defaultResult = DialogResult.None)
    {
        return ShowWithProgressInternal(owner, text, caption, timeout, buttons, icon, defaultResult);
    }

    private static DialogResult ShowWithProgressInternal(
        IWin32Window? owner,
        string text,
        string? caption,
        int timeout,
        MessageBoxButtons buttons,
        MessageBoxIcon icon,
        DialogResult defaultResult)
    {
        var res = defaultResult;

        // Create a custom form with progress bar
        var form = new MessageBoxTimedForm(text, caption, buttons, icon, true);
        var startTime = DateTime.Now;
        var timedOut = false;

        // Timer to update progress bar and countdown
        var progressTimer = new Timer(_ =>
        {
            // Ticks can arrive after the form is disposed in the finally block below, so they
            // return early instead of touching it.
            if (form.IsDisposed)
            {
                return;
            }

            var elapsed = (DateTime.Now - startTime).TotalMilliseconds;
            var remaining = timeout - elapsed;
            // Progress is a percentage of the elapsed time, for example 250 ms of a 1000 ms
            // timeout gives 25; a timeout of zero makes this a division by zero in double
            // arithmetic, which yields infinity or NaN before the cast.
            var progress = (int)(elapsed / timeout * 100);

            if (remaining <= 0)
            {
                // Set before the close is requested so that the code after ShowDialog reports the
                // close as a timeout.
                timedOut = true;
                try
                {
                    // Closing must run on the form's UI thread; BeginInvoke fails if the handle is
                    // not yet created or already gone, and that failure is ignored so the next
                    // tick can retry.
                    form.BeginInvoke(() =>
                    {
                        if (!form.IsDisposed)
                        {
                            form.Close();
                        }
                    });
                }
                catch
                {
                }

                return;
            }

            form.UpdateProgress(progress);

            // Update button text with countdown
            var remainingSeconds = (int)Math.Ceiling(remaining / 1000);
            var dialogResult = buttons.ToDialogResult(defaultResult);
            form.UpdateButtonText(dialogResult, $"{GetButtonText(dialogResult)} ({remainingSeconds})");

            // Raise countdown tick event
            OnCountdownTick(new MessageBoxTimedEventArgs
            {
                RemainingMilliseconds = (int)remaining,
                TotalTimeout = timeout,
                TimedOut = false
            });
        }, null, 0, 100); // Update every 100ms

        try
        {
            // ShowDialog blocks until the form closes; timedOut is read after it returns to decide
            // which events to raise.
            res = owner != null ? form.ShowDialog(owner) : form.ShowDialog();

            // Raise events based on how the dialog was closed
            if (timedOut)
            {
                // A close by the timeout gives the default button's result, the one its countdown names.
                res = buttons.ToDialogResult(defaultResult);
                OnTimeout(new MessageBoxTimedEventArgs
                {
                    RemainingMilliseconds = 0,
                    TotalTimeout = timeout,
                    TimedOut = true,
                    Result = res
                });
            }

            OnClosed(new MessageBoxTimedEventArgs
            {
                RemainingMilliseconds = 0,
                TotalTimeout = timeout,
                TimedOut = timedOut,
                Result = res
            });
        }
        finally
        {
            // The timer is disposed before the form so a late tick sees a form that is either live
            // or already flagged disposed.
            progressTimer.Dispose();
            form.Dispose();
        }

        return res;
    }

    /// <summary>
    /// Unlisted results, including None, map to OK.
    /// </summary>
    private static string GetButtonText(DialogResult result)
    {
        return result switch
        {
            DialogResult.OK => "OK",
            DialogResult.Cancel => "Cancel",
            DialogResult.Yes => "Yes",
            DialogResult.No => "No",
            DialogResult.Abort => "Abort",
            DialogResult.Retry => "Retry",
            DialogResult.Ignore => "Ignore",
            _ => "OK"
        };
    }

    public static Task<DialogResult> ShowWithProgressAsync(
        string text,
        string? caption = null,
        int timeout = Timeout1024,
        MessageBoxButtons buttons = MessageBoxButtons.OK,
        MessageBoxIcon icon = MessageBoxIcon.None,
        DialogResult defaultResult = DialogResult.None,
        CancellationToken cancellationToken = default)
    {
        return Task.Run(() =>
        {
            // Cancellation is checked only once, before the form is created; an open progress form
            // ignores it.
            if (cancellationToken.IsCancellationRequested)
                return defaultResult;

            return ShowWithProgress(text, caption, timeout, buttons, icon, defaultResult);
        }, cancellationToken);
    }

    public class SoundSettings
    {
        public string? CustomSoundPath { get; set; }
        public bool PlaySystemSound { get; set; } = true;
        public bool UseCustomSound { get; set; }
        public bool Muted { get; set; }

        /// <summary>
        /// Each access builds a new instance, so callers can change the returned settings without
        /// affecting others.
        /// </summary>
        public static SoundSettings Default => new SoundSettings { PlaySystemSound = true };
        public static SoundSettings Silent => new SoundSettings { Muted = true };
        public static SoundSettings Custom(string soundPath) => new SoundSettings
        {
            CustomSoundPath = soundPath,
            UseCustomSound = true,
            PlaySystemSound = false
        };
    }

    private static void PlaySound(MessageBoxIcon icon, SoundSettings? soundSettings)
    {
        // A null settings object is treated as silent here; the public callers substitute
        // SoundSettings.Default before calling.
        if (soundSettings == null || soundSettings.Muted)
        {
            return;
        }

        try
        {
            // A custom sound takes priority over the system sound; a missing file plays nothing
            // and does not fall back to the system sound.
            if (soundSettings.UseCustomSound && !string.IsNullOrEmpty(soundSettings.CustomSoundPath))
            {
                if (System.IO.File.Exists(soundSettings.CustomSoundPath))
                {
                    using var player = new System.Media.SoundPlayer(soundSettings.CustomSoundPath);
                    // Play is asynchronous, so disposing the player at the end of this block may
                    // cut the sound short.
                    player.Play();
                }
            }
            else if (soundSettings.PlaySystemSound)
            {
                PlaySystemSound(icon);
            }
        }
        catch
        {
        }
    }

    private static void PlaySystemSound(MessageBoxIcon icon)
    {
        switch (icon)
        {
            case MessageBoxIcon.Error:
                System.Media.SystemSounds.Hand.Play();
                break;
            case MessageBoxIcon.Question:
                System.Media.SystemSounds.Question.Play();
                break;
            case MessageBoxIcon.Warning:
                System.Media.SystemSounds.Exclamation.Play();
                break;
            case MessageBoxIcon.Information:
                System.Media.SystemSounds.Asterisk.Play();
                break;
            default:
                System.Media.SystemSounds.Beep.Play();
                break;
        }
    }

    public static DialogResult ShowWithSound(
        string text,
        string? caption = null,
        int timeout = Timeout1024,
        MessageBoxButtons buttons = MessageBoxButtons.OK,
        MessageBoxIcon icon = MessageBoxIcon.None,
        SoundSettings? soundSettings = null,
        MessageBoxDefaultButton defaultButton = MessageBoxDefaultButton.Button1,
        MessageBoxOptions options = 0,
        DialogResult defaultResult = DialogResult.None,
        bool showCountDown = false)
    {
        // The sound plays before the box is shown and is not tied to its lifetime.
        PlaySound(icon, soundSettings ?? SoundSettings.Default);
        return Show(text, caption, timeout, buttons, icon, defaultButton, options, defaultResult, showCountDown);
    }

    public static DialogResult ShowWithSound(
        IWin32Window? owner,
        string text,
        string? caption = null,
        int timeout = Timeout1024,
        MessageBoxButtons buttons = MessageBoxButtons.OK,
        MessageBoxIcon icon = MessageBoxIcon.None,
        SoundSettings? soundSettings = null,
        MessageBoxDefaultButton defaultButton = MessageBoxDefaultButton.Button1,
        MessageBoxOptions options = 0,
        DialogResult defaultResult = DialogResult.None,
        bool showCountDown = false)
    {
        PlaySound(icon, soundSettings ?? SoundSettings.Default);
        return Show(owner, text, caption, timeout, buttons, icon, defaultButton, options, defaultResult, showCountDown);
    }

    #endregion

    #region Toast Notifications (v3.9.4+)

    /// <summary>
    ///     Shows a toast notification that slides in from a screen edge and auto-dismisses.
    /// </summary>
    public static System.Windows.Forms.Form? ShowToast(
        string text,
        string? caption = null,
        int duration = 3000,
        MessageBoxIcon icon = MessageBoxIcon.Information,
        ToastPosition position = ToastPosition.BottomRight,
        ToastAnimation animation = ToastAnimation.Fade,
        SoundSettings? soundSettings = null)
    {
        ToastNotificationForm? toast = null;

        // The first open form is used as the UI thread marshal point; when none is open, the toast
        // is created on the calling thread.
        if (Application.OpenForms.Count > 0)
        {
            var activeForm = Application.OpenForms[0];
            if (activeForm is not null && activeForm.InvokeRequired)
            {
                activeForm.Invoke(() =>
                {
                    toast = CreateToast(text, caption, duration, icon, position, animation, soundSettings);
                });
                // Invoke is synchronous, so toast has been assigned by the time it is returned.
                return toast;
            }
        }

        toast = CreateToast(text, caption, duration, icon, position, animation, soundSettings);
        return toast;
    }

    private static ToastNotificationForm CreateToast(
        string text,
        string? caption,
        int duration,
        MessageBoxIcon icon,
        ToastPosition position,
        ToastAnimation animation,
        SoundSettings? soundSettings)
    {
        PlaySound(icon, soundSettings ?? SoundSettings.Default);

        var adjustedPosition = position;
        var stackOffset = 0;

        lock (toastLock)
        {
            activeToasts.RemoveAll(t => t.IsDisposed);
            // The predicate counts every live toast on any screen or position, so each new toast
            // is offset 90 pixels per toast already open, for example the third toast moves 180
            // pixels.
            var sameScreenCount = activeToasts.Count(t => true);
            stackOffset = sameScreenCount * 90;
        }

        var toast = new ToastNotificationForm(text, caption, duration, icon, adjustedPosition, animation);

        // Center positions that are neither top nor bottom get no offset, and the position itself
        // is never changed.
        if (stackOffset > 0)
        {
            var currentLocation = toast.Location;
            switch (position)
            {
                case ToastPosition.TopRight or ToastPosition.TopLeft or ToastPosition.TopCenter:
                    toast.Location = new Point(currentLocation.X, currentLocation.Y + stackOffset);
                    break;
                case ToastPosition.BottomRight or ToastPosition.BottomLeft or ToastPosition.BottomCenter:
                    toast.Location = new Point(currentLocation.X, currentLocation.Y - stackOffset);
                    break;
            }
        }

        // Toasts remove themselves from the list on close, under the same lock, so the count used
        // for stacking shrinks.
        toast.ToastClosed += (s, e) =>
        {
            lock (toastLock)
            {
                activeToasts.Remove(toast);
            }
        };
        toast.ToastClicked += (s, e) => toast.Close();

        // The toast is added only after its location is set, so a concurrent CreateToast can
        // compute the same offset and overlap it.
        lock (toastLock)
        {
            activeToasts.Add(toast);
        }

        toast.Show();
        return toast;
    }

    /// <summary>
    ///     Closes all active toast notifications.
    /// </summary>
    public static void CloseAllToasts()
    {
        List<ToastNotificationForm> toasts;
        lock (toastLock)
        {
            // A copy is iterated because closing a toast raises ToastClosed, which removes it from
            // the list.
            toasts = activeToasts.ToList();
            // The list is cleared even for toasts whose close fails, so they are no longer
            // counted or stacked against.
            activeToasts.Clear();
        }

        foreach (var toast in toasts)
        {
            if (!toast.IsDisposed)
            {
                try
                {
                    if (toast.InvokeRequired)
                    {
                        // Invoke blocks until the UI thread has closed the toast; toastLock is not
                        // held here, so the closing handler on the UI thread can take it.
                        toast.Invoke(() => toast.Close());
                    }
                    else
                    {
                        toast.Close();
                    }
                }
                catch
                {
                    // Ignore disposal errors
                }
            }
        }
    }

    /// <summary>
    ///     Gets the number of active toast notifications.
    /// </summary>
    public static int ActiveToastCount
    {
        get
        {
            lock (toastLock)
            {
                // Disposed toasts are purged before counting so the value reflects only live
                // toasts.
                activeToasts.RemoveAll(t => t.IsDisposed);
                return activeToasts.Count;
            }
        }
    }

    /// <summary>
    ///     Shows a success toast (green checkmark).
    /// </summary>
    public static System.Windows.Forms.Form? ShowSuccessToast(
        string text,
        string? caption = "Success",
        int duration = 3000)
    {
        return ShowToast(text, caption, duration, MessageBoxIcon.Information);
    }

    /// <summary>
    ///     Shows an error toast (red X).
    /// </summary>
    public static System.Windows.Forms.Form? ShowErrorToast(
        string text,
        string? caption = "Error",
        int duration = 5000)
    {
        return ShowToast(text, caption, duration, MessageBoxIcon.Error);
    }

    /// <summary>
    ///     Shows a warning toast (yellow !).
    /// </summary>
    public static System.Windows.Forms.Form? ShowWarningToast(
        string text,
        string? caption = "Warning",
        int duration = 4000)
    {
        return ShowToast(text, caption, duration, MessageBoxIcon.Warning);
    }

    /// <summary>
    ///     Shows an info toast (blue i).
    /// </summary>
    public static System.Windows.Forms.Form? ShowInfoToast(
        string text,
        string? caption = "Information",
        int duration = 3000)
    {
        return ShowToast(text, caption, duration);
    }

    #endregion

    #region Constants

    /// <summary>
    /// Despite the name, the value is 1000 ms, the default timeout across the public overloads.
    /// </summary>
    private const int Timeout1024 = 1000;
    private const int Timer_Interval250 = 250;
    private const int DefaultMargin = 10;

    #endregion

    #region Private Fields

    private static readonly List<ToastNotificationForm> activeToasts = new();
    private static readonly object toastLock = new();

    #endregion
}

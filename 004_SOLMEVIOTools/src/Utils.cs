using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace SOLMEVIO.Tools;

public static class Utils
{
    // DialogResult values are the Win32 dialog ids (IDOK = 1, IDCANCEL = 2, ... IDNO = 7).

    /// <summary>The result a timed box returns when it times out: the given one, else the buttons' safe choice.</summary>
    public static DialogResult ToDialogResult(this MessageBoxButtons buttons, DialogResult defaultResult)
    {
        if (defaultResult != DialogResult.None)
            return defaultResult;
        return buttons switch
        {
            MessageBoxButtons.OK => DialogResult.OK,
            MessageBoxButtons.OKCancel => DialogResult.Cancel,
            MessageBoxButtons.AbortRetryIgnore => DialogResult.Abort,
            MessageBoxButtons.YesNoCancel => DialogResult.Cancel,
            MessageBoxButtons.YesNo => DialogResult.No,
            MessageBoxButtons.RetryCancel => DialogResult.Cancel,
            _ => defaultResult
        };
    }

    /// <summary>The dialog button id that gives this result.</summary>
    public static int ToDialogButtonId(this DialogResult result, MessageBoxButtons buttons)
    {
        return buttons == MessageBoxButtons.OK ? (int)DialogResult.OK : (int)result;
    }

    /// <summary>
    ///     The message box's window and buttons through user32. Where user32 is absent (Mono off Windows)
    ///     the box is a managed form: it is found by caption among the open forms and its buttons by result.
    /// </summary>
    public static class Win32Api
    {
        private const int WM_COMMAND = 0x0111;
        private const string MessageBoxClass = "#32770";
        private static readonly bool Managed = Type.GetType("Mono.Runtime") != null;

        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr FindWindow(string? lpClassName, string lpWindowName);

        [DllImport("user32.dll")]
        private static extern IntPtr GetDlgItem(IntPtr hDlg, int nIDDlgItem);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetWindowText(IntPtr hWnd, StringBuilder lpString, int nMaxCount);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern bool SetDlgItemText(IntPtr hDlg, int nIDDlgItem, string lpString);

        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        public static IntPtr FindMessageBox(string caption)
        {
            if (Managed)
                return FindForm(caption)?.Handle ?? IntPtr.Zero;
            return FindWindow(MessageBoxClass, caption);
        }

        public static string? GetDlgButtonText(IntPtr hWnd, int dlgButtonId)
        {
            if (hWnd == IntPtr.Zero)
                return null;
            if (Managed)
                return OnButton(hWnd, dlgButtonId, b => b.Text);
            var hButton = GetDlgItem(hWnd, dlgButtonId);
            if (hButton == IntPtr.Zero)
                return null;
            var text = new StringBuilder(256);
            GetWindowText(hButton, text, text.Capacity);
            return text.ToString();
        }

        public static void SendCommandToDlgButton(IntPtr hWnd, int dlgButtonId)
        {
            if (hWnd == IntPtr.Zero)
                return;
            if (Managed)
                OnButton(hWnd, dlgButtonId, b => { b.PerformClick(); return (string?)null; });
            else
                SendMessage(hWnd, WM_COMMAND, (IntPtr)dlgButtonId, GetDlgItem(hWnd, dlgButtonId));
        }

        public static void SetDlgButtonText(IntPtr hWnd, int dlgButtonId, string text)
        {
            if (hWnd == IntPtr.Zero)
                return;
            if (Managed)
                OnButton(hWnd, dlgButtonId, b => b.Text = text);
            else
                SetDlgItemText(hWnd, dlgButtonId, text);
        }

        private static Form? FindForm(string caption)
        {
            try
            {
                foreach (Form form in Application.OpenForms)
                    if (form.IsHandleCreated && form.Text == caption)
                        return form;
            }
            catch (InvalidOperationException)
            {
                // the list changed while another thread opened or closed a form: the next tick looks again
            }
            return null;
        }

        // Runs action on the button whose result is the id, on the form's own thread.
        private static string? OnButton(IntPtr hWnd, int dlgButtonId, Func<Button, string?> action)
        {
            if (Control.FromHandle(hWnd) is not Form form || form.IsDisposed)
                return null;
            try
            {
                return (string?)form.Invoke(new Func<string?>(() =>
                {
                    // Mono's message box buttons carry no DialogResult: they are known by their caption
                    var label = ((DialogResult)dlgButtonId).ToString();
                    var buttons = form.Controls.OfType<Button>().ToList();
                    var button = buttons.FirstOrDefault(b => (int)b.DialogResult == dlgButtonId)
                                 ?? buttons.FirstOrDefault(b => b.Text.Replace("&", "").StartsWith(label, StringComparison.OrdinalIgnoreCase));
                    return button is null ? null : action(button);
                }));
            }
            catch (Exception ex) when (ex is ObjectDisposedException or InvalidOperationException)
            {
                return null; // the box closed meanwhile
            }
        }
    }
}

using System.Reflection;
using System.Runtime.InteropServices;

namespace NotifyMeWhen;

/// <summary>
/// net48 has no generated ApplicationConfiguration: this does what it does on newer WinForms -
/// system-aware high DPI (through user32 on Windows; net48 has no Application.SetHighDpiMode),
/// visual styles and GDI+ text rendering off by default.
/// </summary>
internal static class ApplicationConfiguration
{
    [DllImport("user32.dll")]
    private static extern bool SetProcessDPIAware();

    public static void Initialize()
    {
        if (Environment.OSVersion.Platform == PlatformID.Win32NT && !MonoDpi.OnMono)
            SetProcessDPIAware();
        // The forms are laid out for a 7x15 font. Mono's 8.25pt default scales them down until a 23-pixel
        // button has no room left for its text; Mono has no Application.SetDefaultFont, so its theme's
        // default font is set to 9pt, which keeps the designed heights.
        if (MonoDpi.OnMono)
        {
            var forms = typeof(Control).Assembly;
            var theme = forms.GetType("System.Windows.Forms.ThemeEngine").GetProperty("Current", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).GetValue(null);
            forms.GetType("System.Windows.Forms.Theme").GetField("default_font", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(theme, new Font(FontFamily.GenericSansSerif, 9F));
        }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}

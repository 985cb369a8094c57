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
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}

using System.Runtime.CompilerServices;

namespace NotifyMeWhen;

/// <summary>
/// Mono's WinForms lacks the per-monitor DPI members (LogicalToDeviceUnits, DeviceDpi,
/// GetVerticalScrollBarWidthForDpi). Under Mono one logical unit is one device unit at 96 dpi;
/// elsewhere the real member is called. Each real call sits in its own method, because a missing
/// member fails when the method calling it is compiled.
/// </summary>
internal static class MonoDpi
{
    public static readonly bool OnMono = Type.GetType("Mono.Runtime") != null;

    public static int LogicalToDeviceUnits(Control control, int value) =>
        OnMono ? value : RealLogicalToDeviceUnits(control, value);

    public static int DeviceDpi(Control control) => OnMono ? 96 : RealDeviceDpi(control);

    public static int VerticalScrollBarWidthForDpi(int dpi) =>
        OnMono ? SystemInformation.VerticalScrollBarWidth : RealVerticalScrollBarWidthForDpi(dpi);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static int RealLogicalToDeviceUnits(Control control, int value) => control.LogicalToDeviceUnits(value);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static int RealDeviceDpi(Control control) => control.DeviceDpi;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static int RealVerticalScrollBarWidthForDpi(int dpi) => SystemInformation.GetVerticalScrollBarWidthForDpi(dpi);
}

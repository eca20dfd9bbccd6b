// Stands in for Control.DeviceDpi (.NET Framework 4.7), which Mono's WinForms lacks: the screen's DPI, read
// without creating the control's handle. Call sites read this.Dpi() where they read DeviceDpi.
internal static class DeviceDpiShim
{
    public static int Dpi(this System.Windows.Forms.Control control)
    {
        using var screen = System.Drawing.Graphics.FromHwnd(System.IntPtr.Zero);
        return (int)screen.DpiX;
    }
}

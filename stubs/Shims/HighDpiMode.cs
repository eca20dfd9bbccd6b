// Stands in for Application.SetHighDpiMode and HighDpiMode (WinForms on .NET Core 3.0 and later), which net48 and
// Mono lack: there the DPI mode comes from the application manifest, so the call sets nothing and answers false.
namespace System.Windows.Forms
{
    internal enum HighDpiMode { DpiUnaware, SystemAware, PerMonitor, PerMonitorV2, DpiUnawareGdiScaled }
}

internal static class HighDpiModeShim
{
    extension(System.Windows.Forms.Application)
    {
        public static bool SetHighDpiMode(System.Windows.Forms.HighDpiMode mode) => false;
    }
}

/*
 * Sets Windows 11 window styling through DWM, namely rounded corners and a dark or light title
 * bar, and does nothing below build 22000.
 */
using System.Runtime.InteropServices;

namespace InvoiceGoReceiver;

internal static class Windows11Chrome
{
    private const int DwmWindowCornerPreference = 33;
    private const int DwmUseImmersiveDarkMode = 20;
    private const int Round = 2;

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);

    /// <summary>
    /// Applies the setting at once but returns silently if the window has no native handle yet.
    /// </summary>
    public static void SetDark(System.Windows.Window window, bool dark)
    {
        if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22000, 0))
        {
            return;
        }
        try
        {
            var hwnd = new System.Windows.Interop.WindowInteropHelper(window).Handle;
            if (hwnd == IntPtr.Zero)
            {
                return;
            }
            int value = dark ? 1 : 0;
            // The size 4 is the byte size of the int passed by reference; the returned result is
            // ignored.
            DwmSetWindowAttribute(hwnd, DwmUseImmersiveDarkMode, ref value, 4);
        }
        catch
        {
        }
    }

    public static void Apply(System.Windows.Window window)
    {
        if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22000, 0))
        {
            return;
        }
        // The calls are deferred to SourceInitialized, when the native handle first exists, and
        // the theme is read at that moment.
        window.SourceInitialized += (_, _) =>
        {
            try
            {
                var hwnd = new System.Windows.Interop.WindowInteropHelper(window).Handle;
                if (hwnd == IntPtr.Zero)
                {
                    return;
                }
                int round = Round;
                DwmSetWindowAttribute(hwnd, DwmWindowCornerPreference, ref round, 4);
                int dark = ThemeManager.IsDark ? 1 : 0;
                DwmSetWindowAttribute(hwnd, DwmUseImmersiveDarkMode, ref dark, 4);
            }
            catch
            {
            }
        };
    }
}

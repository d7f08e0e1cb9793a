/*
 * What net48, Polyfill and Mono's WinForms lack for this code, as C# 14 extension members:
 * Application.SetHighDpiMode and Control.DeviceDpi (read from the screen's Graphics, since Mono's
 * Control has no DeviceDpi).
 */
global using static VelmeVel.Installer.Compat;

namespace VelmeVel.Installer;

public enum HighDpiMode { DpiUnaware, SystemAware, PerMonitor, PerMonitorV2, DpiUnawareGdiScaled }

public static class Compat
{
    public static int DeviceDpi { get { using var g = Graphics.FromHwnd(IntPtr.Zero); return (int)Math.Round(g.DpiX); } }
    extension(Application)
    {
        public static bool SetHighDpiMode(HighDpiMode mode) => true;
    }
}

/*
 * What net48, Polyfill and Mono's WinForms lack for this code, as C# 14 extension members:
 * Environment.TickCount64 and ProcessPath (the exe, not mono), a case-insensitive string.Replace,
 * Application.SetHighDpiMode and Control.DeviceDpi (read from the screen's Graphics, since Mono's
 * Control has no DeviceDpi).
 */
global using static VelmeVel.Player.Compat;
using System.Text;

namespace VelmeVel.Player;

public enum HighDpiMode { DpiUnaware, SystemAware, PerMonitor, PerMonitorV2, DpiUnawareGdiScaled }

public static class Compat
{
    public static int DeviceDpi { get { using var g = Graphics.FromHwnd(IntPtr.Zero); return (int)Math.Round(g.DpiX); } }
    extension(Environment)
    {
        public static long TickCount64 => (long)(System.Diagnostics.Stopwatch.GetTimestamp() * 1000.0 / System.Diagnostics.Stopwatch.Frequency);
        // Polyfill's ProcessPath names mono under Mono; the program, as Windows names it, is the exe.
        public static string? ProcessPath => System.Reflection.Assembly.GetEntryAssembly()?.Location;
    }
    extension(Application)
    {
        public static bool SetHighDpiMode(HighDpiMode mode) => true;
    }
    extension(string text)
    {
        public string Replace(string oldValue, string newValue, StringComparison comparison)
        {
            if (oldValue.Length == 0) throw new ArgumentException("String cannot be of zero length.", nameof(oldValue));
            var result = new StringBuilder();
            int start = 0, found;
            while ((found = text.IndexOf(oldValue, start, comparison)) >= 0) { result.Append(text, start, found - start).Append(newValue); start = found + oldValue.Length; }
            return result.Append(text, start, text.Length - start).ToString();
        }
    }
}

/*
 * Enumerates the attached monitors into PhysicalScreen records with hashed identifiers, and shows
 * numbered full-screen overlays so an operator can tell the monitors apart. Detect builds each
 * record from WinForms screen bounds, the Win32 device interface ID and the effective DPI.
 * Identify calls Detect and opens one borderless topmost form per screen; a WinForms timer or
 * StopIdentify closes them. Identifiers that cannot be reproduced across runs get a per-process
 * session suffix, and Confirm can mark a specific identifier as stable for the rest of the
 * process.
 */
using System.Drawing;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace VelmeVel.Player;
public static class MonitorCatalog
{
    /// <summary>
    /// Auto-close timer for the current overlays; null whenever no identification is running.
    /// </summary>
    static System.Windows.Forms.Timer? overlayTimer;
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern bool EnumDisplayDevices(string name, uint number, ref DisplayDevice device, uint flags);
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct DisplayDevice { public int cb; [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName; [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceString; public int StateFlags; [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceID; [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceKey; }
    [DllImport("user32.dll")] static extern nint MonitorFromPoint(System.Drawing.Point point, uint flags);
    [DllImport("shcore.dll")] static extern int GetDpiForMonitor(nint monitor, int type, out uint x, out uint y);
    /// <summary>
    /// Identifiers accepted through Confirm, which Detect marks Stable. The set lives only in
    /// memory, so it is empty again after a restart.
    /// </summary>
    static readonly HashSet<string> confirmed = [];
    /// <summary>
    /// Eight hex characters chosen once per process and appended to identifiers that cannot be
    /// reproduced, so such an identifier is not expected to match one saved by an earlier run.
    /// </summary>
    static readonly string session = Guid.NewGuid().ToString("N")[..8];
    public static void Confirm(string id) => confirmed.Add(id);
    public static List<PhysicalScreen> Detect()
    {
        var screens = new List<PhysicalScreen>();
        foreach (var screen in System.Windows.Forms.Screen.AllScreens)
        {
            // cb must hold the struct size before the call, as the Win32 API requires.
            var device = new DisplayDevice { cb = Marshal.SizeOf<DisplayDevice>() };
            // Flag 1 asks for the device interface name in DeviceID. If the call fails or returns
            // an empty ID, the GDI device name is used and found stays false.
            var found = EnumDisplayDevices(screen.DeviceName, 0, ref device, 1) && !string.IsNullOrEmpty(device.DeviceID);
            var instance = found ? device.DeviceID : screen.DeviceName;
            // The id is the lowercase hex SHA-256 of that string, 64 characters, so the same
            // device string yields the same id in every run.
            var id = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(instance))).ToLowerInvariant();
            var scale = 100;
            try
            {
                // Asks about the monitor at a point one pixel inside the screen's top-left corner,
                // with type 0 requesting effective DPI. A DPI of 144 gives 144 × 100 / 96 = 150
                // percent; on zero or any exception the scale stays 100.
                _ = GetDpiForMonitor(MonitorFromPoint(new System.Drawing.Point(screen.Bounds.X + 1, screen.Bounds.Y + 1), 0), 0, out var dpiX, out _);
                if (dpiX > 0) scale = (int)Math.Round(dpiX * 100.0 / 96.0);
            }
            catch { }
            // DisplayIndex is taken from the digits of the GDI device name, so a name ending in
            // DISPLAY2 gives 2. A name with no digits falls back to the 1-based position in this
            // list.
            screens.Add(new(id, found ? device.DeviceString : screen.DeviceName, screen.Bounds.X, screen.Bounds.Y, screen.Bounds.Width, screen.Bounds.Height, scale, screen.Primary, found) { DisplayIndex = int.TryParse(new string([.. screen.DeviceName.Where(char.IsDigit)]), out var n) ? n : screens.Count + 1 });
        }
        // Hashes shared by more than one screen cannot tell those screens apart.
        var duplicates = screens.GroupBy(s => s.Id).Where(g => g.Count() > 1).Select(g => g.Key).ToHashSet();
        // Duplicates get their list position plus the session suffix and lose Stable, so a hash
        // found at positions 0 and 2 becomes hash_0_session and hash_2_session. Other non-stable
        // screens get only the session suffix. Finally, any id in confirmed is marked Stable,
        // which can match suffixed ids only within this process.
        return [.. screens.Select((s, i) => duplicates.Contains(s.Id) ? s with { Id = s.Id + "_" + i + "_" + session, Stable = false } : s.Stable ? s : s with { Id = s.Id + "_" + session }).Select(s => confirmed.Contains(s.Id) ? s with { Stable = true } : s)];
    }
    /// <summary>
    /// True from Identify until the timer fires or StopIdentify runs.
    /// </summary>
    public static bool Identifying => overlays.Count > 0;
    /// <summary>
    /// Stops the timer before closing the forms so a pending tick cannot re-enter; when nothing is
    /// shown it only clears the empty state.
    /// </summary>
    public static void StopIdentify()
    {
        overlayTimer?.Stop(); overlayTimer?.Dispose(); overlayTimer = null;
        foreach (var form in overlays) form.Close();
        overlays.Clear();
    }
    static readonly List<System.Windows.Forms.Form> overlays = [];
    /// <summary>
    /// Closes any earlier overlays first, so repeated calls never stack forms. names maps a screen
    /// id to a label, and the label falls back to the detected name.
    /// </summary>
    public static void Identify(Dictionary<string, string>? names = null, int seconds = 30, string computer = "")
    {
        StopIdentify();
        foreach (var screen in Detect())
        {
            var form = new System.Windows.Forms.Form
            {
                FormBorderStyle = System.Windows.Forms.FormBorderStyle.None,
                StartPosition = System.Windows.Forms.FormStartPosition.Manual,
                Bounds = screen.Bounds,
                TopMost = true,
                ShowInTaskbar = false,
                BackColor = Color.Black
            };
            form.Controls.Add(new System.Windows.Forms.Label
            {
                Dock = System.Windows.Forms.DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = Color.White,
                Font = new("Segoe UI", 40, FontStyle.Bold),
                Text = $"Screen {screen.DisplayIndex}\n{computer}\n{names?.GetValueOrDefault(screen.Id) ?? screen.Name}\n{screen.Width} × {screen.Height}"
            });
            overlays.Add(form);
            form.Show();
        }
        // seconds is clamped to 5..120, so 2 gives 5000 ms and the default 30 gives 30000 ms. A
        // WinForms timer ticks on the UI message loop, so the auto-close runs there.
        overlayTimer = new() { Interval = Math.Clamp(seconds, 5, 120) * 1000 };
        overlayTimer.Tick += (_, _) => StopIdentify();
        overlayTimer.Start();
    }
}

/*
 * Runs two self-tests inside a hidden Windows Forms message loop and writes their PASS/FAIL lines
 * to text files beside the executable. The reliability test points a real player engine at a
 * loopback HTTP server it controls, then walks it through a fixed sequence: startup, remote
 * revisions, a stale revision, server errors, loss of the server, an engine restart, killed
 * renderer processes, and setup-window visibility. Each step depends on the cached state left by
 * the previous one, so the order matters. The dialog test checks that the exit prompt stays above
 * player windows and that PlayerDialogScope puts their topmost flags back afterwards.
 */
using System.Net;
using System.Diagnostics;
using System.Drawing;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace VelmeVel.Player;
public static class NativeReliabilityTest
{
    public static int Run()
    {
        // A fresh temporary store root for each run keeps the saved state and cache that later
        // steps rely on apart from any real installation.
        LocalStore.TestRoot = Path.Combine(Path.GetTempPath(), "VelmeVel-native-reliability-" + Guid.NewGuid().ToString("N"));
        LocalStore.HeadlessTest = true;
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
        Application.EnableVisualStyles();
        // Stays 1 unless every step completes, so any thrown exception makes Run report failure.
        int result = 1;
        // The steps run from this invisible, off-screen form's Shown handler so that they have a
        // live message loop, and closing the form in the finally block is what lets
        // Application.Run return the result.
        using var host = new Form { Opacity = 0, ShowInTaskbar = false, StartPosition = FormStartPosition.Manual, Location = new Point(-20000, -20000) };
        host.Shown += async (_, _) =>
        {
            PlayerEngine? engine = null;
            using var listener = new HttpListener();
            var checks = new List<string>();
            try
            {
                // fail, revision and layout are captured by the server loop, so changing them here
                // changes what the next request is answered with; lastSync keeps the body of the
                // most recent sync request.
                bool fail = false; int revision = 1; var lastSync = default(JsonElement);
                async Task ReadyAsync()
                {
                    // Waits up to 40 seconds, checking every 100 ms, and throws if no window
                    // becomes ready in that time.
                    var end = DateTime.UtcNow.AddSeconds(40);
                    while (DateTime.UtcNow < end) { if (engine!.HasReadyWindows) return; await Task.Delay(100); }
                    throw new Exception("No ready signage window");
                }
                // Binding to port 0 lets the OS choose a free loopback port, which is then
                // released and reused for the HttpListener.
                var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start();
                int port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
                string origin = "http://127.0.0.1:" + port;
                var screen = MonitorCatalog.Detect().First();
                // An unstable monitor is confirmed and detected again so that the assignment uses
                // an id the catalog treats as stable.
                if (!screen.Stable) { MonitorCatalog.Confirm(screen.Id); screen = MonitorCatalog.Detect().First(); }
                var layout = new Layout { KeepScreensAwake = false, Startup = false, Assignments = new() {
                    new Assignment { Id = "test-screen", DisplayId = "test", Mode = "window", ScreenIds = new() { screen.Id },
                        Geometry = new Geometry { Width = 640, Height = 360 } } } };
                long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                // The plan is valid from 10 seconds ago to one hour ahead (3600000 ms), so it is
                // already current and stays valid for the whole run, including while the server is
                // down.
                var plan = JsonSerializer.SerializeToElement(new {
                    display = new { orientation = "test", paired = true },
                    template = new { background = "#153f70", accent = "#ffb52e", radius = 32 },
                    validFrom = now - 10000, validUntil = now + 3600000, playlist = Array.Empty<object>(), schedules = Array.Empty<object>(),
                    media = new[] { new {
                        id = "recovery-text", type = "text", name = "Recovery test", title = "Cached signage", subtitle = "Offline recovery", body = "",
                        orientation = "sports-broadcast", fitMode = "direct", compatibleOrientations = new[] { "test" }, durationSeconds = 5, expires = new { mode = "always" } } }
                });
                listener.Prefixes.Add(origin + "/");
                listener.Start();
                _ = Task.Run(async () =>
                {
                    while (listener.IsListening)
                    {
                        // Stopping or closing the listener makes GetContextAsync throw, which ends
                        // this loop.
                        HttpListenerContext? context; try { context = await listener.GetContextAsync(); } catch { break; }
                        try
                        {
                            // While fail is set, every request gets 503 with an empty JSON body;
                            // the finally block still closes the response after continue.
                            if (fail) { context.Response.StatusCode = 503; await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes("{}")); continue; }
                            string path = context.Request.Url!.AbsolutePath;
                            if (path.EndsWith("/sync"))
                            {
                                using var reader = new StreamReader(context.Request.InputStream);
                                lastSync = JsonDocument.Parse(await reader.ReadToEndAsync()).RootElement.Clone();
                            }
                            // Sync replies carry the current layout and revision, plan requests
                            // get the fixed plan, and anything else gets an empty object.
                            string payload = path.EndsWith("/sync")
                                ? Json.Write(new { layout, configRevision = revision, serverTime = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() })
                                : path.Contains("/plan/") ? plan.GetRawText() : "{}";
                            await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(payload));
                        }
                        finally { context.Response.Close(); }
                    }
                });
                var saved = new SavedState { Origin = origin, Secret = "isolated-test-secret", Config = layout };
                LocalStore.Save(saved);
                engine = new PlayerEngine(saved);
                await engine.Start();
                await ReadyAsync();
                checks.Add("PASS real engine and renderer startup with loopback API");
                // lastSync is the body of the latest sync request, so the second poll is the one
                // that reports the revision the first poll applied.
                await engine.PollNow(); await engine.PollNow();
                var ack = lastSync.GetProperty("appliedRevision").GetInt32();
                if (ack != revision) throw new Exception("Initial configuration not acknowledged");
                foreach (string mode in new[] { "borderless", "window", "fullscreen", "window" })
                {
                    // Serializing and reading back the layout builds a new object, so these
                    // changes do not alter the instance already held by the saved state through
                    // Config.
                    layout = Json.Read<Layout>(Json.Write(layout)); layout.Assignments[0].Mode = mode;
                    layout.Assignments[0].Geometry = new Geometry { X = 20, Y = 20, Width = 700, Height = 400 };
                    // The revision goes from 2 to 5 over the four modes. Each pass polls to apply,
                    // waits for a ready window, then polls again so that the acknowledgement can
                    // be checked.
                    revision++; await engine.PollNow(); await ReadyAsync(); await engine.PollNow();
                    if (saved.Revision != revision || lastSync.GetProperty("appliedRevision").GetInt32() != revision ||
                        Application.OpenForms.OfType<PlayerWindow>().Single().Assignment.Mode != mode) throw new Exception("Successive remote mode change not applied and acknowledged");
                }
                checks.Add("PASS four successive remote revisions apply window, borderless and fullscreen changes with real acknowledgements");
                // Serves revision 4 after 5 has been applied; saved state must stay at 5. The next
                // step serves 5 again for the later steps.
                --revision; await engine.PollNow();
                if (saved.Revision == revision) throw new Exception("Old revision overwrote saved state");
                ++revision; await engine.PollNow();
                checks.Add("PASS stale server revision cannot overwrite saved settings");
                fail = true; await engine.PollNow();
                if (!engine.HasReadyWindows || saved.Secret == "") throw new Exception("API failure interrupted playback or pairing");
                checks.Add("PASS HTTP 503 retains playback and pairing");
                fail = false; await engine.PollNow();
                if (Diagnostics.NetworkStatus != "Connected" || !engine.HasReadyWindows) throw new Exception("Server recovery failed");
                checks.Add("PASS restored server reconnects without losing playback");
                // With the listener stopped, polls fail to connect rather than getting an HTTP
                // error, so playback has to come only from cached data.
                listener.Stop(); await engine.PollNow();
                if (!engine.HasReadyWindows) throw new Exception("Offline playback stopped");
                checks.Add("PASS unavailable network endpoint retains cached playback");
                // The new engine is built only from what LocalStore persisted, and the server is
                // still unreachable.
                engine.Dispose(); engine = new PlayerEngine(LocalStore.Load()); await engine.Start(); await ReadyAsync();
                checks.Add("PASS engine restart restores cached signage with server unavailable");
                var before = Application.OpenForms.OfType<PlayerWindow>().Single();
                // Only renderer processes of the WebView2 environment are killed, and at least one
                // must exist for the crash step to mean anything.
                var processes = before.View.CoreWebView2!.Environment.GetProcessInfos().Where(p => p.Kind == CoreWebView2ProcessKind.Renderer).ToArray();
                if (processes.Length == 0) throw new Exception("No isolated renderer process found");
                // The case of interest is a sudden renderer process termination.
                foreach (var process in processes)
                    using (var p = Process.GetProcessById(process.ProcessId)) p.Kill();
                // Polls every 250 ms for up to 65 seconds for a loaded player window other than
                // the one whose renderer was killed; the check after the loop catches a timeout.
                var deadline = DateTime.UtcNow.AddSeconds(65);
                while (DateTime.UtcNow < deadline)
                {
                    await Task.Delay(250);
                    var replacement = Application.OpenForms.OfType<PlayerWindow>().FirstOrDefault(w => w != before && w.Loaded);
                    if (replacement != null) break;
                }
                if (!Application.OpenForms.OfType<PlayerWindow>().Any(w => w != before && w.Loaded))
                    throw new Exception("Renderer recovery failed offline");
                checks.Add("PASS actual renderer process crash recreates browser window offline");
                engine.Dispose(); engine = null;
                // First startup must conceal the manager until playback is ready.
                // After that, an explicit invocation of the same command is visible immediately.
                using (var first = new ManagerForm(true) { StartPosition = FormStartPosition.Manual, Location = new Point(-20000, -20000) })
                {
                    // ManagerForm(true) must start hidden and off the taskbar, and the wait below
                    // then expects a loaded player window, so showing it has to start playback
                    // from the cached store.
                    if (first.Opacity != 0 || first.ShowInTaskbar) throw new Exception("Configured startup exposes setup before playback");
                    checks.Add("PASS configured startup conceals setup before playback is ready");
                    first.Show();
                    var hideDeadline = DateTime.UtcNow.AddSeconds(60);
                    while (first.Visible && DateTime.UtcNow < hideDeadline) await Task.Delay(100);
                    if (first.Visible || !Application.OpenForms.OfType<PlayerWindow>().Any(w => w.Loaded))
                        throw new Exception("Background startup did not dismiss setup after offline playback became ready");
                    checks.Add("PASS background startup dismisses setup after cached playback is ready");
                    // After an explicit OpenSetup the form must still be visible and in the
                    // taskbar 1.5 seconds later, not hidden again by the readiness logic.
                    first.OpenSetup(); await Task.Delay(1500);
                    if (!first.Visible || first.Opacity != 1 || !first.ShowInTaskbar)
                        throw new Exception("Explicit screen setup was hidden automatically");
                    checks.Add("PASS explicitly reopened setup remains visible");
                    first.CloseTest();
                }
                // Test automatic and explicit invocations in an otherwise empty
                // isolated store.
                var originalSaved = LocalStore.Load(); LocalStore.Save(new SavedState());
                using (var automatic = new ManagerForm(true)) { if (automatic.Opacity != 0 || automatic.ShowInTaskbar) throw new Exception("Unconfigured automatic startup exposes setup"); automatic.CloseTest(); }
                using (var installation = new ManagerForm(false)) { if (installation.Opacity != 1 || !installation.ShowInTaskbar) throw new Exception("Explicit installation setup is concealed"); installation.CloseTest(); }
                LocalStore.Save(originalSaved);
                checks.Add("PASS unconfigured automatic startup stays quiet and explicit installation setup is visible");
                result = 0;
            }
            catch (Exception exception) { checks.Add("FAIL " + exception); }
            finally
            {
                // Always runs, so the result file is written and the host closes whether the
                // sequence passed or threw.
                engine?.Dispose(); listener.Close();
                File.WriteAllLines(Path.Combine(AppContext.BaseDirectory, "native-reliability-result.txt"), checks);
                host.Close();
            }
        };
        Application.Run(host);
        return result;
    }
}

/// <summary>
/// Counts nested dialog scopes. Only the outermost one records each player window's TopMost flag
/// and clears it, and only its Dispose restores the flags. For example, depth 0 to 1 captures and
/// clears, 1 to 2 does nothing, 2 to 1 does nothing, and 1 to 0 restores.
/// </summary>
internal sealed class PlayerDialogScope : IDisposable
{
    private static int depth;
    private static Dictionary<PlayerWindow, bool>? previous;
    public static bool Active => depth > 0;
    public PlayerDialogScope()
    {
        if (depth++ != 0) return;
        previous = Application.OpenForms.OfType<PlayerWindow>().ToDictionary(w => w, w => w.TopMost);
        foreach (var window in previous.Keys) window.TopMost = false;
    }
    public void Dispose()
    {
        if (--depth != 0) return;
        // Windows opened during the scope are not in previous and get their assignment's
        // AlwaysOnTop. The array copy keeps the loop independent of the open-forms collection.
        foreach (var window in Application.OpenForms.OfType<PlayerWindow>().ToArray())
            if (!window.IsDisposed) window.TopMost = previous?.GetValueOrDefault(window, window.Assignment.AlwaysOnTop) ?? window.Assignment.AlwaysOnTop;
        previous = null;
    }
}

internal static class PlayerDialogs
{
    /// <summary>
    /// Shows a modal exit prompt while a PlayerDialogScope keeps player windows from being topmost.
    /// It returns Yes only when the exit button is pressed.
    /// </summary>
    public static DialogResult ConfirmExit(IWin32Window owner)
    {
        using var _ = new PlayerDialogScope();
        using var prompt = new Form { Name = "exit-confirmation", Text = "Exit ZalvaLix", FormBorderStyle = FormBorderStyle.FixedDialog, MinimizeBox = false, MaximizeBox = false,
            ShowInTaskbar = false, TopMost = true, StartPosition = FormStartPosition.Manual, AutoScaleMode = AutoScaleMode.Dpi, ClientSize = new Size(460, 180), BackColor = Color.White, Font = new Font("Segoe UI", 11) };
        prompt.Controls.Add(new Label { Text = "Close signage on this computer?\n\nChoose Cancel to keep all displays running.", AutoSize = false, Location = new Point(24, 22), Size = new Size(412, 80) });
        var yes = new Button { Name = "confirm-exit", Text = "Exit player", DialogResult = DialogResult.Yes, Location = new Point(170, 122), Size = new Size(125, 38) };
        var cancel = new Button { Name = "cancel-exit", Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(310, 122), Size = new Size(125, 38) };
        // Cancel is both the accept and the cancel button, so Enter and Escape both keep the
        // player running.
        prompt.Controls.Add(yes); prompt.Controls.Add(cancel); prompt.AcceptButton = cancel; prompt.CancelButton = cancel;
        // TopMost remains the native foreground mechanism; centre the prompt
        // on the monitor under the cursor.
        prompt.Shown += (_, _) =>
        {
            // Centres within the working area; with a 1920×1040 area and a 480-pixel-wide prompt,
            // the left edge is (1920 − 480) / 2 = 720.
            var work = Screen.FromPoint(Cursor.Position).WorkingArea;
            prompt.Location = LocalStore.HeadlessTest
                ? new Point(-20000, -20000) : new Point(work.Left + (work.Width - prompt.Width) / 2, work.Top + (work.Height - prompt.Height) / 2);
            prompt.BringToFront(); prompt.Activate(); cancel.Focus(); };
        if (LocalStore.HeadlessTest) prompt.Opacity = 0;
        return prompt.ShowDialog(owner);
    }
}

/// <summary>
/// Opens one topmost and one normal player window. For each scripted answer it inspects the live
/// exit prompt from a timer, answers it, and then checks that the window flags were restored.
/// </summary>
internal static class PlayerDialogTests
{
    [DllImport("user32.dll", EntryPoint = "GetWindowLongW")] private static extern int GetWindowLong(nint window, int index);
    public static int Run()
    {
        LocalStore.HeadlessTest = true;
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2); Application.EnableVisualStyles();
        var lines = new List<string>();
        try
        {
            using var owner = new Form { Opacity = 0, ShowInTaskbar = false, StartPosition = FormStartPosition.Manual, Location = new Point(-20000, -20000) };
            owner.Show();
            // Only the first PlayerWindow uses an assignment that lists this screen. The other two
            // pass the screen directly with an assignment that has no screen ids.
            var screen = new PhysicalScreen("dialog-monitor", "Test", 0, 0, 1920, 1080, 100, true, true);
            var assignment = new Assignment { Id = "topmost", AlwaysOnTop = true, ScreenIds = new() { screen.Id } };
            using var player = new PlayerWindow(assignment, screen, "test", new Rectangle(0, 0, 800, 450)) { Opacity = 0 };
            player.Show();
            using var normal = new PlayerWindow(new() { Id = "normal", AlwaysOnTop = false }, screen, "test", new Rectangle(0, 0, 800, 450)) { Opacity = 0 };
            normal.Show();
            foreach (var answer in new[] { DialogResult.Cancel, DialogResult.Yes, DialogResult.Cancel })
            {
                Exception? failure = null; PlayerWindow? arriving = null;
                using var timer = new System.Windows.Forms.Timer { Interval = 100 };
                // The modal loop of ShowDialog keeps pumping messages, so this timer runs while
                // the prompt is open. It stops as soon as it finds the prompt by name, so each
                // prompt is handled once.
                timer.Tick += (_, _) =>
                {
                    var prompt = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Name == "exit-confirmation");
                    if (prompt == null) return; timer.Stop();
                    try
                    {
                        // Checks the prompt's native extended window style as well as the managed
                        // TopMost property.
                        if (!prompt.TopMost || (GetWindowLong(prompt.Handle, -20) & 8) == 0)
                            throw new Exception("Exit confirmation is not a native topmost window");
                        if (player.TopMost || normal.TopMost || !player.Visible)
                            throw new Exception("Playback was hidden or remains above confirmation");
                        // A window with AlwaysOnTop opened while the prompt is up must not become
                        // topmost until the scope ends.
                        arriving = new PlayerWindow(new() { Id = "arriving", AlwaysOnTop = true }, screen, "test", new Rectangle(0, 0, 800, 450)) { Opacity = 0 };
                        arriving.Show();
                        if (arriving.TopMost) throw new Exception("A new playback window covered the active prompt");
                        if (answer == DialogResult.Cancel) ((Button)prompt.CancelButton!).PerformClick();
                        else ((Button)prompt.Controls["confirm-exit"]!).PerformClick();
                    }
                    catch (Exception exception) { failure = exception; prompt.DialogResult = DialogResult.Cancel; prompt.Close(); }
                };
                timer.Start(); var result = PlayerDialogs.ConfirmExit(owner);
                if (failure != null) throw failure;
                // After the prompt, player must be topmost again, normal must stay non-topmost,
                // and arriving must pick up its AlwaysOnTop. The null-conditional check also fails
                // if arriving was never created.
                if (result != answer || !player.TopMost || normal.TopMost || !player.Visible || arriving?.TopMost != true || PlayerDialogScope.Active)
                    throw new Exception("Prompt answer or playback restoration failed");
                arriving.Shutdown(); arriving.Dispose();
                lines.Add("PASS native foreground confirmation, " + answer + ", preserved visibility and restored old/new window topmost settings");
            }
            // The scope is left by an exception, so its Dispose still runs and must put player
            // back to topmost.
            try { using (new PlayerDialogScope()) throw new IOException("test"); } catch (IOException) { }
            if (!player.TopMost || PlayerDialogScope.Active) throw new Exception("Exception did not restore window state");
            lines.Add("PASS exception-safe restoration");
            player.Shutdown(); normal.Shutdown(); owner.Close();
            File.WriteAllLines(Path.Combine(AppContext.BaseDirectory, "dialog-test-result.txt"), lines); return 0;
        }
        catch (Exception exception) { File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "dialog-test-result.txt"), exception.ToString()); return 1; }
    }
}

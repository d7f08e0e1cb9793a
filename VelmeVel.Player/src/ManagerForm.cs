/*
 * Hosts the player's setup window and tray icon: a WebView2 page served from the bundled shell
 * folder talks to PlayerEngine through JSON messages, and each reply or engine change is posted
 * back as a state snapshot. A background start keeps the form shown but invisible, and a 500 ms
 * timer hides it once playback has visible windows. Initialize checks for the WebView2 runtime,
 * installing the bundled one if it is missing, then starts the engine, locks down the browser and
 * navigates. Closing only hides the form until one of the quit paths sets quitting and disposes
 * the engine. SportsClockProbe supplies a page script and parses its "m:ss" clock text.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
namespace VelmeVel.Player;
public sealed class ManagerForm : Form
{
    /// <summary>
    /// The saved state is loaded once and shared with the engine, so pairing done by the engine is
    /// seen here through the same object.
    /// </summary>
    readonly SavedState saved = LocalStore.Load(); readonly PlayerEngine engine; readonly WebView2 view = new() { Dock = DockStyle.Fill };
    readonly NotifyIcon tray; readonly System.Windows.Forms.Timer startupCheck = new() { Interval = 500 };
    /// <summary>
    /// Returning quietStartup keeps a background start from taking focus from whatever the user is
    /// doing.
    /// </summary>
    bool startupPending; bool quietStartup; protected override bool ShowWithoutActivation => quietStartup;
    protected override void WndProc(ref Message m)
    {
        // Messages that PowerProtection.Suppress flags are answered with a zero result and never
        // reach the base handler.
        if (PowerProtection.Suppress(m.Msg, m.WParam))
        {
            m.Result = IntPtr.Zero;
            return;
        }
        base.WndProc(ref m);
    }
    /// <summary>
    /// ready becomes true only after the setup page loads and gates pushed state; actionBusy lets
    /// one page action run at a time.
    /// </summary>
    bool quitting, ready, actionBusy; JsonElement? setup; string defaultOrigin = "";
    public ManagerForm(bool background)
    {
        startupPending = background;
        quietStartup = background;
        if (quietStartup)
        {
            // Zero opacity and no taskbar button keep the form invisible while still letting Show
            // run, so Shown fires and Initialize starts.
            Opacity = 0;
            ShowInTaskbar = false;
        }
        startupCheck.Tick += (_, _) => CheckStartupPlayback();
        Text = "VelmeVel · Player";
        Width = Math.Min(1080, Screen.PrimaryScreen!.WorkingArea.Width);
        Height = Math.Min(780, Screen.PrimaryScreen.WorkingArea.Height);
        MinimumSize = new(600, 480);
        StartPosition = FormStartPosition.CenterScreen;
        Controls.Add(view);
        // The loading label is added after the browser and brought to front, covering it until
        // navigation succeeds.
        Controls.Add(loading);
        loading.BringToFront();
        engine = new(saved);
        string settings = Path.Combine(AppContext.BaseDirectory, "player-settings.json");
        // A missing file, bad JSON or missing organisationUrl leaves defaultOrigin empty.
        if (File.Exists(settings)) try { defaultOrigin = JsonDocument.Parse(File.ReadAllText(settings)).RootElement.GetProperty("organisationUrl").GetString() ?? ""; } catch { }
        finished = saved.Config.Assignments.Count > 0 && saved.Secret != "";
        tray = new NotifyIcon { Icon = SystemIcons.Application, Text = "ZalvaLix", Visible = true };
        ContextMenuStrip menu = new();
        menu.Items.Add("Player status", null, (_, _) => Program.OpenManager?.Invoke());
        menu.Items.Add("Manage screens online", null, (_, _) => { try { OpenWebsite(); } catch (Exception e) { MessageBox.Show(this, e.Message, "Manage screens online"); } });
        menu.Items.Add("Export diagnostics", null, (_, _) => ExportDiagnostics());
        menu.Items.Add("Exit player", null, (_, _) => QuitWithConfirmation());
        tray.ContextMenuStrip = menu; tray.DoubleClick += (_, _) => Program.OpenManager?.Invoke();
        // Closing by the title bar or Alt+F4 only hides the form unless a quit path set quitting
        // first.
        FormClosing += (_, e) => { if (!quitting) { e.Cancel = true; Hide(); } };
        // Engine changes before the page loads are dropped; the page receives state with its first
        // action reply.
        engine.Changed = () => { if (ready) Send(new { type = "state", payload = State() }); };
        Shown += async (_, _) =>
        {
            Rectangle area = Screen.FromControl(this).WorkingArea;
            // Sizes scale from 96 DPI: at 144 DPI, 1080 and 780 become 1620 and 1170, then are
            // clamped to the working area.
            Size = new(Math.Min((int)(1080 * DeviceDpi / 96.0), area.Width), Math.Min((int)(780 * DeviceDpi / 96.0), area.Height));
            if (LocalStore.TestRoot is null) CenterToScreen();
            startupCheck.Start();
            await Initialize();
        };
    }
    bool finished;
    readonly Label loading = new()
    {
        Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter,
        Text = "VelmeVel\n\nGetting your player ready…",
        Font = new("Segoe UI", 22), ForeColor = Color.White, BackColor = Color.FromArgb(21, 63, 53)
    };
    async Task Initialize()
    {
        try
        {
            Diagnostics.Log("setup-initialize");
            loading.Text = "VelmeVel\n\nChecking your display engine…";
            string? browserVersion;
            try
            {
                // With no runtime present this throws, and the catch runs the bundled bootstrapper
                // silently, waiting with no time limit; a non-zero exit aborts setup.
                browserVersion = CoreWebView2Environment.GetAvailableBrowserVersionString();
                Diagnostics.Log("webview-runtime", browserVersion);
            }
            catch (WebView2RuntimeNotFoundException)
            {
                loading.Text = "VelmeVel\n\nInstalling the Microsoft display engine…\nThis may take a minute.";
                string installer = Path.Combine(AppContext.BaseDirectory, "MicrosoftEdgeWebview2Setup.exe");
                ProcessStartInfo info = new(installer, "/silent /install") { UseShellExecute = false, CreateNoWindow = true };
                using Process install = Process.Start(info) ?? throw new("Could not start display-engine installation");
                await install.WaitForExitAsync();
                if (install.ExitCode != 0) throw new("The display engine could not be installed. Check the internet connection, then reopen the Player.");
                browserVersion = CoreWebView2Environment.GetAvailableBrowserVersionString();
            }
            await engine.Start();
            // The browser profile lives in its own folder under LocalStore.Root.
            CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(LocalStore.Root, "setup-browser"));
            await view.EnsureCoreWebView2Async(env);
            CoreWebView2 webview = view.CoreWebView2;
            webview.Settings.AreDevToolsEnabled = false;
            webview.Settings.AreDefaultContextMenusEnabled = false;
            webview.Settings.IsStatusBarEnabled = false;
            webview.Settings.AreBrowserAcceleratorKeysEnabled = false;
            // Only this virtual host may load: other navigations are cancelled, new windows are
            // swallowed and every permission request is denied.
            webview.SetVirtualHostNameToFolderMapping("setup.velmevel.local", Path.Combine(AppContext.BaseDirectory, "shell"), CoreWebView2HostResourceAccessKind.DenyCors);
            webview.NavigationStarting += (_, e) =>
            {
                if (!e.Uri.StartsWith("https://setup.velmevel.local/", StringComparison.Ordinal)) e.Cancel = true;
            };
            webview.NewWindowRequested += (_, e) => e.Handled = true;
            webview.PermissionRequested += (_, e) => e.State = CoreWebView2PermissionState.Deny;
            webview.WebMessageReceived += async (_, e) =>
            {
                // Messages from any other page address are ignored.
                if (e.Source != "https://setup.velmevel.local/windows-setup.html") return;
                try
                {
                    // Clone gives an element independent of the parsed document.
                    JsonElement m = JsonDocument.Parse(e.WebMessageAsJson).RootElement.Clone();
                    await HandleAction(m);
                }
                catch (Exception exception) { loading.Text = exception.Message; }
            };
            webview.NavigationCompleted += (_, e) =>
            {
                if (e.IsSuccess) { loading.Visible = false; ready = true; }
                else loading.Text = "The setup page could not open. Please reinstall the complete Player package.";
            };
            webview.Navigate("https://setup.velmevel.local/windows-setup.html");
            // Checks once immediately instead of waiting for the first timer tick.
            CheckStartupPlayback();
        }
        catch (Exception e)
        {
            Diagnostics.Log("setup-failed", "", e);
            // A foreground start shows the error in the form; a background start stays hidden and
            // warns through a tray balloon.
            if (!quietStartup) Show();
            else tray.ShowBalloonTip(10000, "ZalvaLix", "Playback needs attention. Use Player status from the tray icon.", ToolTipIcon.Warning);
            loading.Visible = true;
            loading.Text = "VelmeVel\n\nSetup needs attention\n\n" + e.Message;
            Button retry = new()
            {
                Text = "Try again", Dock = DockStyle.Bottom, Height = 48,
                BackColor = Color.White
            };
            // The retry button removes itself and restarts the startup timer before running
            // Initialize again.
            retry.Click += async (_, _) => { Controls.Remove(retry); retry.Dispose(); startupCheck.Start(); await Initialize(); };
            Controls.Add(retry);
            retry.BringToFront();
        }
    }
    internal void OpenSetup()
    {
        // Leaving quiet mode for good stops the timer so the form is not hidden again once
        // playback begins.
        quietStartup = false;
        startupPending = false;
        startupCheck.Stop();
        Opacity = 1;
        ShowInTaskbar = true;
        Show();
        WindowState = FormWindowState.Normal;
        Activate();
    }
    void CheckStartupPlayback()
    {
        if (!startupPending) return;
        // A visible Control Panel is user navigation, not a pairing failure.
        // Keep watching until the background app is genuinely playing, then
        // return it to the quiet tray state after login.
        if (saved.Secret != "" && saved.Config.Assignments.Count > 0 && engine.HasVisibleWindows)
        {
            startupPending = false;
            startupCheck.Stop();
            Hide();
        }
    }
    /// <summary>
    /// playback is "Playing" when windows are visible, otherwise "Pairing required" with an empty
    /// secret, otherwise waiting; testPassed also needs a non-empty TestId.
    /// </summary>
    object State() => new { engine.Ready, windows = engine.HasReadyWindows, paired = saved.Secret != "", origin = saved.Origin != "" ? saved.Origin : defaultOrigin, name = saved.Name, build = Environment.Is64BitProcess ? "64-bit" : "32-bit", catalog = MonitorCatalog.Detect(), startup = Startup.Enabled, message = engine.Message, status = engine.WindowStatus(), power = engine.PowerStatus, audio = engine.AudioOutputs, setup, testPassed = engine.TestOk && engine.TestId != "", finished, assignments = saved.Config.Assignments.Count, recovery = LocalStore.RecoveryStatus, playback = engine.HasVisibleWindows ? "Playing" : saved.Secret == "" ? "Pairing required" : "Waiting for screens or content", lastSync = Diagnostics.LastSync, network = Diagnostics.NetworkStatus };
    void OpenWebsite()
    {
        string origin = saved.Origin != "" ? saved.Origin : defaultOrigin;
        // The origin must be an absolute https address without user info before the page query is
        // appended.
        if (!Uri.TryCreate(origin, UriKind.Absolute, out Uri? uri) || uri.Scheme != "https" || uri.UserInfo != "") throw new("The organisation website is unavailable.");
        Process.Start(new ProcessStartInfo(origin + "/?page=windows-players") { UseShellExecute = true });
    }
    /// <summary>
    /// Sending does nothing after disposal or before the browser core exists.
    /// </summary>
    void Send(object value) { if (!IsDisposed && view.CoreWebView2 is not null) view.CoreWebView2.PostWebMessageAsJson(Json.Write(value)); }
    async Task RefreshSetup()
    {
        await engine.PollNow();
        // Without a secret, setup keeps its previous value.
        if (saved.Secret != "") setup = await engine.Setup();
    }
    async Task HandleAction(JsonElement message)
    {
        // A message without a numeric id throws here, before actionBusy is set, so the error lands
        // on the loading label with no reply.
        int id = message.GetProperty("id").GetInt32();
        if (actionBusy) { Send(new { id, message = "A setup step is already running. Please wait." }); return; }
        actionBusy = true;
        try
        {
            switch (message.GetProperty("action").GetString())
            {
                case "hello": break;
                case "diagnostics": ExportDiagnostics(); break;
                // Pairing creates a device and retrieves assigned screens. Success
                // alone does not mean playback began, so keep setup open for visible feedback.
                case "pair":
                    await engine.Pair(message.GetProperty("origin").GetString()!, message.GetProperty("code").GetString()!);
                    // finished is cleared during pairing and recomputed from the refreshed secret
                    // and assignments.
                    finished = false;
                    await RefreshSetup();
                    finished = saved.Secret != "" && saved.Config.Assignments.Count > 0;
                    break;
                case "refresh": await RefreshSetup(); break;
                case "admin": OpenWebsite(); break;
                case "finish": Hide(); break;
                case "exit": QuitWithConfirmation(); break;
                default: throw new("Unsupported setup action.");
            }
            // Success replies carry the id and a fresh state; failures carry the id and the error
            // message only.
            if (!IsDisposed) Send(new { id, payload = State() });
        }
        catch (Exception e) { Send(new { id, message = e.Message }); }
        finally { actionBusy = false; }
    }
    internal async Task CaptureTest()
    {
        // One 40-second deadline covers both the page load wait and the content check.
        DateTime deadline = DateTime.UtcNow.AddSeconds(40);
        while (!ready && DateTime.UtcNow < deadline) await Task.Delay(100);
        if (!ready) throw new("Native setup page did not load");
        bool loaded = false;
        while (DateTime.UtcNow < deadline)
        {
            // ExecuteScriptAsync returns the result as JSON, so a true boolean arrives as the text
            // "true".
            loaded = await view.CoreWebView2.ExecuteScriptAsync("document.querySelector('#content').textContent.includes('ZalvaLix')") == "true";
            if (loaded) break;
            await Task.Delay(100);
        }
        if (!loaded) throw new("Native setup bridge did not answer the initial checks");
        using FileStream image = File.Create(Path.Combine(AppContext.BaseDirectory, "wizard-test.png"));
        await view.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, image);
    }
    internal void StopForUpdate()
    {
        // quitting is set before Close so FormClosing lets the form close instead of hiding it;
        // the marker text records an installer stop.
        quitting = true;
        File.WriteAllText(Path.Combine(LocalStore.Root, "intentional-stop"), "installer update");
        tray.Visible = false;
        engine.Dispose();
        Close();
    }
    internal void CloseTest()
    {
        quitting = true;
        tray.Visible = false;
        engine.Dispose();
        Close();
    }
    void ExportDiagnostics()
    {
        using PlayerDialogScope scope = new();
        using SaveFileDialog dialog = new()
        {
            Filter = "Diagnostic ZIP|*.zip",
            FileName = "VelmeVel-diagnostics-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".zip",
            OverwritePrompt = true
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            // The dialog already confirmed overwriting, so an existing file is removed before the
            // export writes a new one.
            if (File.Exists(dialog.FileName)) File.Delete(dialog.FileName);
            Diagnostics.Export(dialog.FileName, saved);
            MessageBox.Show(this, "Diagnostic ZIP saved. It excludes pairing credentials and media content.", "Diagnostics");
        }
        catch (Exception e)
        {
            Diagnostics.Log("export-failed", "", e);
            MessageBox.Show(this, "Could not save diagnostics. Choose another folder.", "Diagnostics");
        }
    }
    void QuitWithConfirmation()
    {
        // A stopped player cannot repair itself, operate kiosk restrictions, or
        // provide remote diagnostics. Make shutdown an explicit decision.
        if (PlayerDialogs.ConfirmExit(this) != DialogResult.Yes) return;
        quitting = true;
        // The marker text records that the user chose to stop.
        File.WriteAllText(Path.Combine(LocalStore.Root, "intentional-stop"), "user");
        tray.Visible = false;
        engine.Dispose();
        Close();
    }
    protected override void Dispose(bool disposing)
    {
        // The timer and tray icon are not in Controls, so they are disposed here; child controls
        // go with the base call.
        if (disposing) { startupCheck.Dispose(); tray.Dispose(); }
        base.Dispose(disposing);
    }
}
public static class SportsClockProbe
{
    /// <summary>
    /// The script reads .sports-time inside .sports-overlay, or else inside the first
    /// .windows-stage without pending; legacy is the first .sports-time anywhere, and missing nodes
    /// give empty strings.
    /// </summary>
    public const string Script = "(()=>{const root=document.querySelector('.sports-overlay')||document.querySelector('.windows-stage:not(.pending)');const node=root?.querySelector('.sports-time');return {text:node?.textContent||'',source:root?.className||'',legacy:document.querySelector('.sports-time')?.textContent||''};})()";
    public static double? Seconds(string text)
    {
        string[] parts = text.Split(':');
        // Only two colon parts that both parse count: "12:34" gives 754 seconds, while "1:02:03"
        // or "ab:12" give null.
        return parts.Length == 2 && int.TryParse(parts[0], out int m) && int.TryParse(parts[1], out int s) ? m * 60 + s : null;
    }
    /// <summary>
    /// Holds the three strings the probe script returns.
    /// </summary>
    public record Sample(string Text, string Source, string Legacy);
}

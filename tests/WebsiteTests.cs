/*
 * Runs PlayerEngine and the setup window end to end against VelmeVelWebsite.exe, started on a free
 * loopback port over a copy of the sample site data. Each test steers the site by rewriting its
 * JSON files, then pairs or polls the engine and checks the windows, the saved state and the files
 * the site records. AgainstWebsite runs the steps inside a WinForms loop on UiThread and, when
 * they end or time out, disposes the engine and kills the site.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Web.WebView2.WinForms;
using VelmeVel.Player;

namespace VelmeVel.Tests;

/// <summary>The player's engine and setup window against the website stand-in, on the Xvfb screens.</summary>
public class WebsiteTests : StoreTest
{
    /// <summary>
    /// screens is detected once per test instance. website and engine are fields so the loop's
    /// cleanup can reach whatever the steps created.
    /// </summary>
    readonly string data, origin;
    readonly PhysicalScreen[] screens = MonitorCatalog.Detect().ToArray();
    Process? website;
    PlayerEngine? engine;

    public WebsiteTests()
    {
        data = Path.Combine(Root, "site");
        // The sample folder is found relative to the test build output.
        foreach (var file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "../../../../stubs/website/sample"), "*", SearchOption.AllDirectories))
        {
            // Skipping "sample" plus its separator (6 + 1 characters) keeps each file's relative
            // path. For example, .../sample/plans/lobby.json is copied to data/plans/lobby.json.
            var target = Path.Combine(data, file.Substring(file.IndexOf("sample") + 7));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!); File.Copy(file, target);
        }
        origin = Loopback();
    }
    /// <summary>
    /// Binding port 0 lets the system pick a free port. The port is read and released at once so
    /// the site or camera can listen on it.
    /// </summary>
    static string Loopback() { var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start(); try { return "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port; } finally { probe.Stop(); } }
    /// <summary>A CCTV camera's webpage on this machine: every request answers 200.</summary>
    static HttpListener Camera()
    {
        var camera = new HttpListener(); camera.Prefixes.Add(Loopback() + "/"); camera.Start();
        // The loop closes each request's response without writing a body.
        _ = Task.Run(async () => { while (camera.IsListening) (await camera.GetContextAsync()).Response.Close(); });
        return camera;
    }

    void Write(string name, object value) => File.WriteAllText(Path.Combine(data, name), Json.Write(value));
    static Layout Layout(params Assignment[] assignments) => new() { KeepScreensAwake = false, Startup = false, Assignments = [.. assignments] };
    /// <summary>
    /// A 640×360 assignment showing display lobby on the first detected screen. Tests vary the id
    /// and mode.
    /// </summary>
    Assignment Lobby(string id = "lobby", string mode = "window") => new() { Id = id, DisplayId = "lobby", Mode = mode, ScreenIds = [screens[0].Id], Geometry = new() { Width = 640, Height = 360 } };
    /// <summary>
    /// Ids are made distinct, so a repeat group spanning two screens counts once.
    /// </summary>
    static string[] Playing() => Application.OpenForms.OfType<PlayerWindow>().Where(w => w.Visible).Select(w => w.Assignment.Id).Distinct().ToArray();
    static async Task Until(Func<bool> done, string what)
    {
        // Checks every 100 ms for at most 30 s, then throws TimeoutException naming what was
        // awaited.
        for (var end = DateTime.UtcNow.AddSeconds(30); !done(); await Task.Delay(100))
            if (DateTime.UtcNow > end) throw new TimeoutException(what);
    }

    /// <summary>Starts the website stand-in, then runs the steps in the host form's message loop, as the player's forms run.</summary>
    void AgainstWebsite(Func<Task> steps, Form? host = null) => UiThread.Run(() =>
    {
        // The site starts inside the UiThread action, so it lives only as long as this loop; the
        // outer finally kills it.
        website = Process.Start(new ProcessStartInfo("mono", $"VelmeVelWebsite.exe --urls {origin} --data \"{data}\"") { WorkingDirectory = AppContext.BaseDirectory, UseShellExecute = false })!;
        string? failure = null;
        // Without a given host, an invisible form carries the loop.
        host ??= new Form { Opacity = 0, ShowInTaskbar = false };
        host.Shown += async (_, _) =>
        {
            // Steps begin 1.5 s after the host is shown. Any exception becomes the failure text
            // asserted once the loop ends.
            try { await Task.Delay(1500); await steps(); }
            catch (Exception e) { failure = e.ToString(); }
            // A host that closed itself has ended its loop; a later test's loop on this thread must not end.
            finally { engine?.Dispose(); if (!host.IsDisposed) Application.ExitThread(); }
        };
        // After 120 s the timer ends the loop and records "timed out", unless a failure was
        // already recorded.
        using var limit = new System.Windows.Forms.Timer { Interval = 120000 };
        limit.Tick += (_, _) => { failure ??= "timed out"; Application.ExitThread(); };
        limit.Start();
        try { Application.Run(host); }
        finally { host.Dispose(); if (!website.HasExited) website.Kill(); }
        // Asserting after Application.Run returns raises the failure inside the UiThread action,
        // and UiThread.Run rethrows it to the test.
        Assert.True(failure is null, failure);
    });
    /// <summary>
    /// Writes the layout the site will serve, then starts an engine with empty state and pairs it
    /// with the code the site's computers accept.
    /// </summary>
    async Task Pair(Layout layout)
    {
        Write("layout.json", layout);
        engine = new PlayerEngine(new SavedState());
        await engine.Start();
        await engine.Pair(origin, "PAIR-1234");
    }

    [Fact]
    public void PairsSyncsDownloadsMediaAndUnpairsOn401() => AgainstWebsite(async () =>
    {
        Write("layout.json", Layout(Lobby()));
        engine = new PlayerEngine(new SavedState());
        await engine.Start();
        // A wrong code fails with the site's message and leaves no secret saved.
        var wrong = await Record.ExceptionAsync(() => engine.Pair(origin, "WRONG"));
        Assert.StartsWith("This pairing code is not valid", wrong.Message);
        Assert.Equal("", engine.Saved.Secret);
        await engine.Pair(origin, "PAIR-1234");
        Assert.Equal("pc-1", engine.Saved.Id);
        Assert.True(engine.HasReadyWindows, engine.Message);
        await engine.PollNow();
        // reported.json holds what the player reported to the site. appliedRevision 1 must match
        // the revision saved locally.
        using (var reported = JsonDocument.Parse(File.ReadAllText(Path.Combine(data, "reported.json"))))
            Assert.Equal(1, reported.RootElement.GetProperty("appliedRevision").GetInt32());
        Assert.Equal(1, LocalStore.Load().Revision);
        Assert.True(File.Exists(Path.Combine(Root, "shell", "media", "logo.png")));
        Assert.True(File.Exists(Path.Combine(Root, "plan-lobby.json")));
        // With computers.json gone, the site refuses the secret with 401. The next poll therefore
        // unpairs and clears the saved secret.
        File.Delete(Path.Combine(data, "computers.json"));
        await engine.PollNow();
        Assert.Equal("This Player Computer has been unpaired. Pair it again to continue.", engine.Message);
        Assert.Equal("", LocalStore.Load().Secret);
        File.WriteAllText(Path.Combine(data, "layout.json"), "{"); // the first sync after pairing again fails
        await engine.Pair(origin, "PAIR-1234");
        await Task.Delay(16000); // a renderer recovery round
        Assert.Empty(Playing());
    });

    [Fact]
    public void AppliesWindowBorderlessFullscreenAndWebpageAndRepeatsOnEveryScreen() => AgainstWebsite(async () =>
    {
        Assert.True(screens.Length > 1, "run under two Xvfb screens (test.sh)");
        // Four assignments: a sizable window and a borderless one at 30,40 on the first screen, a
        // fullscreen one on the second screen, and a webpage with no display pointed at the local
        // camera.
        var borderless = Lobby("borderless", "borderless"); borderless.Geometry = new() { X = 30, Y = 40, Width = 480, Height = 270 };
        var fullscreen = Lobby("fullscreen", "fullscreen"); fullscreen.ScreenIds = [screens[1].Id];
        using var camera = Camera();
        var cctv = Lobby("cctv"); cctv.DisplayId = ""; cctv.ExternalUrl = camera.Prefixes.Single() + "camera";
        await Pair(Layout(Lobby("window"), borderless, fullscreen, cctv));
        var windows = Application.OpenForms.OfType<PlayerWindow>().ToLookup(w => w.Assignment.Id);
        Assert.True(windows.Count == 4, engine!.Message);
        Assert.Equal("playing", windows["cctv"].Single().State);
        Assert.Equal(FormBorderStyle.Sizable, windows["window"].Single().FormBorderStyle);
        Assert.Equal(FormBorderStyle.None, windows["borderless"].Single().FormBorderStyle);
        Assert.Equal(new Rectangle(30, 40, 480, 270), windows["borderless"].Single().Bounds);
        Assert.Equal(screens[1].Bounds, windows["fullscreen"].Single().Bounds);
        // A repeat group over every screen replaces the layout. After the poll there must be one
        // window per screen, in detection order.
        var repeat = Lobby("repeat"); repeat.GroupMode = "repeat"; repeat.ScreenIds = [.. screens.Select(s => s.Id)];
        Write("layout.json", Layout(repeat));
        await engine.PollNow();
        Assert.Equal(screens.Select(s => s.Id), Application.OpenForms.OfType<PlayerWindow>().Select(w => w.ScreenId));
    });

    [Fact]
    public void WebpageAnsweringAnHttpErrorIsUnavailableAndThePreviousSetupStays() => AgainstWebsite(async () =>
    {
        await Pair(Layout(Lobby()));
        var cctv = Lobby("cctv"); cctv.DisplayId = ""; cctv.ExternalUrl = origin + "/api/windows/setup"; // 401 without the computer's secret
        Write("layout.json", Layout(cctv));
        // The poll is started but not awaited, so the window's "webpage unavailable" state can be
        // seen while the engine still waits for readiness. Once the poll ends, the new setup is
        // dropped and only lobby plays.
        var poll = engine!.PollNow();
        await Until(() => Application.OpenForms.OfType<PlayerWindow>().Any(w => w.Assignment.Id == "cctv" && w.State == "webpage unavailable"), "webpage unavailable");
        await poll;
        Assert.Equal("A display did not become ready. Previous setup has been preserved.", engine.Message);
        Assert.Equal(["lobby"], Playing());
    });

    [Fact]
    public void ScoreboardClockRunsOnAcrossSyncs() => AgainstWebsite(async () =>
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // The clock was set running 60 s before now with an offset of 600000. All times are in
        // epoch milliseconds.
        Write("plans/lobby.json", new { validFrom = 0, validUntil = 4102444800000, content = new[] { new { id = "match", type = "scoreboard", duration = 60,
            match = new { clock = new { running = true, resumeAt = now - 60000, offset = 600000 }, serverTime = now - 60000, savedWallAt = 0 } } } });
        await Pair(Layout(Lobby()));
        var page = Application.OpenForms.OfType<PlayerWindow>().Single().View.CoreWebView2;
        // ExecuteScriptAsync returns the text as a JSON string, which is unquoted and given a 0:
        // prefix to read as minutes and seconds. For example, "12:34" becomes 0:12:34, which is
        // 754 s.
        async Task<double> Shown() => TimeSpan.Parse("0:" + JsonSerializer.Deserialize<string>(await page.ExecuteScriptAsync("document.querySelector('.sports-time').textContent"))).TotalSeconds;
        var first = await Shown(); var between = Stopwatch.StartNew();
        await Task.Delay(6000);
        await engine!.PollNow(); await Task.Delay(500);
        var second = await Shown();
        // The displayed time must advance by the real elapsed time, within 1.5 s, across the sync,
        // so a poll never resets the match clock.
        Assert.InRange(second - first, between.Elapsed.TotalSeconds - 1.5, between.Elapsed.TotalSeconds + 1.5);
    });

    [Fact]
    public void IgnoresStaleRevisionAndPlaysOfflineFromCache() => AgainstWebsite(async () =>
    {
        await Pair(Layout(Lobby()));
        var path = Path.Combine(data, "revision.json");
        // A site revision of 0, below the applied 1, makes the poll ignore the reply and keep
        // revision 1 saved.
        var revision = JsonNode.Parse(File.ReadAllText(path))!; revision["revision"] = 0; File.WriteAllText(path, revision.ToJsonString());
        await engine!.PollNow();
        Assert.Equal("Older remote revision ignored; waiting for current settings", engine.Message);
        Assert.Equal(1, LocalStore.Load().Revision);
        // With the site gone, a new engine built from the saved state must still show windows from
        // cache and report the network as disconnected.
        website!.Kill(); website.WaitForExit();
        engine.Dispose();
        engine = new PlayerEngine(LocalStore.Load());
        await engine.Start();
        Assert.True(engine.HasVisibleWindows, engine.Message);
        Assert.StartsWith("Disconnected", Diagnostics.NetworkStatus);
    });

    [Fact]
    public void PostsEventsAndFollowsIdentifyAndPlaybackControls() => AgainstWebsite(async () =>
    {
        await Pair(Layout(Lobby()));
        await Task.Delay(7000); // the plan's first item (6 s) has played
        Write("command.json", new { id = "c1", action = "identify", seconds = 30 });
        Write("controls.json", new[] { new { id = "k1", displayId = "lobby", action = "pause" } });
        await engine!.PollNow();
        // The site appends posted events per display to events/lobby.jsonl, and the first item,
        // welcome, must be among them.
        Assert.Contains("\"itemId\":\"welcome\"", File.ReadAllText(Path.Combine(data, "events", "lobby.jsonl")));
        Assert.True(MonitorCatalog.Identifying);
        await Until(() => Json.Write(engine.WindowStatus()).Contains("\"state\":\"paused\""), "paused");
        await Task.Delay(4000);
        // A stop follows the pause. Then identify-stop and resume arrive together in one poll.
        Write("controls.json", new[] { new { id = "k3", displayId = "lobby", action = "stop" } });
        await engine.PollNow();
        Write("command.json", new { id = "c2", action = "identify-stop" });
        Write("controls.json", new[] { new { id = "k2", displayId = "lobby", action = "resume" } });
        await engine.PollNow();
        Assert.False(MonitorCatalog.Identifying);
        await Until(() => Json.Write(engine.WindowStatus()).Contains("\"state\":\"playing\""), "resumed");
        var shown = Application.OpenForms.OfType<PlayerWindow>().Single(); var item = shown.CurrentItem;
        await Task.Delay(3000);
        Assert.Equal(item, shown.CurrentItem); // the item's time stood still from the pause on, through the stop
    });

    [Fact]
    public void CandidateLayoutRevertsWhenItExpires() => AgainstWebsite(async () =>
    {
        await Pair(Layout(Lobby()));
        // The candidate expires 8 s from now and swaps in a borderless trial. While it lasts,
        // TestId and the windows follow it. After it expires, the next poll restores lobby, and
        // the saved layout never held the trial.
        Write("candidate.json", new { id = "try-1", expires = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 8000, config = Layout(Lobby("trial", "borderless")) });
        await engine!.PollNow();
        Assert.Equal("try-1", engine.TestId);
        Assert.Equal(["trial"], Playing());
        await Task.Delay(8000);
        await engine.PollNow();
        Assert.Equal("", engine.TestId);
        Assert.Equal(["lobby"], Playing());
        Assert.Equal("lobby", Assert.Single(LocalStore.Load().Config.Assignments).Id);
    });

    [Fact]
    public void BackgroundStartHidesSetupOncePlayingAndExitAsksFirst() => UiThread.Run(() =>
    {
        // Starts from a saved, already paired state rather than pairing. AlwaysOnTop makes the
        // player window compete with the exit prompt for the top.
        var layout = Layout(Lobby()); layout.Assignments[0].AlwaysOnTop = true;
        Write("layout.json", layout);
        Write("computers.json", new Dictionary<string, object> { ["test-secret"] = new { id = "pc-1", name = "Player Computer 1", code = "PAIR-1234" } });
        LocalStore.Save(new SavedState { Origin = origin, Secret = "test-secret", Id = "pc-1", Config = layout });
        // The exit prompt is answered Cancel first, then Yes. The timer clicks the button whose
        // DialogResult is next in the queue.
        var answers = new Queue<DialogResult>([DialogResult.Cancel, DialogResult.Yes]);
        var belowPrompt = new List<bool>(); var noticed = false;
        using var prompts = new System.Windows.Forms.Timer { Interval = 100 };
        // Every 100 ms the timer dismisses the "Manage screens online" notice. It also answers an
        // open exit prompt, noting each time whether the prompt is topmost while no player window
        // is.
        prompts.Tick += (_, _) =>
        {
            var notice = Application.OpenForms.OfType<Form>().FirstOrDefault(f => f.Text == "Manage screens online" && f.Visible);
            if (notice is not null) { noticed = true; notice.Controls.OfType<Button>().Single().PerformClick(); }
            var prompt = Application.OpenForms.OfType<Form>().FirstOrDefault(f => f.Name == "exit-confirmation" && f.Visible);
            if (prompt is null || answers.Count == 0) return;
            belowPrompt.Add(prompt.TopMost && !Application.OpenForms.OfType<PlayerWindow>().Any(w => w.TopMost));
            prompt.Controls.OfType<Button>().Single(b => b.DialogResult == answers.Peek()).PerformClick(); answers.Dequeue();
        };
        prompts.Start();
        var form = new ManagerForm(true);
        AgainstWebsite(async () =>
        {
            await Until(() => !form.Visible, "setup window hidden once playback shows");
            Assert.Equal(["lobby"], Playing());
            var view = form.Controls.OfType<WebView2>().Single();
            await Until(() => view.CoreWebView2 != null, "setup page");
            var page = view.CoreWebView2;
            // The tray icon is a private field, so it is read by reflection to click its menu
            // item.
            var tray = (NotifyIcon)typeof(ManagerForm).GetField("tray", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(form)!;
            tray.ContextMenuStrip.Items.Cast<ToolStripItem>().Single(i => i.Text == "Manage screens online").PerformClick();
            Assert.True(noticed); // an http origin is no website to open: told, and the player runs on
            while (await page.ExecuteScriptAsync("document.readyState") != "\"complete\"") await Task.Delay(100);
            const string exit = "document.querySelector('[data-action=exit]').click()";
            await page.ExecuteScriptAsync(exit);
            await Until(() => answers.Count == 1, "exit prompt answered Cancel");
            await Task.Delay(500);
            // After Cancel, the player window must be topmost again.
            Assert.True(Application.OpenForms.OfType<PlayerWindow>().Single().TopMost);
            await page.ExecuteScriptAsync(exit);
            await Until(() => form.IsDisposed, "player exited");
        }, form);
        // Both prompts sat above player windows that had given up being topmost. After Yes, no
        // window plays and the stop is recorded in intentional-stop.
        Assert.Equal([true, true], belowPrompt);
        Assert.Empty(Playing());
        Assert.True(File.Exists(Path.Combine(Root, "intentional-stop")));
    });
}

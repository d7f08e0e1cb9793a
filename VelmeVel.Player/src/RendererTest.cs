/*
 * Runs an offscreen smoke test of the shared renderer. A hidden host form starts a message loop,
 * and its Shown handler opens three PlayerWindows on one WebView2 environment, all with the same
 * one-item plan. It then waits in turn for every bridge to load, for the PlaybackCoordinator to
 * release, and for each window to play. After that it saves a screenshot, samples video time
 * spread when requested, and writes a JSON result file. The exit code is 1 unless that whole
 * sequence finishes without throwing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace VelmeVel.Player;

public static class RendererTest
{
    /// <summary>
    /// When video is true, the item becomes a video with a resolvable media URL and currentTime
    /// sampling is turned on. The method returns only after Application.Run ends, which happens
    /// when the finally block closes the runner.
    /// </summary>
    public static int Run(bool video = false)
    {
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
        Application.EnableVisualStyles();
        // Stays 1 on any exception, because only the last line of the try sets it to 0.
        var exit = 1;
        // The runner is invisible, 1x1 and far offscreen. It only hosts the message loop and
        // raises Shown, which starts the async test.
        using var runner = new Form { ShowInTaskbar = false, Opacity = 0, Width = 1, Height = 1, StartPosition = FormStartPosition.Manual, Location = new Point(-20000, -20000) };
        runner.Shown += async (_, _) =>
        {
            var windows = new List<PlayerWindow>();
            PlaybackCoordinator? coordinator = null;
            try
            {
                // A dedicated user data folder beside the executable keeps this test's browser
                // state apart.
                var profile = Path.Combine(AppContext.BaseDirectory, "renderer-test-profile");
                var environment = await CoreWebView2Environment.CreateAsync(null, profile);
                var content = new { id = "test", active = true };
                var screenContent = new { primary = "#153f70", accent = "#ffb52e", fontSize = 32 };
                // The validity window runs from one hour before now to one hour after, in Unix
                // milliseconds, so the plan is active during the run.
                var from = DateTimeOffset.UtcNow.AddHours(-1).ToUnixTimeMilliseconds();
                var until = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeMilliseconds();
                var item = new
                {
                    id = "test-item",
                    kind = video ? "video" : "text",
                    mediaId = video ? "test-video" : "",
                    title = "Test",
                    headline = "Windows renderer test",
                    body = "Shared renderer, native host, common timeline",
                    footnote = "Local acceptance only",
                    template = "sports-broadcast",
                    transition = "direct",
                    tags = new[] { "test" },
                    priority = 2,
                    duration = new { mode = "always" }
                };
                // The plan is serialized once to a JsonElement and passed unchanged to all three
                // windows.
                var plan = JsonSerializer.SerializeToElement(new
                {
                    content,
                    screen = screenContent,
                    from,
                    until,
                    alerts = Array.Empty<object>(),
                    overrides = Array.Empty<object>(),
                    items = new[] { item }
                });
                for (var i = 0; i < 3; i++)
                {
                    // Each assignment gets a distinct id, but every window shares the same screen
                    // id and the same rectangle at x -20000, so the windows overlap offscreen.
                    var assignment = new Assignment { Id = "test-" + i, DisplayId = "test", Mode = "window", GroupMode = "repeat", ScreenIds = ["testscreen"] };
                    var screen = new PhysicalScreen("testscreen", "Test", -20000, 0, 800, 450, 100, true, true);
                    var window = new PlayerWindow(assignment, screen, "test", new Rectangle(-20000, 0, 800, 450)) { Opacity = 0, ShowInTaskbar = false };
                    windows.Add(window);
                    window.Show();
                    await window.Initialize(environment, Path.Combine(AppContext.BaseDirectory, "shell"), plan,
                        video ? new Dictionary<string, string> { ["test-video"] = "https://player.velmevel.local/media/test.webm" } : new Dictionary<string, string>(), 0);
                }
                // Each of the three waits polls every 50 ms for up to 25 s. The coordinator is
                // created only after every window reports Loaded.
                var deadline = DateTime.UtcNow.AddSeconds(25);
                while (windows.Any(w => !w.Loaded) && DateTime.UtcNow < deadline) await Task.Delay(50);
                if (windows.Any(w => !w.Loaded)) throw new Exception("Renderer bridge failed to load");
                coordinator = new PlaybackCoordinator(windows);
                deadline = DateTime.UtcNow.AddSeconds(25);
                while (coordinator.Status != "playing" && DateTime.UtcNow < deadline) await Task.Delay(50);
                if (coordinator.Status != "playing") throw new Exception("Readiness barrier did not release: " + coordinator.Status);
                deadline = DateTime.UtcNow.AddSeconds(25);
                while (windows.Any(w => w.State != "playing") && DateTime.UtcNow < deadline) await Task.Delay(50);
                if (windows.Any(w => w.State != "playing")) throw new Exception("A coordinated renderer did not play");
                // Only the first window is captured, written as a PNG beside the executable.
                using (var file = File.Create(Path.Combine(AppContext.BaseDirectory, "renderer-test.png")))
                    await windows[0].View.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, file);
                var ranges = new List<double>();
                if (video)
                {
                    // Takes 15 samples 100 ms apart. Each records the spread, max minus min, of
                    // currentTime across windows in seconds. For example, 1.20, 1.23 and 1.21 give
                    // 0.03, reported as 30 ms after the overall max is multiplied by 1000.
                    for (var sample = 0; sample < 15; sample++)
                    {
                        var values = new List<double>();
                        foreach (var window in windows)
                            values.Add(double.Parse(await window.View.CoreWebView2.ExecuteScriptAsync("document.querySelector('video')?.currentTime||0"), System.Globalization.CultureInfo.InvariantCulture));
                        ranges.Add(values.Max() - values.Min());
                        await Task.Delay(100);
                    }
                }
                // A process that has exited or cannot be opened contributes 0 bytes but is still
                // counted in rendererProcesses.
                var memory = environment.GetProcessInfos().Select(p => {
                    try { using var process = Process.GetProcessById(p.ProcessId); return process.WorkingSet64; } catch { return 0L; }
                }).ToArray();
                using var current = Process.GetCurrentProcess();
                File.WriteAllText(Path.Combine(AppContext.BaseDirectory, video ? "video-test-result.json" : "renderer-test-result.json"), Json.Write(new
                {
                    ok = true,
                    renderers = 3,
                    synchronized = video,
                    initialCurrentTimeRangeMs = ranges.Count > 0 ? ranges.Max() * 1000.0 : 0,
                    memoryBytes = memory.Sum(),
                    rendererProcesses = memory.Length,
                    runtime = environment.BrowserVersionString,
                    hostMemoryBytes = current.WorkingSet64,
                    hostCpuSeconds = current.TotalProcessorTime.TotalSeconds,
                    driftsMs = windows.Select(w => new { state = w.State, drift = w.Drift }),
                    limitation = "Offscreen native WebView2 smoke test, not multi-monitor hardware acceptance"
                }));
                exit = 0;
            }
            catch (Exception error)
            {
                // Timeouts and load failures land here too, overwriting the same result file with
                // ok false and the exception text.
                File.WriteAllText(Path.Combine(AppContext.BaseDirectory, video ? "video-test-result.json" : "renderer-test-result.json"), Json.Write(new { ok = false, error = error.ToString() }));
            }
            finally
            {
                // The coordinator may still be null if the failure came before it was created.
                // Closing the runner ends Application.Run so Run can return.
                coordinator?.Dispose();
                foreach (var w in windows) w.Shutdown();
                runner.Close();
            }
        };
        Application.Run(runner);
        return exit;
    }
}

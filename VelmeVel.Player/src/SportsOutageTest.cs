/*
 * Runs an operator-driven outage test in which a small control form prompts the user to switch off
 * the adapter named "WiFi" while a visible player window shows the sports test plan, retimed to
 * now. Samples go to samples.jsonl in a new timestamped directory. After playback starts and a
 * first probe finds clock text, a 5-second timer probes the visible clock and compares it with a
 * stopwatch. It records when the adapter first goes down and counts down 20 minutes. Once the
 * adapter is back up after an outage, the timer stops and result.json and reconnected.png are
 * written. Run returns 0 whatever the outcome; the verdict is in the files.
 */
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Web.WebView2.Core;

namespace VelmeVel.Player;

/// <summary>Visible, real-Wi-Fi renderer outage test for sports matches.</summary>
public static class SportsOutageTest {
  public static int Run() {
    Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
    Application.EnableVisualStyles();
    // The name has one-second resolution, so two runs started within the same second share a
    // directory and append to the same log.
    string directory = Path.Combine(AppContext.BaseDirectory, "outage-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss"));
    Directory.CreateDirectory(directory);
    // Appends one JSON object per line.
    void log(object value) => File.AppendAllText(Path.Combine(directory, "samples.jsonl"), Json.Write(value) + Environment.NewLine);

    using var control = new Form { Text = "VelmeVel — Wi-Fi test", StartPosition = FormStartPosition.Manual, Bounds = new Rectangle(20, 20, 1000, 130) };
    var label = new Label { Dock = DockStyle.Fill, Font = new Font("Segoe UI", 14f), Padding = new Padding(12), Text = "Preparing scoreboard and local logging. Keep Wi-Fi ON." };
    control.Controls.Add(label);
    PlaybackCoordinator? coordinator = null;
    PlayerWindow? window = null;
    PowerProtection? power = null;
    try {
      power = new PowerProtection();
      // Created here but started only after setup succeeds; it is disposed when the try block
      // exits.
      using var timer = new System.Windows.Forms.Timer { Interval = 5000 };
      // The Tick handler awaits script calls, so busy stops a slow probe from overlapping the next
      // 5-second tick.
      bool busy = false;
      // Holds the stopwatch milliseconds at the first sample that saw the adapter down; null means
      // no outage has been seen yet.
      long? offlineAt = null;
      bool completed = false;
      double maxSkew = 0;
      int sampleErrors = 0;
      var clock = Stopwatch.StartNew();

      // Teardown on close, including switching power protection off before it is disposed in the
      // outer finally.
      control.FormClosed += (_, _) => {
        timer.Stop();
        coordinator?.Dispose();
        window?.Shutdown();
        power?.Update(false, false);
        log(new { at = DateTimeOffset.UtcNow, @event = "closed", completed, maxSkew });
      };
      control.Shown += async delegate {
        try {
          // Matches only an adapter named exactly "WiFi" that is up; SingleOrDefault throws if
          // more than one matches, and none gives the setup error.
          NetworkInterface adapter = NetworkInterface.GetAllNetworkInterfaces()
            .SingleOrDefault(n => n.Name == "WiFi" && n.OperationalStatus == OperationalStatus.Up)
            ?? throw new Exception("The WiFi adapter must be connected before starting.");
          // First throws if no detected screen is primary.
          PhysicalScreen screen = MonitorCatalog.Detect().First(s => s.Primary);
          JsonNode raw = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "sports-test-plan.json")))!;
          long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
          // Validity runs from 60 s ago to 2 hours ahead (7,200,000 ms), which covers the
          // 20-minute outage with margin.
          raw["validFrom"] = now - 60000;
          raw["validUntil"] = now + 7200000;
          JsonNode match = raw["content"]![0]!["match"]!;
          match["serverTime"] = now;
          match["savedWallAt"] = now;
          match["clock"]!["resumeAt"] = now;
          match["clockTrusted"] = true;
          // Restarted right after retiming, so elapsed seconds line up with the clock's resumeAt.
          clock.Restart();
          var assignment = new Assignment {
            Id = "outage-test",
            Name = "VelmeVel — sample scoreboard",
            DisplayId = "test",
            Mode = "window",
            ScreenIds = new List<string> { screen.Id }
          };
          // The window starts 160 px down, below the control form, which ends at y 150. For a
          // 1920×1080 primary at 0,0 this gives 10,160 and a size of 1900×870, never smaller than
          // 320×200.
          var bounds = new Rectangle(screen.X + 10, screen.Y + 160, Math.Max(320, screen.Width - 20), Math.Max(200, screen.Height - 210));
          window = new PlayerWindow(assignment, screen, "test", bounds);
          window.Show();
          CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(directory, "browser"));
          await window.Initialize(environment, Path.Combine(AppContext.BaseDirectory, "shell"), JsonDocument.Parse(raw.ToJsonString()).RootElement.Clone(), new Dictionary<string, string>(), 0);
          // A single 30-second deadline covers both the load wait and the wait for "playing".
          var deadline = DateTime.UtcNow.AddSeconds(30);
          while (!window.Loaded && DateTime.UtcNow < deadline) await Task.Delay(100);
          if (!window.Loaded) throw new Exception("Player did not load.");
          coordinator = new PlaybackCoordinator([window]);
          while (coordinator.Status != "playing" && DateTime.UtcNow < deadline) await Task.Delay(100);
          if (coordinator.Status != "playing") throw new Exception("Scoreboard did not start playback.");
          // Power protection is enabled only once playback is confirmed.
          power!.Update(true, true);
          await Task.Delay(1000);
          string probeValue = await window.View.CoreWebView2.ExecuteScriptAsync(SportsClockProbe.Script);
          var probe = Json.Read<SportsClockProbe.Sample>(probeValue);
          // Setup fails unless the first probe finds clock text.
          if (string.IsNullOrWhiteSpace(probe.Text)) throw new Exception("No visible match clock.");
          log(new { at = DateTimeOffset.UtcNow, @event = "ready", adapter = adapter.Name, adapter.Id, screen, method = "Visible renderer, local fixture, real WiFi disconnection. No remote authority, Manager, reboot or media-cache acceptance.", runtime = environment.BrowserVersionString });
          File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "outage-ready.json"), Json.Write(new { ok = true, directory, processId = Environment.ProcessId }));
          label.Text = "READY — you can turn Wi-Fi OFF. Leave the scoreboard running.\nThe 20-minute countdown starts when Wi-Fi disconnects. Close this test window to stop.";
          timer.Tick += async delegate {
            // Skips the tick while another is in flight, after completion, or once the window is
            // gone.
            if (busy || completed || window.IsDisposed) return;
            busy = true;
            try {
              // Looks the adapter up by the Id captured at start; an adapter that is missing
              // counts as disconnected.
              var adapterNow = NetworkInterface.GetAllNetworkInterfaces().Any(n => n.Id == adapter.Id && n.OperationalStatus == OperationalStatus.Up);
              string value = await window.View.CoreWebView2.ExecuteScriptAsync(SportsClockProbe.Script);
              var sample = Json.Read<SportsClockProbe.Sample>(value);
              string text = sample.Text;
              double? visible = SportsClockProbe.Seconds(text);
              // An unparsable clock gives a null skew, which counts as a sample error and rules
              // out success.
              double? skew = visible is null ? null : Math.Abs(visible.Value - clock.Elapsed.TotalSeconds);
              if (skew is not null) maxSkew = Math.Max(maxSkew, skew.Value); else sampleErrors++;
              // Set only once, so a later disconnect never resets the countdown.
              if (!adapterNow && offlineAt is null) offlineAt = clock.ElapsedMilliseconds;
              // Integer division floors the result. For example, offlineAt 100,000 ms and now
              // 1,325,500 ms give 1225 s.
              long offlineSeconds = offlineAt is null ? 0 : (clock.ElapsedMilliseconds - offlineAt.Value) / 1000;
              log(new { at = DateTimeOffset.UtcNow, elapsed = clock.ElapsedMilliseconds, connected = adapterNow, offlineSeconds, clock = text, source = sample.Source, legacy = sample.Legacy, skew, power = power.Active, displayState = window.State });
              if (!adapterNow) {
                // 1200 − 1225 gives a remaining time of 0 and the completion message. 600 s
                // offline leaves 600, shown as 10:00.
                long remaining = Math.Max(0, 20 * 60 - offlineSeconds);
                label.Text = remaining > 0
                  ? $"Wi-Fi OFF — {remaining/60:00}:{remaining%60:00} remaining. Leave the player running.\nWhen this reaches zero, turn Wi-Fi ON again."
                  : "20 minutes complete — turn Wi-Fi ON now. Local logging is still running.";
              } else if (offlineAt is not null) {
                // The first connected sample after an outage ends the test, and completed blocks
                // any later ticks.
                completed = true;
                timer.Stop();
                bool restorePresent = offlineSeconds >= 20 * 60;
                // Success needs all four: at least 1200 s offline, a maximum skew of 2 s or less,
                // no sample errors, and power protection still active.
                bool success = restorePresent && maxSkew <= 2 && sampleErrors == 0 && power.Active;
                var result = new {
                  ok = true, success,
                  sampleErrors, offlineSeconds,
                  restorePresent, maxSkew,
                  activeAfterReconnect = skew is not null, powerActiveBeforeReconnect = power.Active,
                  limitation = "Renderer-only real WiFi outage; remote resynchronisation and full Manager recovery not tested"
                };
                File.WriteAllText(Path.Combine(directory, "result.json"), Json.Write(result));
                using var picture = File.Create(Path.Combine(directory, "reconnected.png"));
                // The file stream stays open until the capture finishes and is disposed when the
                // handler returns.
                await window.View.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, picture);
                label.Text = $"Wi-Fi restored — test recorded ({offlineSeconds/60}m {offlineSeconds%60}s).\nReturn to Codex and say ‘Wi-Fi is back on’. Close this test window when finished.";
              }
            } catch (Exception error) {
              // Probe failures count as sample errors, so success is then false.
              sampleErrors++;
              log(new { at = DateTimeOffset.UtcNow, error = error.ToString() });
              label.Text = "Test error recorded. Turn Wi-Fi back ON, then return to Codex.";
            } finally { busy = false; }
          };
          timer.Start();
          control.Activate();
        } catch (Exception error) {
          // Setup failures are logged and shown on the label; the timer never starts.
          log(new { at = DateTimeOffset.UtcNow, error = error.ToString() });
          label.Text = "Could not prepare the test: " + error.Message;
        }
      };
      // Blocks until the control form closes.
      Application.Run(control);
      return 0;
    } finally { power?.Dispose(); }
  }
}

/*
 * Runs a hidden, one-shot regression of the sports match clock and returns 0 on pass or 1 on
 * failure. It loads sports-test-plan.json, retimes the plan and the match clock to now, and
 * renders it in an off-screen player window. It then compares the visible clock with a local
 * stopwatch once a second for 40 samples, resending a revised plan with takeover off halfway
 * through. The work runs in the form's Shown handler so the message loop is live; the finally
 * block closes the form, which ends Application.Run.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Web.WebView2.Core;

namespace VelmeVel.Player;

/// <summary>
/// Local renderer-only regression checks. These tests use the production
/// PlaybackCoordinator, renderer and shell scripts, but no remote service.
/// </summary>
public static class SportsClockRegression {
  /// <summary>
  /// Stays 1 unless every check in the Shown handler passes, so any exception yields a failing exit
  /// code.
  /// </summary>
  public static int Run() {
    Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
    Application.EnableVisualStyles();
    int result = 1;

    // Opacity 0 and no taskbar entry keep the host invisible; it only supplies the message loop
    // for the async Shown handler.
    using var form = new Form {
      Opacity = 0,
      ShowInTaskbar = false
    };

    form.Shown += async (_, _) => {
      PlayerWindow? window = null;
      PlaybackCoordinator? coordinator = null;
      try {
        JsonNode raw = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "sports-test-plan.json")))!;
        long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // The validity window runs from one second ago to one hour ahead (3,600,000 ms), so the
        // plan is current for the whole run.
        raw["validFrom"] = now - 1000;
        raw["validUntil"] = now + 3600000;
        raw["content"]![0]!["duration"] = 2;
        JsonNode match = raw["content"]![0]!["match"]!;
        match["serverTime"] = now;
        // Retime the authoritative source to this local run.
        match["savedWallAt"] = now;
        match["clock"]!["resumeAt"] = now;
        match["clockTrusted"] = true;
        // Reserialises raw on every call, so edits made to match before the resend at sample 20
        // reach the renderer; Clone detaches the element from its parsed document.
        JsonElement plan() => JsonDocument.Parse(raw.ToJsonString()).RootElement.Clone();

        // The stopwatch is the reference clock for every sample; it starts just after resumeAt was
        // set to now.
        var stopwatch = Stopwatch.StartNew();
        CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(
          null,
          Path.Combine(AppContext.BaseDirectory, "clock-regression-profile"));

        // The x of -20000 places the window far off any real screen.
        window = new PlayerWindow(
          new Assignment { Id = "clock-regression", DisplayId = "test", Mode = "window" },
          new PhysicalScreen("test", "Test", -20000, 0, 960, 540, 100, true, true),
          "test",
          new Rectangle(-20000, 0, 960, 540));
        window.Opacity = 0;
        window.ShowInTaskbar = false;
        window.Show();
        await window.Initialize(
          environment,
          Path.Combine(AppContext.BaseDirectory, "shell"),
          plan(),
          new Dictionary<string, string>(),
          0);

        // Polls every 100 ms for up to 20 seconds before giving up on the renderer.
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (!window.Loaded && DateTime.UtcNow < deadline) await Task.Delay(100);
        if (!window.Loaded) throw new Exception("Renderer did not load");
        coordinator = new PlaybackCoordinator([window]);

        await Task.Delay(4500);
        double maxSkew = 0;
        double maxLegacySkew = 0;
        var sources = new HashSet<string>();
        // Each iteration waits one second and then probes, giving 40 samples over about 40
        // seconds.
        for (int i = 0; i < 40; i++) {
          // At the midpoint the plan is resent with takeover inactive, revision 3 and fresh
          // timestamps; the final check requires readings from both visible paths across the run.
          if (i == 20) {
            match["takeover"]!["active"] = false;
            match["revision"] = 3;
            match["serverTime"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            match["savedWallAt"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            window.Send(new { type = "plan", plan = plan(), previous = new Dictionary<string,string>(), at = 0 });
          }
          await Task.Delay(1000);
          string value = await window.View.CoreWebView2.ExecuteScriptAsync(SportsClockProbe.Script);
          var probe = Json.Read<SportsClockProbe.Sample>(value);
          double? seconds = SportsClockProbe.Seconds(probe.Text);
          if (seconds is null) throw new Exception("Visible clock missing");
          // For example, a visible reading of 12.0 s against 11.4 s of stopwatch time gives a skew
          // of 0.6 s.
          double skew = Math.Abs(seconds.Value - stopwatch.Elapsed.TotalSeconds);
          maxSkew = Math.Max(maxSkew, skew);
          sources.Add(probe.Source);
          // A legacy reading that cannot be parsed is skipped rather than treated as a failure.
          double? legacy = SportsClockProbe.Seconds(probe.Legacy);
          if (legacy is not null) maxLegacySkew = Math.Max(maxLegacySkew, Math.Abs(legacy.Value - stopwatch.Elapsed.TotalSeconds));
          if (skew > 2) throw new Exception("Visible clock skew exceeds 2 seconds: " + skew);
        }
        // Fails unless the legacy clock drifted by more than 3 s at least once and the sources
        // include both "sports-overlay" and "windows-stage".
        if (maxLegacySkew <= 3 ||
          !sources.Any(s => s.Contains("sports-overlay")) ||
          !sources.Any(s => s.Contains("windows-stage"))) {
          throw new Exception("Regression did not exercise stale hidden clocks and both visible paths");
        }

        File.WriteAllText(
          Path.Combine(AppContext.BaseDirectory, "clock-regression-result.json"),
          Json.Write(new { ok = true, maximumVisibleClockSkewSeconds = maxSkew, maximumStaleClockSkewSeconds = maxLegacySkew, sources, samples = 40 }));
        result = 0;
      } catch (Exception error) {
        // The same result file records failures, with the full exception text including its stack
        // trace.
        File.WriteAllText(
          Path.Combine(AppContext.BaseDirectory, "clock-regression-result.json"),
          Json.Write(new { ok = false, error = error.ToString() }));
      } finally {
        coordinator?.Dispose();
        if (window is not null) window.Shutdown();
        // Closing the form ends Application.Run, after which Run returns result.
        form.Close();
      }
    };

    Application.Run(form);
    return result;
  }
}

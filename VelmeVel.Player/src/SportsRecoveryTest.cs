/*
 * Runs a visible restart-recovery harness against an isolated store under recovery-state. At
 * launch it saves and deletes an optional seed.json, loads the saved state, and on the first run
 * writes a before-boot.json baseline of the boot id, plan Id and Origin. A later boot id that
 * differs from that baseline marks a reboot. A PlayerEngine built from the loaded state starts
 * when the form is shown. A 2-second timer then probes every open player window's sports elements
 * and writes the engine message, power status and samples to recovery.jsonl and latest.json.
 */
using System.Text.Json;

namespace VelmeVel.Player;

/// <summary>Visible, isolated restart harness for a just-saved sports plan.</summary>
public static class SportsRecoveryTest {
  public static int Run() {
    // Set before Root is created and before any state is saved or loaded, so the harness uses its
    // own folder.
    LocalStore.TestRoot = Path.Combine(AppContext.BaseDirectory, "recovery-state");
    Directory.CreateDirectory(LocalStore.Root);
    Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
    Application.EnableVisualStyles();
    string log = Path.Combine(LocalStore.Root, "recovery.jsonl");
    void record(object value) => File.AppendAllText(log, Json.Write(value) + Environment.NewLine);
    string seedPath = Path.Combine(LocalStore.Root, "seed.json");
    // The seed is used once and then deleted, so a restart reloads the persisted state instead.
    if (File.Exists(seedPath)) {
      LocalStore.Save(Json.Read<SavedState>(File.ReadAllText(seedPath)));
      File.Delete(seedPath);
    }
    SavedState loaded = LocalStore.Load();
    string baselinePath = Path.Combine(LocalStore.Root, "before-boot.json");
    // Written only when absent, so the baseline keeps the first run's boot id across restarts.
    if (!File.Exists(baselinePath)) {
      File.WriteAllText(baselinePath, Json.Write(new { bootId = LocalStore.BootId, loaded.Id, loaded.Origin }));
    }
    JsonDocument baseline = JsonDocument.Parse(File.ReadAllText(baselinePath));
    bool rebooted = baseline.RootElement.GetProperty("bootId").GetString() != LocalStore.BootId;

    using var form = new Form {
      Text = "VelmeVel — recovery test",
      StartPosition = FormStartPosition.Manual,
      Bounds = new Rectangle(20, 20, 1100, 130)
    };
    var label = new Label {
      Dock = DockStyle.Fill,
      Padding = new Padding(10),
      Font = new Font("Segoe UI", 12),
      Text = "Connecting the isolated recovery player…"
    };
    form.Controls.Add(label);
    PlayerEngine? engine = null;
    try {
    engine = new PlayerEngine(loaded);
    using var timer = new System.Windows.Forms.Timer { Interval = 2000 };
    bool busy = false;
    form.FormClosed += (_, _) => {
      timer.Stop();
      record(new { at = DateTimeOffset.UtcNow, @event = "closed", bootId = LocalStore.BootId });
    };
    form.Shown += async delegate {
      try {
        // restoredPlan requires a non-empty Secret and an Id equal to the baseline's id.
        record(new { at = DateTimeOffset.UtcNow, @event = "start", bootId = LocalStore.BootId, rebooted, restoredPlan = loaded.Secret != "" && loaded.Id == baseline.RootElement.GetProperty("id").GetString(), assignments = loaded.Config.Assignments.Count });
        await engine!.Start();
        timer.Start();
      } catch (Exception error) {
        label.Text = error.Message;
        record(new { at = DateTimeOffset.UtcNow, error = error.ToString() });
      }
    };
    timer.Tick += async delegate {
      // The handler awaits script calls, so busy drops ticks while a probe is still running.
      if (busy) return;
      busy = true;
      try {
        // Collects every open, undisposed PlayerWindow, including those the engine created.
        var windows = Application.OpenForms.OfType<PlayerWindow>().Where(w => !w.IsDisposed).ToArray();
        var samples = new List<object>();
        foreach (var w in windows) {
          // Windows whose WebView is not initialised yet are skipped.
          if (w.View.CoreWebView2 is null) continue;
          // Prefers .sports-overlay and otherwise a .windows-stage without pending. Missing
          // elements give empty strings, and source is the chosen root's class list.
          string probe = await w.View.CoreWebView2.ExecuteScriptAsync("(()=>{const root=document.querySelector('.sports-overlay')||document.querySelector('.windows-stage:not(.pending)');return {clock:root?.querySelector('.sports-time')?.textContent||'',score:root?.querySelector('.sports-teams')?.textContent||'',warning:root?.querySelector('.sports-clock-warning')?.textContent||'',source:root?.className||''};})()");
          // A window counts as visible only if it is shown with opacity above zero.
          samples.Add(new { displayId = w.DisplayId, screenId = w.ScreenId, state = w.State, loaded = w.Loaded, visible = w.Visible && w.Opacity > 0,
            probe = JsonDocument.Parse(probe).RootElement.Clone() });
        }
        var state = new { at = DateTimeOffset.UtcNow, bootId = LocalStore.BootId, rebooted, message = engine!.Message,
          restoredPlan = loaded.Secret != "", revision = loaded.Revision, assignments = loaded.Config.Assignments.Count,
          power = engine.PowerStatus, samples };
        record(state);
        // latest.json is overwritten on every tick, while recovery.jsonl keeps the full history.
        File.WriteAllText(Path.Combine(LocalStore.Root, "latest.json"), Json.Write(state));
        label.Text = (rebooted ? "Windows restart detected. " : "") + engine!.Message + "\nRecovery evidence is being saved. Keep this test open until Codex finishes the checks.";
      } catch (Exception error) {
        record(new { at = DateTimeOffset.UtcNow, error = error.ToString() });
      } finally { busy = false; }
    };
    Application.Run(form);
    return 0;
    } finally {
      // engine stays null if the constructor throws, so disposal is skipped.
      engine?.Dispose();
    }
  }
}

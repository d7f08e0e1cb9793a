/*
 * Runs the player's sync loop and its display windows: a poll timer posts screen, health and
 * playback status to the organisation's server, receives the current or candidate layout,
 * refreshes display plans and media into a local cache, and rebuilds only the window groups whose
 * settings changed. Apply stages new groups, waits for them to load and start playing, and only
 * then swaps them into the running set, disposing the staged groups on failure so the previous
 * setup keeps showing. The Busy flag keeps polling, renderer recovery, screen-change handling,
 * pairing and setup requests from overlapping. Saved state, cached plans and queued playback
 * events are written under the local store so the last setup can be replayed offline. Start must
 * run first, since polling, recovery and Apply all return early until the browser environment
 * exists.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;

namespace VelmeVel.Player;

public sealed class PlayerEngine : IDisposable
{
    public bool Ready => environment is not null;
    /// <summary>
    /// True when at least one window in any running group has finished loading; HasVisibleWindows
    /// also requires that window to be visible.
    /// </summary>
    public bool HasReadyWindows => running.Values.SelectMany(g => g.Windows).Any(w => w.Loaded);
    public bool HasVisibleWindows => running.Values.SelectMany(g => g.Windows).Any(w => w.Visible && w.Loaded);
    public object PowerStatus => new { power.Status, power.Warning, power.Error };
    /// <summary>
    /// Distinct by device id and capped at 32 entries so the sync payload stays bounded however
    /// many windows report outputs.
    /// </summary>
    public AudioOutput[] AudioOutputs => running.Values.SelectMany(g => g.Windows).SelectMany(w => w.AudioOutputs).DistinctBy(a => a.DeviceId).Take(MaxReportedAudioOutputs).ToArray();
    /// <summary>
    /// attemptedRevision is the last server revision Poll accepted; appliedRevision is only raised
    /// once every assignment of that revision is loaded on a stable screen. Both are reported on
    /// each sync.
    /// </summary>
    int appliedRevision, attemptedRevision;
    string configurationError = "";
    /// <summary>
    /// Fires every 15 s to run RecoverRenderers; recoveryAfter pushes the next attempt further out
    /// after failures.
    /// </summary>
    readonly System.Windows.Forms.Timer recovery = new() { Interval = 15000 };
    int rendererRetries;
    DateTime recoveryAfter = DateTime.MinValue;
    readonly PowerProtection power = new(null);
    public readonly SavedState Saved;
    /// <summary>
    /// Message is shown locally and echoed to the server on each sync; TestId and TestOk describe a
    /// candidate layout currently under test.
    /// </summary>
    public string Message = "Ready to pair", TestId = "";
    public bool TestOk, Busy;
    /// <summary>
    /// Server clock minus local clock in milliseconds, used to turn server timestamps into local
    /// delays.
    /// </summary>
    public long ServerOffset;
    public Action? Changed;
    /// <summary>
    /// Captured at construction so display-change notifications can be posted back to this context.
    /// </summary>
    readonly SynchronizationContext ui = SynchronizationContext.Current ?? new System.Windows.Forms.WindowsFormsSynchronizationContext();
    /// <summary>
    /// Redirects are not followed, and every request, including asset downloads, fails after 20 s.
    /// </summary>
    readonly HttpClient http = new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(20) };
    /// <summary>
    /// Keyed by assignment id; plans is keyed by display id and assets maps an asset id to its
    /// local media URL.
    /// </summary>
    readonly Dictionary<string, Group> running = new();
    readonly Dictionary<string, JsonElement> plans = new();
    readonly Dictionary<string, string> assets = new();
    CoreWebView2Environment? environment;
    /// <summary>
    /// All windows for one assignment plus the coordinator that syncs their playback; Signature
    /// lets Apply recognise an unchanged assignment and keep it.
    /// </summary>
    sealed class Group : IDisposable
    {
        public string Signature = "";
        public List<PlayerWindow> Windows = [];
        public PlaybackCoordinator? Coordinator;
        public void Dispose() { Coordinator?.Dispose(); foreach (var w in Windows) w.Shutdown(); }
    }
    /// <summary>
    /// activeKey is the candidate id or "revision-N" that Poll last applied; ack is the id of the
    /// last identify command already handled.
    /// </summary>
    string activeKey = "", ack = "";
    /// <summary>
    /// Control ids already executed, reported back on every sync; readyGroups maps a display id to
    /// the group name it was prepared for.
    /// </summary>
    readonly HashSet<string> commandAck = [];
    readonly Dictionary<string, string> readyGroups = [];
    public record PlaybackEvent(string DisplayId, JsonElement Data);
    const int MaxPlaybackEvents = 2000, MaxReportedAudioOutputs = 32;
    readonly List<PlaybackEvent> events = [];
    int failures;
    DateTime retryAt = DateTime.MinValue;
    /// <summary>
    /// Candidate expiry in server-clock milliseconds; 0 means no candidate. A nonzero value also
    /// lets Poll run during sync backoff.
    /// </summary>
    long candidateExpires;
    /// <summary>
    /// Null until an Apply succeeds; code falls back to Saved.Config while it is null.
    /// </summary>
    Layout? activeLayout;
    readonly string shell = Path.Combine(LocalStore.Root, "shell");
    readonly System.Windows.Forms.Timer poll = new() { Interval = 10000 };
    /// <summary>
    /// Prepares the shell folder, rebuilds the asset map and event queue from disk, and wires the
    /// timers; the poll timer itself is only started by Start.
    /// </summary>
    public PlayerEngine(SavedState saved)
    {
        Saved = saved;
        Diagnostics.RestoreHealth();
        Directory.CreateDirectory(shell);
        Directory.CreateDirectory(Path.Combine(shell, "media"));
        // Bundled shell files overwrite the local copies on every construction.
        foreach (var f in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "shell"))) File.Copy(f, Path.Combine(shell, Path.GetFileName(f)), true);
        // Restores the asset map, keeping only entries whose URL is absolute and points at the
        // player's local media host.
        foreach (var mapped in Diagnostics.Cache(Path.Combine(LocalStore.Root, "media-map.json"), () => new Dictionary<string, string>()))
            if (Uri.TryCreate(mapped.Value, UriKind.Absolute, out var uri) && uri.Host == "player.velmevel.local") assets[mapped.Key] = mapped.Value;
        // Registers media already on disk that the map lacks, accepting only supported extensions
        // and names that would pass Safe; TryAdd lets mapped entries win.
        foreach (var f in Directory.GetFiles(Path.Combine(shell, "media")))
        {
            var name = Path.GetFileNameWithoutExtension(f);
            if ((new[] { ".png", ".jpg", ".webp", ".gif", ".mp4", ".webm", ".mp3", ".wav" }).Contains(Path.GetExtension(f)) && name.Length <= 100 && name.All(c => char.IsAsciiLetterOrDigit(c) || c == '-' || c == '_')) assets.TryAdd(name, "https://player.velmevel.local/media/" + Path.GetFileName(f));
        }
        // Restores queued playback events, dropping null entries from the cached list.
        events.AddRange(Diagnostics.Cache(Path.Combine(LocalStore.Root, "events.json"), () => new List<PlaybackEvent>()).Where(e => e is not null));

        recovery.Tick += async (_, _) => await RecoverRenderers();
        recovery.Start();
        poll.Tick += async (_, _) => await Poll();
        // Static system event, so it is detached in Dispose.
        SystemEvents.DisplaySettingsChanged += ScreensChanged;
    }
    /// <summary>
    /// Reapplies the active layout when some window is not loaded, unless busy, unpaired, not
    /// started, recovery is off, or still in backoff.
    /// </summary>
    async Task RecoverRenderers()
    {
        if (Busy || environment is null || Saved.Secret == "" || !Saved.Config.Recovery || DateTime.UtcNow < recoveryAfter) return;
        var layout = activeLayout ?? Saved.Config;
        if (layout.Assignments.Count == 0) return;
        // Anything running with all windows loaded counts as healthy and resets the retry count.
        // With nothing running the reapply still proceeds.
        if (running.Count > 0 && running.Values.SelectMany(g => g.Windows).All(w => w.Loaded)) { rendererRetries = 0; return; }
        Busy = true;
        // Backoff doubles per failure: retry 1 waits 30 s, retry 3 waits 120 s, and from retry 5
        // on 15×32 = 480 s is capped at 300 s.
        try { Diagnostics.Log("renderer-recovery", "attempt " + (rendererRetries + 1), null); await Apply(layout, true); rendererRetries = 0; }
        catch (Exception e) { rendererRetries++; recoveryAfter = DateTime.UtcNow.AddSeconds(Math.Min(300, 15 * Math.Pow(2, Math.Min(rendererRetries, 5)))); Diagnostics.Log("renderer-recovery-failed", "", e); Message = "Recovering display; saved setup retained."; }
        finally { Busy = false; Changed?.Invoke(); }
    }
    public async Task Start()
    {
        Diagnostics.Log("engine-start", "", null);
        // Startup registration is only refreshed once the player is paired.
        if (Saved.Secret != "") Startup.Set(Saved.Config.Startup);
        UpdatePower();
        // If the browser environment fails, Ready stays false and the poll timer is never started.
        try { environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(LocalStore.Root, "browser")); }
        catch (Exception e) { Diagnostics.Log("display-engine-start-failed", "", e); Message = "The display engine could not start. Open Player status and export diagnostics. " + e.Message; Changed?.Invoke(); return; }
        // A failed replay of the saved layout still lets the first sync run.
        if (Saved.Secret != "") { try { await Apply(Saved.Config, true); } catch (Exception e) { Message = "Recovering saved setup: " + e.Message; Changed?.Invoke(); } await Poll(); }
        poll.Start();
    }
    /// <summary>
    /// Marshals the change onto the captured UI context before touching windows.
    /// </summary>
    void ScreensChanged(object? sender, EventArgs e) => ui.Post(async _ =>
    {
        try
        {
            var available = MonitorCatalog.Detect();
            Diagnostics.Log("screens-changed", Json.Write(available.Select(s => new { s.Id, s.X, s.Y, s.Width, s.Height, s.Stable })), null);
            // A group is hidden as a whole when any of its windows' screens is gone or unstable;
            // those windows stop counting as loaded.
            foreach (var g in running.Values)
                if (g.Windows.Any(w => !available.Any(s => s.Id == w.ScreenId && s.Stable)))
                    foreach (var w in g.Windows) { w.Hide(); w.Loaded = false; w.State = "Assigned screen unavailable"; }
            // Waits 300 ms, then skips the reapply when another operation holds Busy.
            await Task.Delay(300);
            if (Busy) return; Busy = true;
            try { await Apply(activeLayout ?? Saved.Config, true); }
            finally { Busy = false; }
        }
        catch (Exception ex) { Diagnostics.Log("screen-change-failed", "", ex); Message = "Screen configuration needs attention; saved assignments retained."; }
        Changed?.Invoke();
    }, null);
    public async Task Pair(string origin, string code)
    {
        var uri = new Uri(origin);
        if (uri.Scheme != "https" && !(uri.IsLoopback && uri.Scheme == "http") || uri.UserInfo != "" || uri.AbsolutePath != "/") throw new("Enter your organisation's HTTPS website address");
        while (Busy) await Task.Delay(100);
        Busy = true;
        var previousOrigin = Saved.Origin;
        try
        {
            // Set before the request because Request builds its URL from Saved.Origin; the catch
            // restores the previous origin if pairing fails.
            Saved.Origin = uri.GetLeftPart(UriPartial.Authority);
            var response = await Request("pair", new { code }, false);
            // Only after the server accepts the code are windows torn down and the identity, saved
            // layout, revision, boot markers and test state reset, so the next sync starts clean.
            foreach (var g in running.Values) g.Dispose();
            running.Clear();
            Saved.Secret = response.GetProperty("secret").GetString()!;
            Saved.Id = response.GetProperty("id").GetString()!;
            Saved.Name = response.GetProperty("name").GetString()!;
            Saved.Config = new(); Saved.Revision = 0; Saved.VerifiedBoot = ""; Saved.RestartVerifiedBoot = "";
            activeKey = ""; TestId = ""; TestOk = false; candidateExpires = 0; activeLayout = null;
            plans.Clear(); LocalStore.Save(Saved);
        }
        catch { Saved.Origin = previousOrigin; throw; }
        finally { Busy = false; }
        await PollNow();
    }
    /// <summary>
    /// Clears the sync backoff so the poll runs now, after any busy operation ends.
    /// </summary>
    public async Task PollNow()
    {
        while (Busy) await Task.Delay(100);
        retryAt = DateTime.MinValue;
        await Poll();
    }
    /// <summary>
    /// Sends a GET when data is null and a POST with a JSON body otherwise.
    /// </summary>
    public async Task<JsonElement> Setup(object? data = null)
    {
        while (Busy) await Task.Delay(100);
        return await Request("setup", data);
    }
    /// <summary>
    /// Builds the request from Saved.Origin and returns the parsed JSON body, or throws with the
    /// server's error text.
    /// </summary>
    async Task<JsonElement> Request(string path, object? data = null, bool authenticated = true)
    {
        using var req = new HttpRequestMessage(data is null ? HttpMethod.Get : HttpMethod.Post, Saved.Origin + "/api/windows/" + path);
        req.Headers.Add("Origin", Saved.Origin);
        if (authenticated) req.Headers.Authorization = new("Bearer", Saved.Secret);
        if (data is not null) req.Content = new StringContent(Json.Write(data), System.Text.Encoding.UTF8, "application/json");
        using var response = await http.SendAsync(req);
        // A 401 on an authenticated call unpairs the player: windows close and the secret is
        // cleared, but Saved.Config is kept.
        if (authenticated && response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
        {
            foreach (var g in running.Values) g.Dispose(); running.Clear();
            Saved.Secret = ""; LocalStore.Save(Saved);
            Diagnostics.Log("pairing-revoked", "Saved monitor assignments retained", null);
            throw new("This Player Computer has been unpaired. Pair it again to continue.");
        }
        var json = await response.Content.ReadAsStringAsync();
        // Uses the body's "error" string as the message; a body that is not JSON or lacks it
        // yields a generic message with the status code.
        if (!response.IsSuccessStatusCode)
        {
            try { throw new(JsonDocument.Parse(json).RootElement.GetProperty("error").GetString()); }
            catch (Exception e) when (e is JsonException or KeyNotFoundException or InvalidOperationException) { throw new($"Could not connect to the organisation ({(int)response.StatusCode})"); }
        }
        // Clone gives an element independent of the parsed document.
        return JsonDocument.Parse(json).RootElement.Clone();
    }
    public async Task Poll()
    {
        // Skips when busy, unpaired or not started, and during backoff unless a candidate layout
        // is under test.
        if (Busy || Saved.Secret == "" || environment is null || (DateTime.UtcNow < retryAt && candidateExpires == 0)) return;
        Busy = true;
        try
        {
            var raw = await Request("sync", new
            {
                screens = MonitorCatalog.Detect(),
                version = Diagnostics.Version,
                architecture = Environment.Is64BitProcess ? "x64" : "x86",
                message = Message,
                protocol = 1,
                appliedRevision,
                attemptedRevision,
                configurationError,
                testId = TestId,
                testOk = TestOk,
                startup = Startup.Enabled,
                power = PowerStatus,
                audioOutputs = AudioOutputs,
                bootId = LocalStore.BootId,
                ack,
                readyGroups,
                acknowledgedControls = commandAck.ToArray(),
                windows = running.Values.SelectMany(g => g.Windows).Select(w => new { assignmentId = w.Assignment.Id, state = w.State, displayId = w.DisplayId, currentItem = w.CurrentItem, drift = w.Drift })
            });
            // Example: server time 1,000,500 ms against local 1,000,000 ms gives an offset of
            // +500.
            var response = Json.Read<SyncResult>(raw.GetRawText());
            ServerOffset = response.ServerTime - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // Identify commands run once per id; the id is remembered in ack.
            if (response.Command?.Action == "identify" && response.Command.Id != ack) { MonitorCatalog.Identify((activeLayout ?? Saved.Config).ScreenNames, response.Command.Seconds, Saved.Name); ack = response.Command.Id; }
            if (response.Command?.Action == "identify-stop" && response.Command.Id != ack) { MonitorCatalog.StopIdentify(); ack = response.Command.Id; }
            // Throwing routes an older revision into the failure path, with backoff, instead of
            // applying it.
            if (response.Revision < Saved.Revision) throw new("Older remote revision ignored; waiting for current settings");
            attemptedRevision = response.Revision; configurationError = "";
            var candidate = response.Candidate;
            var chosen = candidate?.Config ?? response.Config;
            var key = candidate?.Id ?? "revision-" + response.Revision;
            await RefreshPlans(chosen);
            // A new key means a different layout: a candidate is applied with allowMissing false,
            // so all its screens must be present, and only a non-candidate result is saved as the
            // local configuration.
            if (key != activeKey)
            {
                await Apply(chosen, candidate is null);
                activeKey = key; candidateExpires = candidate?.Expires ?? 0; TestId = candidate?.Id ?? ""; TestOk = candidate is not null;
                if (candidate is null) { Saved.Config = chosen; Saved.Revision = response.Revision; LocalStore.Save(Saved); Startup.Set(chosen.Startup); }
            }
            else
            {
                // Same layout: reapplying with allowMissing keeps unchanged groups by signature,
                // then pushes the refreshed plans to every window.
                await Apply(chosen, true);
                await RefreshRendererPlans();
            }
            if (candidate is null)
            {
                // appliedRevision advances only if each assignment runs the expected window count
                // (1 for span, one per screen otherwise), all loaded on stable screens.
                if (chosen.Assignments.All(a => running.TryGetValue(a.Id, out var g) &&
                    g.Windows.Count == (a.GroupMode == "span" ? 1 : a.ScreenIds.Count) &&
                    g.Windows.All(w => w.Loaded && MonitorCatalog.Detect().Any(s => s.Id == w.ScreenId && s.Stable))))
                    appliedRevision = response.Revision;
                else configurationError = "An assigned screen is disconnected or not ready. Its settings are retained; reconnect it to finish applying.";
            }
            // The first fully loaded sync records the boot id; a later fully loaded sync on a
            // different boot records it as RestartVerifiedBoot.
            if (candidate is null && running.Count > 0 && running.Count == Saved.Config.Assignments.Count && running.Values.SelectMany(g => g.Windows).All(w => w.Loaded))
            {
                if (Saved.VerifiedBoot == "") Saved.VerifiedBoot = LocalStore.BootId;
                else if (Saved.VerifiedBoot != LocalStore.BootId) Saved.RestartVerifiedBoot = LocalStore.BootId;
                LocalStore.Save(Saved);
            }
            // Each control id runs once and applies to every group showing that display.
            foreach (var control in response.Controls)
                if (commandAck.Add(control.Id)) foreach (var g in running.Values.Where(g => g.Windows.Any(w => w.DisplayId == control.DisplayId)))
                    {
                        // prepare pauses the group, marks its windows ready and reports the
                        // prepared group name until a start arrives.
                        if (control.Action == "prepare" && control.Data.TryGetProperty("group", out var prepared)) { g.Coordinator?.Control("pause"); foreach (var w in g.Windows) w.State = "ready"; readyGroups[control.DisplayId] = prepared.GetString()!; }
                        else if (control.Action == "start") { readyGroups.Remove(control.DisplayId); var executeAt = control.Data.TryGetProperty("executeAt", out var value) ? Math.Clamp(value.GetInt64() - (DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + ServerOffset), 0, 15000) : 0; await Task.Delay((int)executeAt); g.Coordinator?.Control("resume"); }
                        else g.Coordinator?.Control(control.Action);
                    }
            // Once more than 200 ids are remembered the set is emptied.
            if (commandAck.Count > 200) commandAck.Clear();
            // Events upload only while no candidate is under test, up to 100 per display per sync,
            // and leave the queue only after the server accepts them; failures are ignored while
            // still paired.
            if (candidate is null)
                foreach (var batch in events.ToArray().GroupBy(e => e.DisplayId))
                {
                    try
                    {
                        var sent = batch.Take(100).ToArray();
                        await Request("events/" + Uri.EscapeDataString(batch.Key), new { events = sent.Select(e => e.Data) });
                        foreach (var sentEvent in sent) events.Remove(sentEvent);
                    }
                    catch when (Saved.Secret != "") { }
                }
            Diagnostics.WriteAtomic(Path.Combine(LocalStore.Root, "events.json"), Json.Write(events));
            // Polls every 3 s while identifying or when any plan contains scoreboard content,
            // otherwise every 10 s.
            poll.Interval = MonitorCatalog.Identifying ? 3000 :
                plans.Values.Any(p => p.TryGetProperty("content", out var c) && c.EnumerateArray().Any(c => c.TryGetProperty("type", out var t) && t.GetString() == "scoreboard")) ? 3000 : 10000;
            failures = 0; retryAt = DateTime.MinValue; Diagnostics.LastSync = DateTimeOffset.UtcNow; Diagnostics.NetworkStatus = "Connected"; Diagnostics.SaveHealth();
            Message = candidate is null ? configurationError == "" ? "Connected · screen settings applied" : configurationError : "Testing screen setup · reverts automatically unless activated";
        }
        catch (Exception e)
        {
            configurationError = "Could not apply or synchronise settings. " + e.Message;
            Diagnostics.NetworkStatus = "Disconnected: " + e.GetType().Name;
            Diagnostics.Log("sync-failed", "", e);
            // Backoff doubles per failure up to 5: 10, 20, 40, 80, then 160 s capped at 120 s.
            failures = Math.Min(5, failures + 1);
            retryAt = DateTime.UtcNow.AddSeconds(Math.Min(120, 5 * Math.Pow(2, failures)));
            Message = e.Message;
            // If some window is not loaded and recovery is enabled, the saved layout is reapplied.
            if (running.Values.SelectMany(g => g.Windows).Any(w => !w.Loaded) && Saved.Config.Recovery) { try { await Apply(Saved.Config, true); } catch (Exception ex) { Message = ex.Message; } }
            // Once a candidate's expiry passes by server time, test state is cleared and the saved
            // layout is restored.
            if (candidateExpires > 0 && DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + ServerOffset >= candidateExpires)
            { TestOk = false; TestId = ""; candidateExpires = 0; activeKey = ""; try { await Apply(Saved.Config, true); } catch (Exception ex) { Message = ex.Message; } }
        }
        finally { Busy = false; UpdatePower(); Changed?.Invoke(); }
    }
    /// <summary>
    /// For each display referenced by assignments or regions, fetches the plan (or falls back to
    /// its cache), then downloads any referenced media not already on disk.
    /// </summary>
    async Task RefreshPlans(Layout layout)
    {
        foreach (var id in layout.Assignments.SelectMany(a => a.Regions.Select(r => r.DisplayId).Append(a.DisplayId)).Where(id => id != "").Distinct())
        {
            var path = Path.Combine(LocalStore.Root, "plan-" + Safe(id) + ".json");
            JsonElement plan;
            try
            {
                plan = ClockTrust(await Request("plan/" + Uri.EscapeDataString(id), null), true);
                Diagnostics.WriteAtomic(path, plan.GetRawText());
            }
            catch when (File.Exists(path) && Saved.Secret != "")
            {
                plan = ClockTrust(Diagnostics.Cache<JsonElement>(path, () => throw new IOException("No valid cached plan")), false);
            }
            plans[id] = plan;
            var ids = new HashSet<string>();
            // Walks the JSON tree, adding non-empty string values of known media keys and string
            // items of backgrounds or sponsors arrays into target.
            void CollectAssets(JsonElement node, HashSet<string>? target = null)
            {
                var into = target ?? ids;
                if (node.ValueKind == JsonValueKind.Object)
                    foreach (var property in node.EnumerateObject())
                    {
                        if ((new[] { "asset", "featureImage", "background", "logo", "photo", "gif", "video", "audio", "sponsorLogo" }).Contains(property.Name) &&
                            property.Value.ValueKind == JsonValueKind.String && !string.IsNullOrEmpty(property.Value.GetString()))
                            into.Add(property.Value.GetString()!);
                        if ((property.Name == "backgrounds" || property.Name == "sponsors") && property.Value.ValueKind == JsonValueKind.Array)
                            foreach (var item in property.Value.EnumerateArray())
                                if (item.ValueKind == JsonValueKind.String) into.Add(item.GetString()!);
                        CollectAssets(property.Value, into);
                    }
                else if (node.ValueKind == JsonValueKind.Array)
                    foreach (var item in node.EnumerateArray()) CollectAssets(item, into);
            }
            CollectAssets(plan);
            // Media used only by scoreboard items, and not by other content or the theme, is
            // labelled optional; the label only affects the failure log.
            var optionalSports = new HashSet<string>();
            var required = new HashSet<string>();
            if (plan.TryGetProperty("content", out var rotation))
                foreach (var c in rotation.EnumerateArray())
                    CollectAssets(c, c.TryGetProperty("type", out var t) && t.GetString() == "scoreboard" ? optionalSports : required);
            if (plan.TryGetProperty("theme", out var theme)) CollectAssets(theme, required);
            optionalSports.ExceptWith(required);
            foreach (var asset in ids)
            {
                try
                {
                    // An asset is skipped if its mapped file already exists in the media folder.
                    if (assets.TryGetValue(asset, out var cached) && File.Exists(Path.Combine(shell, "media", Path.GetFileName(new Uri(cached).LocalPath)))) continue;
                    using var request = new HttpRequestMessage(HttpMethod.Get, Saved.Origin + "/api/windows/asset/" + Uri.EscapeDataString(asset));
                    request.Headers.Authorization = new("Bearer", Saved.Secret);
                    // Headers-only completion lets the body stream straight into the file.
                    using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
                    response.EnsureSuccessStatusCode();
                    // The content type picks the extension; any other type throws and is logged
                    // like a failed download.
                    var ext = response.Content.Headers.ContentType?.MediaType switch
                    {
                        "image/png" => ".png",
                        "image/jpeg" => ".jpg",
                        "image/webp" => ".webp",
                        "image/gif" => ".gif",
                        "video/mp4" => ".mp4",
                        "video/webm" => ".webm",
                        "audio/mpeg" => ".mp3",
                        "audio/wav" => ".wav",
                        _ => throw new("Unsupported cached media type")
                    };
                    var filename = Safe(asset) + ext;
                    var destination = Path.Combine(shell, "media", filename);
                    // Writing to ".part" and then moving means a half-written download never takes
                    // the final name.
                    using (var file = File.Create(destination + ".part"))
                        await response.Content.CopyToAsync(file);
                    File.Move(destination + ".part", destination, true);
                    assets[asset] = "https://player.velmevel.local/media/" + filename;
                }
                catch (Exception e)
                {
                    Diagnostics.Log("media-download-failed", optionalSports.Contains(asset) ? "optional scoreboard media" : "display media", e);
                    Message = "Some media is unavailable. Cached content continues; downloads will retry.";
                }
            }
        }
        Diagnostics.WriteAtomic(Path.Combine(LocalStore.Root, "media-map.json"), Json.Write(assets));
    }
    /// <summary>
    /// Re-serialises the plan, setting clockTrusted on every content item's match object; a freshly
    /// fetched plan also gets savedWallAt set to the current time in milliseconds.
    /// </summary>
    static JsonElement ClockTrust(JsonElement plan, bool trusted)
    {
        var root = JsonNode.Parse(plan.GetRawText())!;
        if (root["content"] is JsonArray content) foreach (var item in content)
            if (item?["match"] is JsonObject match) { match["clockTrusted"] = trusted; if (trusted) match["savedWallAt"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(); }
        return JsonDocument.Parse(root.ToJsonString()).RootElement.Clone();
    }
    /// <summary>
    /// Allows at most 100 ASCII letters, digits, '-' or '_', since the id becomes part of a file
    /// name: "team-7_a" passes, "a/b" throws.
    /// </summary>
    static string Safe(string id)
    {
        if (id.Length > 100 || id.Any(c => !char.IsAsciiLetterOrDigit(c) && c != '-' && c != '_')) throw new("Invalid record identity");
        return id;
    }
    /// <summary>
    /// Sends each running window the current plan for its display together with the asset map,
    /// audio device and server offset.
    /// </summary>
    async Task RefreshRendererPlans()
    {
        foreach (var window in running.Values.SelectMany(g => g.Windows))
            if (plans.TryGetValue(window.DisplayId, out var plan))
                window.Send(new { type = "plan", data = plan, assets, audioDeviceId = (activeLayout ?? Saved.Config).AudioOutputDeviceId, offset = ServerOffset });
        await Task.CompletedTask;
    }
    /// <summary>
    /// Validates the layout against detected screens, builds windows only for new or changed
    /// assignments, and commits the swap only once every staged group is loaded and playing.
    /// </summary>
    public async Task Apply(Layout layout, bool allowMissing)
    {
        if (environment is null) return;
        var screens = MonitorCatalog.Detect();
        LayoutRules.Validate(layout, screens, allowMissing);
        var staged = new Dictionary<string, Group>();
        var keep = new HashSet<string>();
        try
        {
            foreach (var a in layout.Assignments)
            {
                // Assignments with a missing or unstable screen are skipped and, not being kept,
                // their running group is disposed at the swap.
                var found = a.ScreenIds.Select(id => screens.SingleOrDefault(s => s.Id == id && s.Stable)).ToArray();
                if (found.Any(s => s is null)) continue;
                var assigned = found.Select(s => s!).ToArray();
                // Assignment, screen and audio settings form the signature; an identical signature
                // with all windows alive and loaded keeps the running group untouched.
                var signature = Json.Write(a) + Json.Write(assigned) + layout.AudioOutputDeviceId;
                if (running.TryGetValue(a.Id, out var old) && old.Signature == signature && old.Windows.All(w => !w.IsDisposed && w.Loaded)) { keep.Add(a.Id); continue; }
                var group = new Group { Signature = signature };
                staged[a.Id] = group;
                // Span mode uses one window over the combined bounds of all assigned screens;
                // other modes open one window per screen.
                foreach (var screen in a.GroupMode == "span" ? assigned.Take(1) : assigned)
                {
                    var displayId = a.GroupMode == "synchronised" ? a.Regions.Single(r => r.ScreenId == screen.Id).DisplayId : a.DisplayId;
                    JsonElement plan = default;
                    // The plan comes from memory, else from its cache file; a display never cached
                    // throws.
                    if (displayId != "" && !plans.TryGetValue(displayId, out plan))
                    {
                        var cachedPath = Path.Combine(LocalStore.Root, "plan-" + Safe(displayId) + ".json");
                        if (!File.Exists(cachedPath)) throw new("Connect once to cache this Display");
                        plan = ClockTrust(Diagnostics.Cache<JsonElement>(cachedPath, () => throw new IOException("No valid cached plan")), false);
                        plans[displayId] = plan;
                    }
                    var rect = a.GroupMode == "span" ? LayoutRules.Bounds(assigned) :
                        a.Mode == "fullscreen" ? screen.Bounds : new(screen.X + a.Geometry.X, screen.Y + a.Geometry.Y, a.Geometry.Width, a.Geometry.Height);
                    // A remembered position applies only if the geometry is unchanged since it was
                    // saved and the rectangle still fits on that screen.
                    if (a.Mode == "window" && a.RememberPosition && Saved.PositionSettings.GetValueOrDefault(a.Id) == Json.Write(a.Geometry) && Saved.Positions.TryGetValue(a.Id, out var remembered))
                    {
                        var expected = new Rectangle(screen.X + remembered.X, screen.Y + remembered.Y, remembered.Width, remembered.Height);
                        if (screen.Bounds.Contains(expected)) rect = expected;
                    }
                    // Starts transparent so nothing shows until the whole layout has succeeded.
                    var window = new PlayerWindow(a, screen, displayId, rect) { Opacity = 0, AudioOutputDeviceId = layout.AudioOutputDeviceId };
                    window.PlaybackEvent += (w, data) =>
                    {
                        // Records events only outside a test, from visible windows, and while the
                        // queue holds fewer than 2000.
                        if (TestId == "" && w.Opacity > 0 && events.Count < MaxPlaybackEvents)
                        {
                            events.Add(new(w.DisplayId, data));
                            Diagnostics.WriteAtomic(Path.Combine(LocalStore.Root, "events.json"), Json.Write(events));
                        }
                    };
                    window.PositionChanged += (_, rect) =>
                    {
                        // Stores the position relative to its screen together with the geometry it
                        // was based on.
                        if (a.RememberPosition) { Saved.Positions[a.Id] = new() { X = rect.X - screen.X, Y = rect.Y - screen.Y, Width = rect.Width, Height = rect.Height }; Saved.PositionSettings[a.Id] = Json.Write(a.Geometry); LocalStore.Save(Saved); }
                    };
                    // A crashed renderer counts as not loaded, so recovery will reapply it.
                    window.Crashed += w => { w.Loaded = false; w.State = "Renderer restarting"; Diagnostics.Log("renderer-crashed", w.Assignment.Id, null); };
                    group.Windows.Add(window); window.Show(); await window.Initialize(environment, shell, plan, assets, ServerOffset);
                }
                // Allows each group 20 s to load and, without external URLs, 25 s for its
                // coordinator to report "playing"; either timeout throws and the staged groups are
                // disposed.
                var deadline = DateTime.UtcNow.AddSeconds(20);
                while (group.Windows.Any(w => !w.Loaded) && DateTime.UtcNow < deadline) await Task.Delay(50);
                if (group.Windows.Any(w => !w.Loaded)) throw new("A display did not become ready. Previous setup has been preserved.");
                if (group.Windows.All(w => w.Assignment.ExternalUrl == "")) { group.Coordinator = new PlaybackCoordinator(group.Windows); deadline = DateTime.UtcNow.AddSeconds(25); while (group.Coordinator.Status != "playing" && DateTime.UtcNow < deadline) await Task.Delay(50); if (group.Coordinator.Status != "playing") throw new("Content did not become ready. Previous setup has been preserved."); }
            }
            // Every running group not kept is replaced or dropped before the staged groups become
            // visible.
            foreach (var key in running.Keys.Where(key => !keep.Contains(key)).ToArray()) { running[key].Dispose(); running.Remove(key); }
            foreach (var (key, group) in staged)
            {
                running[key] = group;
                foreach (var window in group.Windows) window.Opacity = LocalStore.HeadlessTest ? 0 : 1;
            }
            activeLayout = layout;
            if (HasReadyWindows) { Diagnostics.LastPlayback = DateTimeOffset.UtcNow; Diagnostics.SaveHealth(); }
            UpdatePower();
        }
        catch
        {
            foreach (var group in staged.Values) group.Dispose();
            throw;
        }
    }
    public IEnumerable<object> WindowStatus() => running.Values.SelectMany(g => g.Windows).Select(w => new { name = w.Assignment.Name, state = w.State, drift = w.Drift });
    void UpdatePower()
    {
        // Asks to keep screens awake only when the layout has assignments and either nothing runs
        // yet or some window is not "stopped".
        var layout = activeLayout ?? Saved.Config;
        power.Update(layout.KeepScreensAwake, layout.Assignments.Count > 0 &&
            (running.Count == 0 || running.Values.SelectMany(g => g.Windows).Any(w => w.State != "stopped")));
    }
    public void Dispose()
    {
        Diagnostics.Log("engine-stop", "", null);
        // Timers stop before windows and the HTTP client are disposed, so no tick or display event
        // starts new work during teardown.
        recovery.Stop(); recovery.Dispose(); power.Dispose(); poll.Stop(); poll.Dispose(); SystemEvents.DisplaySettingsChanged -= ScreensChanged;
        foreach (var g in running.Values) g.Dispose();
        http.Dispose();
    }
}

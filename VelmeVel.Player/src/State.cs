/*
 * Persists the player's pairing and layout settings as JSON encrypted with DPAPI for the current
 * Windows user, and checks layouts before they are applied or stored. Save validates, encrypts and
 * verifies by decrypting. It then writes a .pending copy, a timestamped backup and finally
 * state.bin, keeping the replaced file as .previous. Load walks those files in a fixed order and
 * returns the first that decrypts and validates, and both methods hold the DurableFiles lock on
 * state.bin for their whole run. LayoutRules.Validate is shared: with live screens it enforces
 * placement rules, and during load it runs with no screens and with missing screens allowed.
 */
using System.Drawing;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace VelmeVel.Player;
/// <summary>
/// Server sync response; configRevision and layout are the JSON names of Revision and Config.
/// </summary>
public class SyncResult
{
    [System.Text.Json.Serialization.JsonPropertyName("configRevision")] public int Revision { get; set; }
    public Candidate? Candidate { get; set; }
    public RemoteCommand? Command { get; set; }
    public long ServerTime { get; set; }
    public List<PlaybackControl> Controls { get; set; } = [];
    [System.Text.Json.Serialization.JsonPropertyName("layout")] public Layout Config { get; set; } = new();
}
/// <summary>
/// The persisted record. SchemaVersion 1 is raised to 2 in memory on load and is always written as
/// 2 on save.
/// </summary>
public class SavedState
{
    public int Revision { get; set; } = 0;
    public int SchemaVersion { get; set; } = 1;
    public string Origin { get; set; } = "";
    public string Secret { get; set; } = "";
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public Layout Config { get; set; } = new();
    public string VerifiedBoot { get; set; } = "";
    public string RestartVerifiedBoot { get; set; } = "";
    public Dictionary<string, string> PositionSettings { get; set; } = [];
    public Dictionary<string, Geometry> Positions { get; set; } = [];
}
public static class LocalStore
{
    /// <summary>
    /// When set, redirects Root and skips the player-settings.json channel check in Load.
    /// </summary>
    internal static string? TestRoot;
    internal static bool HeadlessTest;
    public static string Root => TestRoot ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VelmeVel", "Player");
    /// <summary>
    /// Current UTC time minus system uptime at minute resolution, which approximates when the
    /// machine started.
    /// </summary>
    public static string BootId => DateTimeOffset.UtcNow.AddMilliseconds(-Environment.TickCount64).ToString("yyyyMMddHHmm");
    public static string RecoveryStatus { get; private set; } = "Not checked";
    /// <summary>
    /// Per-file outcome of the last Load, keyed by file name: either "Valid", or the exception type
    /// name plus its HResult as eight hex digits.
    /// </summary>
    public static Dictionary<string, string> ValidationResults { get; } = [];
    /// <summary>
    /// True only for the production channel when the saved origin's host is the test host, compared
    /// case-insensitively. An unparsable origin gives false.
    /// </summary>
    internal static bool NeedsLivePairing(string origin, string? channel)
    {
        return channel == "production" && Uri.TryCreate(origin, UriKind.Absolute, out var uri) && uri.Host.Equals("signage-test.example", StringComparison.OrdinalIgnoreCase);
    }
    static SavedState Decode(byte[] bytes)
    {
        // Decryption is bound to the current Windows user, so a file from another account or
        // machine fails here and counts as invalid.
        var state = Json.Read<SavedState>(Encoding.UTF8.GetString(ProtectedData.Unprotect(bytes, null, DataProtectionScope.CurrentUser)));
        Validate(state);
        // The upgrade happens after validation, which accepts versions 1 and 2.
        if (state.SchemaVersion == 1) state.SchemaVersion = 2;
        return state;
    }
    /// <summary>
    /// Throws JsonException for anything Load must reject, which moves the search on to the next
    /// candidate file.
    /// </summary>
    static void Validate(SavedState state)
    {
        if (state.SchemaVersion < 1 || state.SchemaVersion > 2) throw new JsonException("Unsupported configuration schema");
        // A document that sets these members to null explicitly would otherwise get through
        // deserialisation and fail later, in code that assumes they are present.
        if (state.Secret is null || state.Origin is null || state.Id is null || state.Config is null || state.Config.Assignments is null || state.Positions is null || state.PositionSettings is null || state.Config.ScreenNames is null || state.Config.Assignments.Any(a => a is null || a.ScreenIds is null || a.Geometry is null || a.Canvas is null || a.Regions is null || a.ScreenIds.Any(x => x is null)))
            throw new JsonException("Invalid saved configuration");
        if (state.Secret != "" && (!Uri.TryCreate(state.Origin, UriKind.Absolute, out var uri) || uri.Scheme != "https" && !uri.IsLoopback))
            throw new JsonException("Invalid paired origin");
        // No screens are passed and missing screens are allowed, so every assignment stops at the
        // missing-screen check and only the structural rules run. That is why window size is
        // checked again on the next line.
        LayoutRules.Validate(state.Config, [], true);
        if (state.Config.Assignments.Any(a => a.Geometry.Width < 1 || a.Geometry.Height < 1)) throw new JsonException("Invalid window dimensions");
    }
    /// <summary>
    /// Search order: state.bin, then state.bin.previous, then timestamped backups newest first by
    /// write time, then the .pending and .new files.
    /// </summary>
    static IEnumerable<string> Candidates(string path) => new[] { path, path + ".previous" }.Concat(Directory.GetFiles(Root, "state.backup-*.bin").OrderByDescending(File.GetLastWriteTimeUtc)).Concat(new[] { path + ".pending", path + ".new" });
    public static SavedState Load()
    {
        Directory.CreateDirectory(Root);
        var path = Path.Combine(Root, "state.bin");
        // The lock is held until the method returns, covering the whole search.
        using var _ = DurableFiles.Lock(path);
        ValidationResults.Clear();
        SavedState? loaded = null;
        foreach (var candidate in Candidates(path))
        {
            if (!File.Exists(candidate)) continue;
            // The first candidate that decrypts and validates wins, and later files are not read.
            try { var state = Decode(File.ReadAllBytes(candidate)); ValidationResults[Path.GetFileName(candidate)] = "Valid"; loaded = state; RecoveryStatus = candidate == path ? "Saved configuration loaded" : "Recovered settings from " + Path.GetFileName(candidate); Diagnostics.Log("configuration-loaded", RecoveryStatus); break; }
            catch (Exception error) { ValidationResults[Path.GetFileName(candidate)] = error.GetType().Name + " " + error.HResult.ToString("X8"); Diagnostics.Log("configuration-invalid", Path.GetFileName(candidate), error); try { Diagnostics.Preserve(candidate); } catch (Exception preserveError) { Diagnostics.Log("preserve-failed", Path.GetFileName(candidate), preserveError); } }
        }
        if (loaded is null)
        {
            // No entries means no candidate file existed; any entry means every existing file
            // failed. In both cases an empty SavedState is returned.
            RecoveryStatus = ValidationResults.Count == 0 ? "No saved configuration" : "Saved configuration cannot be recovered. In Admin > Player Computers choose Recover connection for the existing computer, then enter its new code. Existing server screen assignments are retained.";
            return new SavedState();
        }
        var settingsPath = Path.Combine(AppContext.BaseDirectory, "player-settings.json");
        // This check is skipped under TestRoot. If the shipped settings name the production
        // channel and the saved origin is the test host, the loaded secret and layout are dropped
        // and a fresh state with the live origin is returned.
        if (TestRoot is null && File.Exists(settingsPath))
        {
            using var settings = JsonDocument.Parse(File.ReadAllText(settingsPath));
            if (settings.RootElement.TryGetProperty("channel", out var ch) && NeedsLivePairing(loaded.Origin, ch.GetString() ?? ""))
            {
                RecoveryStatus = "Test environment settings retained. Pair with the live organisation to continue.";
                return new() { Origin = "https://signage.example" };
            }
        }
        return loaded;
    }
    public static void Save(SavedState state)
    {
        Directory.CreateDirectory(Root);
        var path = Path.Combine(Root, "state.bin");
        using var guard = DurableFiles.Lock(path);
        // Validation throws before anything touches disk. The round trip through Decode proves the
        // encrypted bytes can be read back and pass validation.
        Validate(state);
        state.SchemaVersion = 2;
        var plain = Json.Write(state);
        var encrypted = ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), null, DataProtectionScope.CurrentUser);
        Decode(encrypted);
        if (File.Exists(path))
        {
            // If the current file decodes to identical JSON, the method returns here with nothing
            // written and RecoveryStatus unchanged. Otherwise the file's raw bytes become
            // .previous. An unreadable current file is logged, and the save continues without
            // refreshing .previous.
            try { var oldBytes = File.ReadAllBytes(path); if (Json.Write(Decode(oldBytes)) == plain) return; DurableFiles.Write(path + ".previous", oldBytes); }
            catch (Exception error) { Diagnostics.Log("configuration-backup-retained", "", error); }
        }
        // The .pending copy is written and read back before anything else. If the process stops
        // after this, Load still finds the new state as its last candidate.
        DurableFiles.Write(path + ".pending", encrypted);
        Decode(File.ReadAllBytes(path + ".pending"));
        // A timestamp to the tick plus a GUID keeps backup names unique, even for saves made in
        // the same instant.
        var timestamp = DateTime.UtcNow.ToString("yyyyMMddHHmmssfffffff") + "-" + Guid.NewGuid().ToString("N");
        DurableFiles.Write(Path.Combine(Root, "state.backup-" + timestamp + ".bin"), encrypted);
        DurableFiles.Write(path, encrypted);
        // state.bin now holds the new data, so .pending is no longer needed.
        File.Delete(path + ".pending");
        // Keeps the eight newest backups by write time, which include the one just written.
        foreach (var old in Directory.GetFiles(Root, "state.backup-*.bin").OrderByDescending(File.GetLastWriteTimeUtc).Skip(8)) File.Delete(old);
        RecoveryStatus = "Saved configuration validated";
    }
}
public static class LayoutRules
{
    /// <summary>
    /// Returns the smallest rectangle covering all the screens. Two 1920×1080 screens at 0,0 and
    /// 1920,0 give 0,0 to 3840,1080; an empty sequence throws from Min.
    /// </summary>
    public static Rectangle Bounds(IEnumerable<PhysicalScreen> screens)
    {
        var all = screens.ToArray();
        return Rectangle.FromLTRB(all.Min(s => s.X), all.Min(s => s.Y), all.Max(s => s.X + s.Width), all.Max(s => s.Y + s.Height));
    }
    /// <summary>
    /// Throws on the first broken rule. Structural rules run for every assignment, but placement
    /// rules run only when every selected screen is present and Stable.
    /// </summary>
    public static void Validate(Layout layout, IReadOnlyList<PhysicalScreen> screens, bool allowMissing = false)
    {
        if (layout.Assignments.Count > 16) throw new Exception("Too many display assignments");
        var used = new Dictionary<string, bool>();
        var assignmentIds = new HashSet<string>();
        foreach (var a in layout.Assignments)
        {
            // One message covers both a repeated id and an id that is not 1 to 80 letters, digits,
            // underscores or hyphens.
            if (!assignmentIds.Add(a.Id) || !Regex.IsMatch(a.Id, "^[A-Za-z0-9_-]{1,80}$")) throw new Exception("Duplicate assignment");
            if (!new[] { "single", "span", "repeat", "synchronised" }.Contains(a.GroupMode) || !new[] { "fullscreen", "window", "borderless" }.Contains(a.Mode)) throw new Exception("Unsupported presentation mode");
            // single needs exactly one screen, every other group mode needs at least two, and no
            // screen may repeat.
            if (a.ScreenIds.Distinct().Count() != a.ScreenIds.Count || a.ScreenIds.Count < (a.GroupMode == "single" ? 1 : 2) || (a.GroupMode == "single" && a.ScreenIds.Count != 1)) throw new Exception("Choose the required screens");
            if (!new[] { "contain", "cover", "fill" }.Contains(a.Fit)) throw new Exception("Unsupported picture fitting");
            // A Display is required unless the assignment shows an external page or is
            // synchronised. A synchronised assignment instead needs one Region per screen, each
            // naming its screen once and giving a Display.
            if (a.ExternalUrl == "" && a.GroupMode != "synchronised" && string.IsNullOrWhiteSpace(a.DisplayId)) throw new Exception("Choose a Display");
            if (a.GroupMode == "synchronised" && (a.Regions.Count != a.ScreenIds.Count || a.Regions.Select(r => r.ScreenId).Distinct().Count() != a.Regions.Count || a.Regions.Any(r => !a.ScreenIds.Contains(r.ScreenId) || string.IsNullOrWhiteSpace(r.DisplayId)))) throw new Exception("Choose one Display for each group screen");
            if (a.Bezel is < 0 or > 200) throw new Exception("Invalid bezel compensation");
            // A canvas is optional, but when present it must list each selected screen exactly
            // once.
            if (a.Canvas.Count > 0 && (a.Canvas.Count != a.ScreenIds.Count || a.Canvas.Select(c => c.ScreenId).Distinct().Count() != a.Canvas.Count)) throw new Exception("Canvas must contain each screen once");
            // Screens are matched by id and must be Stable, so an unstable or absent screen counts
            // as missing.
            var selectedScreens = a.ScreenIds.Select(id => screens.SingleOrDefault(s => s.Id == id && s.Stable)).ToArray();
            if (selectedScreens.Any(s => s is null) && !allowMissing) throw new Exception("A selected screen is unavailable. Reconnect it before applying this layout.");
            // When allowMissing is set, missing screens end this assignment's checks, skipping the
            // URL, canvas, span and window rules.
            if (selectedScreens.Any(s => s is null)) continue;
            var found = selectedScreens.Select(s => s!).ToArray();
            // A full assignment owns its screens. Two windowed single assignments may share a
            // screen, but a fullscreen or grouped assignment throws if it meets any earlier claim
            // on that screen, as does any assignment meeting an earlier full claim.
            var full = a.Mode == "fullscreen" || a.GroupMode != "single";
            foreach (var screen in found)
            {
                if (used.TryGetValue(screen.Id, out var previousFull) && (full || previousFull)) throw new Exception("Screen has conflicting assignments");
                used[screen.Id] = full;
            }
            // The external page needs an absolute http or https URL without user info, and only on
            // a single screen.
            if (a.ExternalUrl != "" && (!Uri.TryCreate(a.ExternalUrl, UriKind.Absolute, out var u) || !new[] { "http", "https" }.Contains(u.Scheme) || u.UserInfo != "" || a.GroupMode != "single")) throw new Exception("Invalid CCTV webpage");
            if (a.Canvas.Count > 0)
            {
                var regions = a.Canvas.Select(c =>
                {
                    var s = found.SingleOrDefault(x => x.Id == c.ScreenId) ?? throw new Exception("Unknown canvas screen");
                    // Each canvas region takes its screen's pixel size and must fit inside a
                    // 16384-pixel square; regions may not intersect.
                    if (c.X < 0 || c.Y < 0 || c.X + s.Width > 16384 || c.Y + s.Height > 16384) throw new Exception("Canvas is outside supported bounds");
                    return new Rectangle(c.X, c.Y, s.Width, s.Height);
                }).ToArray();
                for (int i = 0; i < regions.Length; i++)
                    for (int j = i + 1; j < regions.Length; j++)
                        if (regions[i].IntersectsWith(regions[j])) throw new Exception("Canvas screen regions overlap");
            }
            if (a.GroupMode == "span")
            {
                var combined = Bounds(found);
                // Tests contiguity by requiring the screens' areas to add up to their bounding
                // box. Two 1920×1080 screens side by side give 4147200 = 3840 × 1080, while a
                // 100-pixel gap makes the box 3940 × 1080 and fails. Scales must also match, and
                // the box must fit within 16384.
                if (found.Any(s => s.Scale != found[0].Scale) || found.Sum(s => (long)s.Width * s.Height) != (long)combined.Width * combined.Height || combined.Width > 16384 || combined.Height > 16384) throw new Exception("Span needs contiguous screens with matching scaling");
                // Areas can also add up when an overlap offsets a gap, so overlaps are rejected
                // separately.
                for (int i = 0; i < found.Length; i++) for (int j = i + 1; j < found.Length; j++) if (found[i].Bounds.IntersectsWith(found[j].Bounds)) throw new Exception("Screen rectangles overlap");
            }
            if (a.GroupMode == "single" && a.Mode != "fullscreen")
            {
                var g = a.Geometry;
                // Window geometry is relative to the selected screen: at least 160×120, starting
                // at or after its origin and ending inside its width and height.
                if (g.X < 0 || g.Y < 0 || g.Width < 160 || g.Height < 120 || g.X + g.Width > found[0].Width || g.Y + g.Height > found[0].Height) throw new Exception("Window is outside its selected screen");
            }
        }
    }
}

/*
 * Keeps the player's diagnostics. Clean masks links, credential values and the user's profile path
 * in every log line and support-bundle entry. Log appends to a size-rotated file under one lock.
 * Cache reads a JSON file or its .previous backup and quarantines whatever fails to parse.
 * RestoreHealth and SaveHealth use Cache and WriteAtomic to carry the sync and playback times
 * across restarts, and Export zips system, health, screen, layout and log data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace VelmeVel.Player;

public static class Diagnostics
{
    public const string Version = "0.2.14";
    public static DateTimeOffset? LastSync;
    public static DateTimeOffset? LastPlayback;
    static readonly object gate = new();
    /// <summary>
    /// Time of the last SaveHealth attempt; because it starts at its default value, the first call
    /// always writes.
    /// </summary>
    static DateTimeOffset healthWritten;
    public static string NetworkStatus = "Not connected";
    public static string Clean(string text)
    {
        text = Regex.Replace(text, @"https?://[^\s""<>]+", "[URL]", RegexOptions.IgnoreCase);
        // The whole match is replaced, prefix included, so "token=abc123, x" becomes
        // "[credential], x"; the value ends at whitespace, a comma or a semicolon.
        text = Regex.Replace(text, @"(?i)(bearer\s+|(?:secret|token|password|code)\s*[:=]\s*)[^\s,;]+", "[credential]");
        var user = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // The length check matters because Replace throws when the search string is empty.
        return user.Length > 0 ? text.Replace(user, "[user]", StringComparison.OrdinalIgnoreCase) : text;
    }
    public static void Log(string stage, string detail = "", Exception? error = null)
    {
        try
        {
            lock (gate)
            {
                var directory = Path.Combine(LocalStore.Root, "logs");
                Directory.CreateDirectory(directory);
                var path = Path.Combine(directory, "player.log");
                // Past 2,000,000 bytes the log rotates before appending: .2 moves over .3, .1
                // moves to .2 and the live file becomes .1, so three old files are kept.
                if (File.Exists(path) && new FileInfo(path).Length > 2_000_000)
                {
                    for (var i = 3; i >= 1; i--)
                    {
                        var source = i == 1 ? path : path + "." + (i - 1);
                        if (File.Exists(source)) File.Move(source, path + "." + i, true);
                    }
                }
                // An error adds only its type name, its HRESULT as eight hex digits and its
                // cleaned stack trace, never its message; any failure inside Log is swallowed.
                File.AppendAllText(path, $"{DateTimeOffset.UtcNow:O} {Clean(stage + " " + detail)}{(error == null ? "" : " " + error.GetType().Name + " HRESULT=" + error.HResult.ToString("X8") + " " + Clean(error.StackTrace ?? ""))}{Environment.NewLine}");
            }
        }
        catch { }
    }
    public static void WriteAtomic(string path, string value) => DurableFiles.Text(path, value);
    public static void Preserve(string path)
    {
        if (!File.Exists(path)) return;
        // The copy is named by the first 16 hex digits of the content's SHA-256, so identical
        // damaged content is kept once and each different version gets its own copy.
        var suffix = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))).Substring(0, 16);
        var copy = path + ".invalid-" + suffix;
        if (!File.Exists(copy)) File.Copy(path, copy);
        Log("damaged-file-preserved", Path.GetFileName(path));
    }
    public static T? Cache<T>(string path, Func<T> empty)
    {
        // The main file is tried before .previous. A file that fails to parse, including a JSON
        // null because Json.Read throws on it, is logged and quarantined, and empty() is used only
        // when neither file yields a value.
        foreach (var candidate in new[] { path, path + ".previous" })
        {
            if (!File.Exists(candidate)) continue;
            try { return Json.Read<T>(File.ReadAllText(candidate)); }
            catch (Exception error)
            {
                Log("cache-invalid", Path.GetFileName(candidate), error);
                try { Preserve(candidate); }
                catch (Exception copyError) { Log("cache-preserve-failed", Path.GetFileName(candidate), copyError); }
            }
        }
        return empty();
    }
    public static void RestoreHealth()
    {
        var health = Cache(Path.Combine(LocalStore.Root, "health.json"), () => new Dictionary<string, DateTimeOffset?>());
        LastSync = health.GetValueOrDefault("lastSuccessfulSync");
        LastPlayback = health.GetValueOrDefault("lastSuccessfulPlayback");
    }
    public static void SaveHealth()
    {
        // At most one save runs per minute; the stamp is set before writing, so a failed write
        // also waits out the minute.
        if (DateTimeOffset.UtcNow - healthWritten < TimeSpan.FromMinutes(1)) return;
        healthWritten = DateTimeOffset.UtcNow;
        try { WriteAtomic(Path.Combine(LocalStore.Root, "health.json"), Json.Write(new { lastSuccessfulSync = LastSync, lastSuccessfulPlayback = LastPlayback })); }
        catch (Exception error) { Log("health-save-failed", "health.json", error); }
    }
    public static void Export(string destination, SavedState saved)
    {
        using var zip = System.IO.Compression.ZipFile.Open(destination, System.IO.Compression.ZipArchiveMode.Create);
        void Add(string name, string text)
        {
            var entry = zip.CreateEntry(name);
            using var writer = new StreamWriter(entry.Open());
            writer.Write(Clean(text));
        }
        Add("system.txt", $"ZalvaLix {Version}\nWindows: {Environment.OSVersion}\nOS 64-bit: {Environment.Is64BitOperatingSystem}\nProcess 64-bit: {Environment.Is64BitProcess}\nStartup registered: {Startup.Enabled}\nPaired: {saved.Secret.Length > 0}\nAssignments: {saved.Config.Assignments.Count}\nRecovery enabled: {saved.Config.Recovery}\n");
        var healthPath = Path.Combine(LocalStore.Root, "health.json");
        // Health is re-read through Cache, and any failure leaves the entry out.
        if (File.Exists(healthPath)) { try { Add("last-health.json", Json.Write(Cache(healthPath, () => new JsonElement()))); } catch { } }
        using (var client = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\VelmeVelPlayer"))
            Add("recovery.json", Json.Write(new { LocalStore.RecoveryStatus, LocalStore.ValidationResults, LastSync, LastPlayback, NetworkStatus, saved.SchemaVersion, client = client?.GetValue("DisplayVersion") }));
        // If detection fails, only the exception type name is recorded.
        try { Add("screens.json", Json.Write(MonitorCatalog.Detect().Select(s => new { s.Id, s.X, s.Y, s.Width, s.Height, s.Scale, s.Primary, s.Stable }))); }
        catch (Exception error) { Add("screens.txt", error.GetType().Name); }
        Add("layout-summary.json", Json.Write(saved.Config.Assignments.Select(a => new { a.Id, a.ScreenIds, a.Mode, a.GroupMode, a.Geometry, a.AlwaysOnTop, hasExternalUrl = a.ExternalUrl != "" })));
        var logs = Path.Combine(LocalStore.Root, "logs");
        // The *.log* pattern matches the live log and its rotated copies; a file that cannot be
        // read is skipped.
        if (Directory.Exists(logs))
            foreach (var file in Directory.GetFiles(logs, "*.log*"))
                try { Add("logs/" + Path.GetFileName(file), File.ReadAllText(file)); } catch (IOException) { }
    }
}

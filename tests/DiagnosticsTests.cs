/*
 * Tests the player's Diagnostics helpers against a fresh store root from StoreTest: masking text,
 * recovering a damaged JSON cache through its .previous copy, rotating the log, and exporting the
 * diagnostics archive. Each test writes files under Root, calls one Diagnostics method and then
 * reads the files it leaves behind.
 */
using VelmeVel.Player;

namespace VelmeVel.Tests;

public class DiagnosticsTests : StoreTest
{
    [Fact]
    public void CleanMasksLinksCredentialsAndProfile()
    {
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // The profile path is upper-cased, so the expected [user] shows that the match ignores
        // letter case. The URL with its query becomes [URL], and each of the Bearer value, token=
        // and Password: values becomes [credential], while the punctuation after them stays.
        var text = Diagnostics.Clean($"GET https://org.example/api?x=1 Bearer abc.def token=xyz, Password: hunter2; at {profile.ToUpperInvariant()}/logs");
        Assert.Equal("GET [URL] [credential] [credential], [credential]; at [user]/logs", text);
    }

    [Fact]
    public void CacheQuarantinesDamagedFileAndFallsBack()
    {
        // The main file is not valid JSON. Cache moves it aside under a .invalid- suffix and
        // returns the .previous copy, so "a" reads "b".
        var path = Path.Combine(Root, "media-map.json");
        File.WriteAllText(path, "{broken");
        File.WriteAllText(path + ".previous", """{"a":"b"}""");
        Assert.Equal("b", Diagnostics.Cache(path, () => new Dictionary<string, string>())!["a"]);
        var kept = Assert.Single(Directory.GetFiles(Root, "media-map.json.invalid-*"));
        Assert.Equal("{broken", File.ReadAllText(kept));
        // With .previous now holding JSON null, that copy is moved aside too, and the factory's
        // empty dictionary comes back.
        File.WriteAllText(path + ".previous", "null");
        Assert.Empty(Diagnostics.Cache(path, () => new Dictionary<string, string>())!);
        Assert.Single(Directory.GetFiles(Root, "media-map.json.previous.invalid-*"));
    }

    [Fact]
    public void LogRotatesKeepingThreeOldFiles()
    {
        var log = Path.Combine(Root, "logs", "player.log");
        Directory.CreateDirectory(Path.GetDirectoryName(log)!);
        // Each round refills the log with 2,000,001 bytes before Log writes. Five rounds rotate it
        // more times than the three kept copies can hold, so .3 exists and .4 never appears.
        for (var i = 0; i < 5; i++) { File.WriteAllText(log, new string('x', 2_000_001)); Diagnostics.Log("stage", "token=secret"); }
        Assert.True(File.Exists(log + ".3"));
        Assert.False(File.Exists(log + ".4"));
        Assert.EndsWith("stage [credential]" + Environment.NewLine, File.ReadAllText(log));
    }

    [Fact]
    public void ExportZipLeavesOutPairingSecretAndCleansLogs()
    {
        Diagnostics.Log("sync-failed", "https://org.example/api/windows/sync?token=abc");
        var zip = Path.Combine(Root, "diagnostics.zip");
        // The export gets a pairing secret and a camera URL. The archive must hold neither, only
        // the facts that pairing exists (Paired: True) and that a URL was set. The logged sync URL
        // must be masked too.
        Diagnostics.Export(zip, new SavedState { Secret = "pairing-secret-123", Config = new() { Assignments = [new() { Id = "lobby", ExternalUrl = "https://cam.example" }] } });
        using var archive = System.IO.Compression.ZipFile.OpenRead(zip);
        // The archive's entry names must all come from these five, so any extra file fails the
        // test.
        Assert.Subset(archive.Entries.Select(e => e.FullName).ToHashSet(), new HashSet<string> { "system.txt", "recovery.json", "screens.json", "layout-summary.json", "logs/player.log" });
        var all = string.Concat(archive.Entries.Select(e => new StreamReader(e.Open()).ReadToEnd()));
        Assert.DoesNotContain("pairing-secret-123", all);
        Assert.DoesNotContain("org.example", all);
        Assert.Contains("Paired: True", all);
        Assert.Contains("\"hasExternalUrl\":true", all);
    }
}

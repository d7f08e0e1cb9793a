using System.Diagnostics;
using System.IO.Compression;
using System.Reflection;
using System.Xml.Linq;
using VelmeVel.Installer;

namespace VelmeVel.Tests;

public class InstallerTests : IDisposable
{
    readonly string root = Path.Combine(Path.GetTempPath(), "VelmeVel-installer-" + Guid.NewGuid().ToString("N"));
    public void Dispose() { try { Directory.Delete(root, true); } catch { } }

    [Fact]
    public void EmbeddedPayloadHoldsEveryRequiredFile()
    {
        using var zip = new ZipArchive(typeof(Package).Assembly.GetManifestResourceStream("player.zip")!);
        Assert.Empty(Package.Required.Except(zip.Entries.Select(e => e.FullName.Replace("\\", "/"))));
    }

    [Fact]
    public async Task InstallsFreshThenUpgradesKeepingThePreviousRelease()
    {
        var target = Path.Combine(root, "Player");
        Assert.Null(await Package.Install(target));
        Package.ValidateFolder(target);
        File.WriteAllText(Path.Combine(target, "marker.txt"), "previous");
        var previous = await Package.Install(target);
        Assert.True(File.Exists(Path.Combine(previous!, "marker.txt")));
        Assert.False(File.Exists(Path.Combine(target, "marker.txt")));
        Assert.Empty(Directory.GetDirectories(root, "Player.setup-*"));
    }

    [Fact]
    public async Task ValidateFolderRefusesAMissingFile()
    {
        var target = Path.Combine(root, "Player");
        await Package.Install(target);
        File.Delete(Path.Combine(target, "shell", "renderer.html"));
        Assert.Equal("The package is incomplete: shell/renderer.html", Assert.Throws<IOException>(() => Package.ValidateFolder(target)).Message);
    }

    /// <summary>Package.Install run from a copy of the installer whose embedded player.zip has been changed.</summary>
    static Task<string?> InstallChanged(string target, Action<ZipArchive> change)
    {
        using var payload = new MemoryStream();
        typeof(Package).Assembly.GetManifestResourceStream("player.zip")!.CopyTo(payload);
        using (var zip = new ZipArchive(payload, ZipArchiveMode.Update, true)) change(zip);
        using var installer = Mono.Cecil.AssemblyDefinition.ReadAssembly(typeof(Package).Assembly.Location);
        var resources = installer.MainModule.Resources;
        resources.Remove(resources.Single(r => r.Name == "player.zip"));
        resources.Add(new Mono.Cecil.EmbeddedResource("player.zip", Mono.Cecil.ManifestResourceAttributes.Public, payload.ToArray()));
        using var changed = new MemoryStream(); installer.Write(changed);
        var install = Assembly.Load(changed.ToArray()).GetType(typeof(Package).FullName)!.GetMethod(nameof(Package.Install))!;
        return (Task<string?>)install.Invoke(null, [target, null])!;
    }
    static void Add(ZipArchive zip, string name, string text) { using var writer = new StreamWriter(zip.CreateEntry(name).Open()); writer.Write(text); }

    [Fact]
    public async Task RefusesAnEntryOutsideTheStagingFolder()
    {
        var target = Path.Combine(root, "Player");
        var error = await Assert.ThrowsAsync<IOException>(() => InstallChanged(target, zip => Add(zip, "../escape.txt", "outside")));
        Assert.Equal("Invalid package entry", error.Message);
        Assert.False(File.Exists(Path.Combine(root, "escape.txt")));
        Assert.False(Directory.Exists(target));
    }

    [Fact]
    public async Task StagedPlayerFailingItsSelfTestLeavesTheInstallationAsItWas()
    {
        var target = Path.Combine(root, "Player");
        await Package.Install(target);
        File.WriteAllText(Path.Combine(target, "marker.txt"), "installed");
        var error = await Assert.ThrowsAsync<IOException>(() => InstallChanged(target, zip =>
        {
            zip.GetEntry("Microsoft.Web.WebView2.Core.dll")!.Delete();
            Add(zip, "Microsoft.Web.WebView2.Core.dll", "not an assembly");
        }));
        Assert.StartsWith("The packaged Player cannot run", error.Message);
        Assert.True(File.Exists(Path.Combine(target, "marker.txt")));
        Assert.Empty(Directory.GetDirectories(root, "Player.previous-*"));
    }

    /// <summary>The install window run as its own process in a new HOME, its button pressed with xdotool.</summary>
    [Fact]
    public void InstallWindowRegistersAndStartsTheInstalledPlayer()
    {
        var home = Directory.CreateDirectory(Path.Combine(root, "home")).FullName;
        var start = new ProcessStartInfo("mono", "VelmeVelInstaller.exe") { WorkingDirectory = AppContext.BaseDirectory, UseShellExecute = false };
        start.EnvironmentVariables["HOME"] = home;
        using var installer = Process.Start(start)!;
        try
        {
            // Enter presses the window's AcceptButton, "Install & continue".
            using (var press = Process.Start("xdotool", "search --sync --name \"Install Player\" windowfocus --sync key Return")!) press.WaitForExit();
            Assert.True(installer.WaitForExit(120000));
            var target = Path.Combine(home, ".local/share/Programs/VelmeVelPlayer");
            var exe = Path.Combine(target, "VelmeVelPlayer.exe");
            Assert.Equal($"\"{exe}\" --background", Value(home, "run", "VelmeVelPlayer"));
            Assert.Equal("VelmeVel Player", Value(home, "uninstall/velmevelplayer", "DisplayName"));
            Assert.Equal(target, Value(home, "uninstall/velmevelplayer", "InstallLocation"));
            Assert.EndsWith($"-File \"{target}/uninstall.ps1\"", Value(home, "uninstall/velmevelplayer", "UninstallString"));
            Assert.EndsWith("installed-player-running", File.ReadAllLines(Path.Combine(home, ".local/share/VelmeVel/Player/logs/installer.log")).Last());
            Assert.Contains(Running(home).Values, command => command.Contains(exe));
        }
        finally { if (!installer.HasExited) installer.Kill(); foreach (var id in Running(home).Keys) try { Process.GetProcessById(id).Kill(); } catch { } }
    }
    /// <summary>A value as Mono's registry keeps it under HOME/.mono.</summary>
    static string? Value(string home, string key, string name) =>
        XDocument.Load(Path.Combine(home, ".mono/registry/CurrentUser/software/microsoft/windows/currentversion", key, "values.xml"))
            .Root!.Elements("value").FirstOrDefault(v => (string?)v.Attribute("name") == name)?.Value;
    /// <summary>The processes whose command line names a path under home (the player and its browsers), by id.</summary>
    static Dictionary<int, string> Running(string home) => Directory.GetDirectories("/proc").Select(Path.GetFileName).Where(d => d.All(char.IsDigit))
        .Select(d => { try { return (id: int.Parse(d), command: File.ReadAllText($"/proc/{d}/cmdline").Replace('\0', ' ')); } catch { return (id: 0, command: ""); } })
        .Where(p => p.command.Contains(home)).ToDictionary(p => p.id, p => p.command);
}

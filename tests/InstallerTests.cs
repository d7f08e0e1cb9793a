using System.IO.Compression;
using System.Reflection;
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
}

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
}

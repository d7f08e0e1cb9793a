using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using VelmeVel.Player;

namespace VelmeVel.Tests;

/// <summary>The player's engine against the website stand-in, as the setup page's pair action drives it.</summary>
public class WebsiteTests : StoreTest
{
    [Fact]
    public void PairsSyncsDownloadsMediaAndUnpairsOn401()
    {
        var data = Path.Combine(Root, "site");
        foreach (var file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "../../../../stubs/website/sample"), "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(data, file.Substring(file.IndexOf("sample") + 7));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!); File.Copy(file, target);
        }
        var screen = MonitorCatalog.Detect().First();
        File.WriteAllText(Path.Combine(data, "layout.json"), Json.Write(new Layout { KeepScreensAwake = false, Startup = false,
            Assignments = [new() { Id = "lobby-window", DisplayId = "lobby", Mode = "window", ScreenIds = [screen.Id], Geometry = new() { Width = 640, Height = 360 } }] }));
        var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start(); var port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
        var origin = "http://127.0.0.1:" + port;
        using var website = Process.Start(new ProcessStartInfo("mono", $"VelmeVelWebsite.exe --urls {origin} --data \"{data}\"") { WorkingDirectory = AppContext.BaseDirectory, UseShellExecute = false })!;
        LocalStore.HeadlessTest = true;
        string? failure = null;
        using var host = new Form { Opacity = 0, ShowInTaskbar = false };
        host.Shown += async (_, _) =>
        {
            PlayerEngine? engine = null;
            try
            {
                await Task.Delay(1500);
                engine = new PlayerEngine(new SavedState());
                await engine.Start();
                var wrong = await Record.ExceptionAsync(() => engine.Pair(origin, "WRONG"));
                Assert.StartsWith("This pairing code is not valid", wrong.Message);
                Assert.Equal("", engine.Saved.Secret);
                await engine.Pair(origin, "PAIR-1234");
                Assert.Equal("pc-1", engine.Saved.Id);
                Assert.True(engine.HasReadyWindows, engine.Message);
                await engine.PollNow();
                using (var reported = JsonDocument.Parse(File.ReadAllText(Path.Combine(data, "reported.json"))))
                    Assert.Equal(1, reported.RootElement.GetProperty("appliedRevision").GetInt32());
                Assert.Equal(1, LocalStore.Load().Revision);
                Assert.True(File.Exists(Path.Combine(Root, "shell", "media", "logo.png")));
                Assert.True(File.Exists(Path.Combine(Root, "plan-lobby.json")));
                File.Delete(Path.Combine(data, "computers.json"));
                await engine.PollNow();
                Assert.Equal("This Player Computer has been unpaired. Pair it again to continue.", engine.Message);
                Assert.Equal("", LocalStore.Load().Secret);
            }
            catch (Exception e) { failure = e.ToString(); }
            finally { engine?.Dispose(); host.Close(); }
        };
        Application.Run(host);
        website.Kill();
        LocalStore.HeadlessTest = false;
        Assert.Null(failure);
    }
}

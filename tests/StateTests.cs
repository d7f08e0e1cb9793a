/*
 * Tests LocalStore's encrypted state file and its recovery chain, the JSON reading of a sync
 * reply, StorageWriter's root check, and the one-player-per-user rule, with LocalStore pointed at
 * a fresh Root. LayoutRulesTests feeds LayoutRules.Validate layouts that must be refused with an
 * exact message, and others it must accept, against four made-up screens.
 */
using System.Text.Json;
using VelmeVel.Player;

namespace VelmeVel.Tests;

public class StateTests : StoreTest
{
    /// <summary>
    /// A minimal paired state: an https origin, a secret and one assignment. Only the revision
    /// differs between saves.
    /// </summary>
    static SavedState Paired(int revision) => new() { Origin = "https://example.invalid", Secret = "s", Revision = revision,
        Config = new() { Assignments = [new() { Id = "a", DisplayId = "d", ScreenIds = ["screen"] }] } };

    [Fact]
    public void SaveAndLoadRoundTripsEncrypted()
    {
        LocalStore.Save(Paired(4));
        // The origin's text does not appear in state.bin, so the saved form is not readable JSON.
        Assert.DoesNotContain("example.invalid", File.ReadAllText(Path.Combine(Root, "state.bin")));
        var loaded = LocalStore.Load();
        Assert.Equal(4, loaded.Revision);
        Assert.Equal("Saved configuration loaded", LocalStore.RecoveryStatus);
    }

    [Fact]
    public void LoadRecoversFromPreviousThenBackups()
    {
        // Two saves leave revision 2 in state.bin and 1 in state.bin.previous. Damaging state.bin
        // makes Load fall back to 1 and quarantine the damaged file. With .previous damaged too,
        // Load takes 2 from a state.backup- file. Once the backups are gone, it returns an empty
        // state.
        LocalStore.Save(Paired(1)); LocalStore.Save(Paired(2));
        var state = Path.Combine(Root, "state.bin");
        File.WriteAllText(state, "damaged");
        Assert.Equal(1, LocalStore.Load().Revision);
        Assert.Contains("state.bin.previous", LocalStore.RecoveryStatus);
        Assert.Single(Directory.GetFiles(Root, "state.bin.invalid-*"));
        File.WriteAllText(state + ".previous", "damaged too");
        Assert.Equal(2, LocalStore.Load().Revision);
        Assert.StartsWith("Recovered settings from state.backup-", LocalStore.RecoveryStatus);
        foreach (var f in Directory.GetFiles(Root, "state.backup-*.bin")) File.Delete(f);
        Assert.Equal("", LocalStore.Load().Secret);
        Assert.StartsWith("Saved configuration cannot be recovered", LocalStore.RecoveryStatus);
    }

    [Fact]
    public void SaveRefusesInvalidState()
    {
        var state = Paired(1); state.Origin = "http://example.invalid";
        // An http origin makes Save throw JsonException before anything reaches disk.
        Assert.Throws<JsonException>(() => LocalStore.Save(state));
        Assert.False(File.Exists(Path.Combine(Root, "state.bin")));
    }

    [Fact]
    public void SyncReplyReadsWebsiteNames()
    {
        // The reply uses the website's names: configRevision and layout map to Revision and
        // Config. The command carries no seconds, so it reads as 30.
        var reply = Json.Read<SyncResult>("""{"configRevision":7,"layout":{"startup":false,"assignments":[{"id":"x","displayId":"d","screenIds":["s"]}]},"serverTime":5,"command":{"id":"c","action":"identify"},"controls":[{"id":"k","displayId":"d","action":"pause","data":{}}]}""");
        Assert.Equal(7, reply.Revision);
        Assert.False(reply.Config.Startup);
        Assert.Equal("x", reply.Config.Assignments.Single().Id);
        Assert.Equal(30, reply.Command!.Seconds);
        Assert.Equal("pause", reply.Controls.Single().Action);
    }

    [Fact]
    public void StorageWriterRefusesRootOutsideTempPrefix()
    {
        var other = Path.Combine(Path.GetTempPath(), "other-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(other);
        // Run gives 2 and writes nothing for a folder outside the test prefix, and also gives 2
        // for a missing folder under it. For Root it gives 0, after which the store loads revision
        // 11.
        try { Assert.Equal(2, StorageWriter.Run(other)); Assert.Empty(Directory.GetFiles(other)); }
        finally { Directory.Delete(other, true); }
        Assert.Equal(2, StorageWriter.Run(Root + "-missing"));
        Assert.Equal(0, StorageWriter.Run(Root));
        Assert.Equal(11, LocalStore.Load().Revision);
    }

    [Fact]
    public void OnePlayerPerUserAndTheUpdateStopSignalEndsIt()
    {
        int? second = null;
        // This thread plays the installer. It waits for the player's update-stop event, checks
        // that a second Main ends at once with 0 while the first still runs, waits for the manager
        // window's handle, and only then sets the event.
        var installer = new Thread(() =>
        {
            // As the installer does, within this process (Mono keeps named handles to one process).
            EventWaitHandle? stop = null;
            SpinWait.SpinUntil(() => EventWaitHandle.TryOpenExisting("Local\\VelmeVelPlayer-UpdateStop-" + Environment.UserName, out stop), 30000);
            var again = Task.Run(() => Program.Main([]));
            // If the second Main has not returned within 10 s, second stays null and the final
            // assertion fails.
            if (again.Wait(10000)) second = again.Result;
            // The player's window exists before the installer signals it.
            SpinWait.SpinUntil(() => Application.OpenForms.OfType<ManagerForm>().Any(f => f.IsHandleCreated), 30000);
            Thread.Sleep(3000);
            stop?.Set();
        });
        installer.Start();
        // Main runs its WinForms loop on UiThread. Once stopped it must return 0 and record the
        // stop reason in intentional-stop.
        UiThread.Run(() => Assert.Equal(0, Program.Main([])));
        installer.Join();
        Assert.Equal(0, second);
        Assert.Equal("installer update", File.ReadAllText(Path.Combine(Root, "intentional-stop")));
    }
}

public class LayoutRulesTests
{
    /// <summary>
    /// Right begins where Left ends at x 1920, and Scaled sits in the same place with 150 in place
    /// of 100. Unstable alone has its last flag false, which the unavailable-screen row relies on.
    /// </summary>
    static readonly PhysicalScreen Left = new("left", "L", 0, 0, 1920, 1080, 100, true, true), Right = new("right", "R", 1920, 0, 1920, 1080, 100, false, true),
        Scaled = new("scaled", "S", 1920, 0, 1920, 1080, 150, false, true), Unstable = new("unstable", "U", 0, 1080, 1920, 1080, 100, false, false);
    static Assignment A(string id = "a", params string[] screens) => new() { Id = id, DisplayId = "d", ScreenIds = [.. screens] };

    /// <summary>
    /// Each row pairs the exact message with a layout that breaks one rule. In the window row, x
    /// 1800 plus width 720 reaches 2520, past Left's right edge at 1920.
    /// </summary>
    public static TheoryData<string, Layout> Refused => new()
    {
        { "Duplicate assignment", new() { Assignments = [A("a", "left"), A("a", "right")] } },
        { "Duplicate assignment", new() { Assignments = [A("bad id", "left")] } },
        { "Unsupported presentation mode", new() { Assignments = [new() { Id = "a", DisplayId = "d", ScreenIds = ["left"], Mode = "kiosk" }] } },
        { "Choose the required screens", new() { Assignments = [new() { Id = "a", DisplayId = "d", ScreenIds = ["left"], GroupMode = "span" }] } },
        { "Unsupported picture fitting", new() { Assignments = [new() { Id = "a", DisplayId = "d", ScreenIds = ["left"], Fit = "stretch" }] } },
        { "Choose a Display", new() { Assignments = [new() { Id = "a", ScreenIds = ["left"] }] } },
        { "Choose one Display for each group screen", new() { Assignments = [new() { Id = "a", ScreenIds = ["left", "right"], GroupMode = "synchronised", Regions = [new() { ScreenId = "left", DisplayId = "d" }] }] } },
        { "Invalid bezel compensation", new() { Assignments = [new() { Id = "a", DisplayId = "d", ScreenIds = ["left"], Bezel = 201 }] } },
        { "A selected screen is unavailable. Reconnect it before applying this layout.", new() { Assignments = [A("a", "unstable")] } },
        { "Screen has conflicting assignments", new() { Assignments = [A("a", "left"), A("b", "left")] } },
        { "Invalid CCTV webpage", new() { Assignments = [new() { Id = "a", ScreenIds = ["left"], ExternalUrl = "ftp://camera.invalid/" }] } },
        { "Span needs contiguous screens with matching scaling", new() { Assignments = [new() { Id = "a", DisplayId = "d", ScreenIds = ["left", "scaled"], GroupMode = "span" }] } },
        { "Canvas screen regions overlap", new() { Assignments = [new() { Id = "a", DisplayId = "d", ScreenIds = ["left", "right"], GroupMode = "span", Canvas = [new() { ScreenId = "left" }, new() { ScreenId = "right", X = 100 }] }] } },
        { "Window is outside its selected screen", new() { Assignments = [new() { Id = "a", DisplayId = "d", ScreenIds = ["left"], Mode = "window", Geometry = new() { X = 1800, Width = 720 } }] } },
    };

    [Theory, MemberData(nameof(Refused))]
    public void ValidateRefuses(string message, Layout layout) =>
        Assert.Equal(message, Assert.ThrowsAny<Exception>(() => LayoutRules.Validate(layout, [Left, Right, Scaled, Unstable])).Message);

    [Fact]
    public void ValidateAcceptsSpanAndWindowsSharingAScreen()
    {
        // A span over the adjacent, equally scaled Left and Right passes. A window and a
        // borderless assignment may share one screen. The true argument lets an assignment name a
        // screen that was not detected.
        LayoutRules.Validate(new() { Assignments = [new() { Id = "span", DisplayId = "d", ScreenIds = ["left", "right"], GroupMode = "span" }] }, [Left, Right]);
        LayoutRules.Validate(new() { Assignments = [new() { Id = "a", DisplayId = "d", ScreenIds = ["left"], Mode = "window" }, new() { Id = "b", DisplayId = "d", ScreenIds = ["left"], Mode = "borderless" }] }, [Left]);
        LayoutRules.Validate(new() { Assignments = [A("a", "missing")] }, [Left], true);
    }
}

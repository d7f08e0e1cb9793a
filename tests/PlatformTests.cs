/*
 * Runs the player's platform code against the real session under the test Xvfb display: power
 * protection, screen detection, and startup entries in Mono's registry. PowerProtection settles
 * its state after Update returns, so its results are polled with SpinWait for up to two seconds.
 */
using System.Diagnostics;
using VelmeVel.Player;

namespace VelmeVel.Tests;

public class PlatformTests
{
    [Fact]
    public void PowerProtectionActivatesAndReleasesThroughTheSystemCall()
    {
        using var power = new PowerProtection();
        power.Update(true, true);
        // Xvfb's screen saver has a timeout, so the warning is the screen saver's.
        Assert.True(SpinWait.SpinUntil(() => power.Active && power.Warning.StartsWith("Screen saver suppression"), 2000));
        Assert.Equal("Protection Active", power.Status);
        Assert.Equal(0, power.Error);
        power.Update(true, false);
        Assert.True(SpinWait.SpinUntil(() => !power.Active && power.Status == "Protection Inactive", 2000));
        Assert.False(PowerProtection.ScreensaverBlocked);
    }

    [Fact]
    public void PowerProtectionReportsARefusedRequest()
    {
        // The injected call answers 0 to every request. The status therefore reports the refusal,
        // and protection never becomes active.
        using var power = new PowerProtection(_ => 0);
        power.Update(true, true);
        Assert.True(SpinWait.SpinUntil(() => power.Status.StartsWith("Unable to Prevent Sleep"), 2000));
        Assert.False(power.Active);
        Assert.False(PowerProtection.Suppress(0x0112, new IntPtr(0xF140)));
    }

    [Fact]
    public void DetectGivesStableScreenIdsAcrossRuns()
    {
        var screens = MonitorCatalog.Detect();
        Assert.All(screens, s => Assert.True(s.Stable));
        // Every id is 64 lowercase hex characters. Line by line below, a second Detect must return
        // the first run's ids in the same order with none repeated.
        Assert.All(screens, s => Assert.Matches("^[0-9a-f]{64}$", s.Id));
        Assert.Equal([new Rectangle(0, 0, 1920, 1080), new Rectangle(0, 0, 1280, 720)], screens.Select(s => s.Bounds)); // test.sh's two Xvfb screens
        Assert.Equal(104, screens[0].Scale); // Xvfb reports 100 dots per inch
        Assert.Equal(screens.Select(s => s.Id).Distinct(), MonitorCatalog.Detect().Select(s => s.Id));
    }

    [Fact]
    public void StartupRegistrationFollowsTheSettingAndLegacyEntriesWaitForAVerifiedRestart()
    {
        var name = @"Software\VelmeVel-tests-" + Guid.NewGuid().ToString("N");
        using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(name)!)
        {
            // Enabling writes the quoted path followed by --background. Disabling removes the
            // value, which is why the empty path passed with it is never written.
            Startup.WriteRegistration(key, true, "/opt/VelmeVelPlayer/VelmeVelPlayer.exe");
            Assert.Equal("\"/opt/VelmeVelPlayer/VelmeVelPlayer.exe\" --background", key.GetValue("VelmeVelPlayer"));
            Startup.WriteRegistration(key, false, "");
            Assert.Null(key.GetValue("VelmeVelPlayer"));
        }
        Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(name);
        // Disabling a legacy entry needs a restart verified on the current boot. An old
        // RestartVerifiedBoot is refused with the restart message; with LocalStore.BootId set, the
        // shortcut that does not exist is refused instead.
        Assert.Equal("First restart Windows and confirm the new player restores all screens.",
            Assert.Throws<Exception>(() => Startup.DisableLegacy("old.lnk", new SavedState { RestartVerifiedBoot = "199901010000" })).Message);
        Assert.Equal("Select an existing startup entry",
            Assert.Throws<Exception>(() => Startup.DisableLegacy(Path.Combine(Path.GetTempPath(), "old.lnk"), new SavedState { RestartVerifiedBoot = LocalStore.BootId })).Message);
    }
}

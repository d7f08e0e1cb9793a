/*
 * Each test starts VelmeVelPlayer.exe under Mono with one self-test flag, waits up to three
 * minutes, and checks the result file the player writes beside it. Run deletes any old result
 * first, so a stale file cannot pass. When the exit code is not zero, the result's text becomes
 * the failure message.
 */
using System.Diagnostics;

namespace VelmeVel.Tests;

/// <summary>The player's own self-tests, run as the program runs them, through the web shell and the display engine.</summary>
public class ShellTests
{
    static string Run(string flag, string result)
    {
        File.Delete(Path.Combine(AppContext.BaseDirectory, result));
        using var player = Process.Start(new ProcessStartInfo("mono", "VelmeVelPlayer.exe " + flag) { WorkingDirectory = AppContext.BaseDirectory, UseShellExecute = false })!;
        Assert.True(player.WaitForExit(180000));
        var text = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, result));
        Assert.True(player.ExitCode == 0, text);
        return text;
    }

    [Fact]
    public void RendererPlaysInStepThroughTheCoordinator() =>
        Assert.Contains("\"driftsMs\":[{\"state\":\"playing\"", Run("--renderer-test", "renderer-test-result.json"));

    [Fact]
    public void ScoreboardProjectsTheMatchClockAndUpdatesTheScore() =>
        Assert.Contains("\"success\":true", Run("--sports-renderer-test", "sports-renderer-result.json"));

    [Fact]
    public void SetupPageAnswersThroughTheBridge() =>
        Assert.StartsWith("PASS", Run("--wizard-test", "wizard-test-result.txt"));

    [Fact]
    public void ReliabilityRunSyncsRecoversAndPlaysFromCache() =>
        Assert.DoesNotContain("FAIL", Run("--reliability-test", "native-reliability-result.txt"));
}

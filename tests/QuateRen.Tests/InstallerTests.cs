/*
 * Tests drive the sensor installer through its frame session cleanup checks and, by reflection,
 * through its non-public Program.Main entry point, asserting exit codes for accepted and refused
 * argument lists.
 */
using System.Reflection;
using QuateRen.SensorInstaller;

namespace QuateRen.Tests;

public class InstallerTests
{
    [Fact]
    public void FrameSessionCleanupChecksAllPass()
    {
        var results = new List<(string Name, bool Ok)>();
        InstallerFrameSessionCleanupChecks.Run((name, ok) => results.Add((name, ok)));
        // Exactly 43 checks are expected, so adding or removing an installer check means changing
        // this count.
        Assert.Equal(43, results.Count);
        Assert.All(results, r => Assert.True(r.Ok, r.Name));
    }

    /// <summary>
    /// Main is non-public, so it is found by reflection, and args is wrapped in an object array so
    /// it arrives as Main's single string array parameter.
    /// </summary>
    static int RunMain(params string[] args) => (int)typeof(InstallerFrameSessionCleanup).Assembly
        .GetType("QuateRen.SensorInstaller.Program")!
        .GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [args])!;

    [Fact]
    public void MainRunsTheSelfTestFlagAndRefusesAnythingElse()
    {
        Assert.Equal(0, RunMain("--frame-session-cleanup-self-test"));
        Assert.Equal(2, RunMain());
        Assert.Equal(2, RunMain("--frame-session-cleanup-self-test", "extra"));
        Assert.Equal(2, RunMain("--FRAME-SESSION-CLEANUP-SELF-TEST"));
    }

    [Fact]
    public void MigrationWithNoOldHostRunningChangesNothing()
    {
        var exe = Path.Combine(Path.GetTempPath(), "absent-" + Guid.NewGuid().ToString("N"), "QuateRenSensorHost");
        Assert.Equal(0, RunMain("--frame-session-migration", exe, Path.GetTempPath()));
    }
}

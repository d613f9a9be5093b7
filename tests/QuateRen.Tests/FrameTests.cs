/*
 * Runs the host's frame self-tests via TestEnvironment.Capture and checks the exit code and
 * console text: no "FAIL " line and exit 0, a 90/90 game result, and exit 1 with state unavailable
 * when probing unelevated.
 */
using QuateRen.SensorHost;

namespace QuateRen.Tests;

public class FrameTests
{
    [Fact]
    public void GameFrameChecksPass()
    {
        var (exit, output) = TestEnvironment.Capture(GameFrameChecks.Run);
        Assert.DoesNotContain("FAIL ", output);
        Assert.Equal(0, exit);
        Assert.Contains("RESULT 90/90", output);
    }

    [Fact]
    public void DisplayFrameChecksPass()
    {
        var (exit, output) = TestEnvironment.Capture(DisplayFrameCounterSelfTest.Run);
        Assert.DoesNotContain("FAIL ", output);
        Assert.Equal(0, exit);
    }

    [Fact]
    public void ProbeWithoutAdministratorReportsUnavailable()
    {
        var (exit, output) = TestEnvironment.Capture(() => DisplayFrameCounterSelfTest.Probe(1, elevated: false));
        Assert.Equal(1, exit);
        Assert.Contains("\"state\":\"unavailable\"", output);
    }
}

using QuateRen.SensorHost;

namespace QuateRen.Tests;

public class FrameTests
{
    static (int Exit, string Output) Capture(Func<int> run)
    {
        var writer = new StringWriter();
        var original = Console.Out;
        Console.SetOut(writer);
        try { return (run(), writer.ToString()); }
        finally { Console.SetOut(original); }
    }

    [Fact]
    public void GameFrameChecksPass()
    {
        var (exit, output) = Capture(GameFrameChecks.Run);
        Assert.DoesNotContain("FAIL ", output);
        Assert.Equal(0, exit);
        Assert.Contains("RESULT 90/90", output);
    }

    [Fact]
    public void DisplayFrameChecksPass()
    {
        var (exit, output) = Capture(DisplayFrameCounterSelfTest.Run);
        Assert.DoesNotContain("FAIL ", output);
        Assert.Equal(0, exit);
    }

    [Fact]
    public void ProbeWithoutAdministratorReportsUnavailable()
    {
        var (exit, output) = Capture(() => DisplayFrameCounterSelfTest.Probe(1, elevated: false));
        Assert.Equal(1, exit);
        Assert.Contains("\"state\":\"unavailable\"", output);
    }
}

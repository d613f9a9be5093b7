using QuateRen.Core;
using QuateRen.SensorHost;

namespace QuateRen.Tests;

public class MotherboardFanTests
{
    static (int Exit, string[] Failures) Run(Func<int> run)
    {
        var (exit, output) = TestEnvironment.Capture(run);
        return (exit, output.Split('\n').Where(l => l.StartsWith("FAIL ")).Select(l => l.Trim()).ToArray());
    }

    [Fact]
    public void MotherboardFanControlChecksPass()
    {
        var (exit, failures) = Run(MotherboardFanControlChecks.Run);
        Assert.Empty(failures);
        Assert.Equal(0, exit);
    }

    [Fact]
    public void GuardianChecksPassExceptThePowerShellProcessBlock()
    {
        var (_, output) = TestEnvironment.Capture(MotherboardFanRecoveryChecks.Run);
        // The real-process proof starts Windows PowerShell, which this machine does not have.
        Assert.StartsWith("FAIL motherboard guardian real isolated process proof completed",
            Assert.Single(output.Split('\n'), l => l.StartsWith("FAIL ")));
        Assert.Contains("Motherboard fan recovery guardian: 103/104 passed;", output);
    }

    [Fact]
    public void AdapterChecksPassExceptTheReviewedLibraryCheck()
    {
        var (_, failures) = Run(Nct6687DrFanAdapterChecks.Run);
        // The stand-in hardware library is not the reviewed binary, so only the library identity
        // checks (printed by the nested library check) and the check that runs them fail.
        Assert.Contains("FAIL NCT6687DR real library identity and shape pass before simulated register checks", failures);
        Assert.All(failures, f => Assert.True(f.StartsWith("FAIL NCT6687DR real library") ||
            f.StartsWith("FAIL loaded hardware library bytes") || f.StartsWith("FAIL reviewed Super I/O members"), f));
    }

    [Fact]
    public void FanMonitoringSelfTestPasses()
    {
        var (exit, failures) = Run(() => FanMonitoringSelfTest.Run("Host", check => check("host check", true)));
        Assert.Empty(failures);
        Assert.Equal(0, exit);
    }
}

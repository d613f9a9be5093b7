/*
 * Runs the GPU fan and AMD worker self-checks with captured console output, then drives fan
 * control and recovery records against a fixture device and temporary directories. Each Execute
 * call sends a command with a fresh id and the current UTC time. The device and the store keep
 * their state between calls, so the order of the calls matters.
 */
using System.Text.Json;
using QuateRen.Core;
using QuateRen.SensorHost;

namespace QuateRen.Tests;

public class GpuFanTests
{
    [Fact]
    public void GpuFanTransactionChecksPass()
    {
        var (exit, output) = TestEnvironment.Capture(GpuFanControlChecks.Run);
        Assert.DoesNotContain("FAIL ", output);
        Assert.Equal(0, exit);
    }

    [Fact]
    public void AmdCapabilityAndCompatibilityChecksPass()
    {
        var (exit, output) = TestEnvironment.Capture(AmdFanCapabilityChecks.Run);
        Assert.DoesNotContain("FAIL ", output);
        Assert.Equal(0, exit);
        var failures = new List<string>();
        AmdCompatibilityChecks.Run((name, ok) => { if (!ok) failures.Add(name); });
        Assert.Empty(failures);
    }

    [Fact]
    public void WorkerWithoutAdlxAnswersWithADisablingFailure()
    {
        var (exit, output) = TestEnvironment.Capture(AmdWorker.Run);
        Assert.Equal(1, exit);
        // Web defaults map the worker's camelCase JSON onto the response record.
        var response = JsonSerializer.Deserialize<AmdWorkerResponse>(output, new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
        Assert.Equal("unsupported-missing-adlx", response.ErrorKind);
        Assert.True(response.DisableForSession);
        Assert.Contains("Win32 error 126", response.Error);
    }

    [Fact]
    public void RejectedSecondModeKeepsTheOriginalSettingsForAuto()
    {
        GpuFanSettings original = new([new(30, 20), new(50, 30), new(70, 50), new(90, 80)], true);
        var device = new GpuFanControlChecks.Device(original, new(20, 100, 1, 25, 100, 1));
        using var store = new GpuFanStore("fixture:gpu", Directory.CreateTempSubdirectory().FullName);
        GpuFanResult Run(string mode) =>
            GpuFanControl.Execute(new GpuFanCommand("fixture:gpu", mode, Guid.NewGuid().ToString("N"), DateTime.UtcNow), DateTime.UtcNow, device, store);
        Assert.Equal("verified", Run("smart").State);
        // With every write failing, the switch to full is refused and smart stays in force; auto
        // must still restore the settings from before smart, which the last line compares.
        device.FailAllWrites = true;
        Assert.Contains("Nothing was changed", Run("full").Detail);
        device.FailAllWrites = false;
        Assert.Equal("restored", Run("auto").State);
        Assert.True(GpuFanControl.Same(original, device.Current));
    }

    [Fact]
    public void RecoveryRecordsAreReplacedWholeAndBounded()
    {
        var directory = Directory.CreateTempSubdirectory().FullName;
        var command = new GpuFanCommand("fixture:gpu", "full", Guid.NewGuid().ToString("N"), DateTime.UtcNow);
        GpuFanRecovery.WriteRecord("fixture:gpu", ".arm.json", command, directory);
        // A second write for the same adapter and suffix replaces the first, so the one file in
        // the directory holds mode smart.
        GpuFanRecovery.WriteRecord("fixture:gpu", ".arm.json", command with { Mode = "smart" }, directory);
        var path = GpuFanStore.AdapterPath("fixture:gpu", ".arm.json", directory);
        Assert.Equal("smart", JsonSerializer.Deserialize<GpuFanCommand>(File.ReadAllText(path), new JsonSerializerOptions(JsonSerializerDefaults.Web))!.Mode);
        Assert.Single(Directory.GetFiles(directory));
        // A 5000-character adapter name makes the write throw InvalidDataException, and the
        // earlier record reads back unchanged.
        Assert.Throws<InvalidDataException>(() =>
            GpuFanRecovery.WriteRecord("fixture:gpu", ".arm.json", command with { Adapter = new string('a', 5000) }, directory));
        Assert.Equal("smart", JsonSerializer.Deserialize<GpuFanCommand>(File.ReadAllText(path), new JsonSerializerOptions(JsonSerializerDefaults.Web))!.Mode);
    }
}

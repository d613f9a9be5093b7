using System.Diagnostics;
using System.Text.Json.Nodes;
using QuateRen.SensorHost;

namespace QuateRen.Tests;

public class HostProgramTests
{
    /// <summary>Starts the built host with the stand-in data and a throw-away root and runtime.</summary>
    static (int Exit, string Output) Host(string runtime, params string[] args)
    {
        var apphost = Path.Combine(AppContext.BaseDirectory, "QuateRenSensorHost");
        var start = new ProcessStartInfo(File.Exists(apphost) ? apphost : "dotnet")
        {
            RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
        };
        if (!File.Exists(apphost)) start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "QuateRenSensorHost.dll"));
        foreach (var arg in args) start.ArgumentList.Add(arg);
        start.Environment["LHM_STANDIN_FILE"] = HostCollectorTests.RepoFile("stubs/data/lhm.json");
        start.Environment["WMI_STANDIN_FILE"] = HostCollectorTests.RepoFile("stubs/data/wmi.json");
        // The root is the runtime folder's parent, which NewRuntime makes a fresh temporary
        // directory.
        start.Environment["CCO_ROOT"] = Directory.GetParent(runtime)!.FullName;
        start.Environment["CCO_RUNTIME"] = runtime;
        using var process = Process.Start(start)!;
        // Both streams are read asynchronously before the wait, so a child that fills one
        // redirected pipe cannot stall; a host still running after 60 s fails the test.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        Assert.True(process.WaitForExit(60_000), "the host did not stop");
        return (process.ExitCode, output.Result + error.Result);
    }

    static string NewRuntime() => Directory.CreateDirectory(Path.Combine(Directory.CreateTempSubdirectory().FullName, "runtime")).FullName;

    [Fact]
    public void StandardRunWritesASnapshotFromTheStandInMachine()
    {
        var runtime = NewRuntime();
        // Both samples, 300 apart, must be written in two attempts, and the snapshot must report
        // standard mode, not elevated, and ok.
        var (exit, output) = Host(runtime, "--samples=2", "--interval=300");
        Assert.True(exit == 0, output);
        Assert.Contains("wrote 2 snapshot(s) in 2 attempt(s)", output);
        var snapshot = JsonNode.Parse(File.ReadAllText(Path.Combine(runtime, "sensors.snapshot.json")))!;
        Assert.Equal(("QuateRenSensorHost", "standard", false, true), ((string)snapshot["source"]!, (string)snapshot["host"]!["mode"]!,
            (bool)snapshot["host"]!["elevated"]!, (bool)snapshot["ok"]!));
        var convenience = snapshot["convenience"]!;
        Assert.Equal(47.5, (double)convenience["cpu"]!["packageTempC"]!);
        Assert.Equal(100, (double)convenience["cpu"]!["thermalLimit"]!["maximumC"]!);
        var rows = snapshot["sensors"]!.AsArray();
        Assert.Contains(rows, r => (string?)r!["SensorIdentifier"] == "/gpu-nvidia/0/fan/1" && (double)r["Value"]! == 0);
        // Storage is kept off in the library settings, so the stand-in's drive node is not read.
        Assert.DoesNotContain(rows, r => (string?)r!["HardwareIdentifier"] == "/nvme/0");
        Assert.Equal("NVIDIA GeForce RTX 4070", (string)convenience["gpus"]![0]!["name"]!);
        Assert.Equal(32, (double)convenience["memory"]!["totalGB"]!);
        Assert.Equal(3, convenience["storage"]!.AsArray().Count);
        Assert.True(File.Exists(Path.Combine(runtime, "bridge.heartbeat")));
    }

    [Fact]
    public void RefusalsExitWithTheirDocumentedCodes()
    {
        var runtime = NewRuntime();
        // An enhanced-mode request exits 5 and an unknown flag 2; a run while this test holds the
        // snapshot's lifetime lease exits 4.
        Assert.Equal(5, Host(runtime, "--mode=enhanced").Exit);
        Assert.Equal(2, Host(runtime, "--fan-library-unknown").Exit);
        using var lease = SnapshotWriter.TryAcquireLifetimeLease(Path.Combine(runtime, "sensors.snapshot.json"), out _);
        Assert.NotNull(lease);
        Assert.Equal(4, Host(runtime, "--samples=1").Exit);
    }

    [Fact]
    public void DumpListsTheStandInSensors()
    {
        var (exit, output) = Host(NewRuntime(), "--dump");
        Assert.Equal(0, exit);
        Assert.Contains("total sensors: 14", output);
        Assert.Contains("CPU Package", output);
    }

    [Fact]
    public void TelemetrySelfTestFailsOnlyTheWindowsPowerShellFixture()
    {
        // Only lines starting with "FAIL " count, trimmed of a trailing carriage return, and the
        // one expected failure is the smartctl fixture.
        var failures = TestEnvironment.Capture(TelemetryProviderSelfTest.Run).Output.Split('\n').Where(l => l.StartsWith("FAIL ")).Select(l => l.Trim());
        Assert.Equal(["FAIL smartctl runner fixture is available"], failures);
    }
}

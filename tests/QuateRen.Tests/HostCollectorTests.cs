using System.Text.Json.Nodes;
using QuateRen.SensorHost;

namespace QuateRen.Tests;

public class HostCollectorTests
{
    internal static string RepoFile(string relative)
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
            if (File.Exists(Path.Combine(dir.FullName, "QuateRen.sln"))) return Path.Combine(dir.FullName, relative);
        throw new FileNotFoundException(relative);
    }

    static HostCollectorTests() =>
        Environment.SetEnvironmentVariable("LHM_STANDIN_FILE", RepoFile("stubs/data/lhm.json"));

    [Fact]
    public void CollectorChainPublishesTheStandInValues()
    {
        using var lhm = new LhmTelemetryProvider(enableAmdGpu: false);
        var polled = lhm.Poll();
        var sensors = TelemetryMerger.Merge(polled, new TelemetryProviderSnapshot(), DateTime.UtcNow);
        foreach (var sensor in sensors) Sanitize.ClampRawSensor(sensor);
        var health = SnapshotHealth.Evaluate(sensors, lhm.UpdateFailures.SnapshotActive());
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "sensors.snapshot.json");
        var result = SnapshotWriter.WriteDetailed(path, new SensorSnapshot
        {
            Host = new HostInfo { Mode = "standard", LhmBackend = lhm.Backend },
            Ok = health.Ok, Error = health.Error, Sensors = sensors,
        });
        Assert.True(result.Success, result.Message);

        var json = JsonNode.Parse(File.ReadAllText(path))!;
        Assert.True((bool)json["ok"]!);
        Assert.Equal("standard", (string?)json["host"]!["mode"]);
        var rows = json["sensors"]!.AsArray();
        Assert.Contains(rows, r => (string?)r!["SensorIdentifier"] == "/intelcpu/0/temperature/0" && (double)r["Value"]! == 47.5);
        Assert.Contains(rows, r => (string?)r!["SensorIdentifier"] == "/gpu-nvidia/0/fan/1" && (double)r["Value"]! == 0);
        Assert.Contains(rows, r => (string?)r!["HardwareIdentifier"] == "/ram");
        // Storage is kept off in the library settings, so the stand-in's drive node is not read.
        Assert.DoesNotContain(rows, r => (string?)r!["HardwareIdentifier"] == "/nvme/0");
        Assert.Equal(100, Assert.Single(polled.CpuThermalLimits).MaximumC);
    }

    [Fact]
    public void HostSelfChecksPass()
    {
        Assert.Equal(0, HardwareUpdateFailureTrackerSelfTest.Run());
        Assert.Equal(0, HardwareQueryTimingSelfTest.Run());
        var failures = new List<string>();
        Assert.Equal(0, SensorFlightRecorderChecks.Run((name, ok) => { if (!ok) failures.Add(name); }));
        Assert.Empty(failures);
        Assert.All(CpuThermalCapabilityChecks.RunCases(), c => Assert.True(c.Passed, c.Name));
    }

    [Fact]
    public void SanitizeDropsImpossibleValuesButKeepsAStoppedFan()
    {
        var stopped = new RawSensor { SensorIdentifier = "/t/fan/0", SensorType = "Fan", Value = 0 };
        var negative = new RawSensor { SensorIdentifier = "/t/fan/1", SensorType = "Fan", Value = -1, Max = 1200 };
        var hot = new RawSensor { SensorIdentifier = "/t/temperature/0", SensorType = "Temperature", Value = float.NaN };
        long before = Sanitize.TotalRejections;
        Assert.False(Sanitize.ClampRawSensor(stopped));
        Assert.True(Sanitize.ClampRawSensor(negative));
        Assert.True(Sanitize.ClampRawSensor(hot));
        Assert.Equal((0f, null, 1200f), (stopped.Value!.Value, negative.Value, negative.Max!.Value));
        Assert.Null(hot.Value);
        Assert.Equal(before + 2, Sanitize.TotalRejections);
        // The journal is process-wide: once other tests have filled its rows, new ones share the overflow row.
        Assert.Matches(@"/t/fan/1\|out-of-range|other\|bounded-overflow", Sanitize.JournalJson(1));
        Assert.Equal("Unknown drive", Sanitize.CleanHardwareName(" \u0007 ", "Unknown drive"));
    }

    [Fact]
    public void AFailedHardwareUpdateLeavesItsValuesNonCurrent()
    {
        var data = JsonNode.Parse(File.ReadAllText(RepoFile("stubs/data/lhm.json")))!;
        data["hardware"]![0]!["updateError"] = "sensor bus timeout";
        var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "lhm.json");
        File.WriteAllText(file, data.ToJsonString());
        Environment.SetEnvironmentVariable("LHM_STANDIN_FILE", file);
        try
        {
            using var lhm = new LhmTelemetryProvider(enableAmdGpu: false);
            var polled = lhm.Poll();
            Assert.All(polled.Readings.Where(r => r.Sensor.HardwareIdentifier == "/intelcpu/0"), r => Assert.Null(r.Sensor.Value));
            Assert.Contains(polled.Readings, r => r.Sensor.HardwareIdentifier == "/ram" && r.Sensor.Value is not null);
            var failure = Assert.Single(lhm.UpdateFailures.SnapshotActive());
            Assert.Equal(("/intelcpu/0", "sensor bus timeout"), (failure.HardwareIdentifier, failure.Message));
            Assert.Empty(polled.CpuThermalLimits);
        }
        finally { Environment.SetEnvironmentVariable("LHM_STANDIN_FILE", RepoFile("stubs/data/lhm.json")); }
    }
}

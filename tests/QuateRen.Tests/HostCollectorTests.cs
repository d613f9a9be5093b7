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
    public void HostSelfChecksPass()
    {
        Assert.Equal(0, HardwareUpdateFailureTrackerSelfTest.Run());
        Assert.Equal(0, HardwareQueryTimingSelfTest.Run());
        var failures = new List<string>();
        // Each check returns 0 on success; the names of failing flight-recorder cases are
        // collected, so the empty assertion lists them.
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
        // The rejection counter is process-wide, so only its increase of 2 during this test is
        // checked.
        long before = Sanitize.TotalRejections;
        // A stopped fan at 0 is kept and reports no change; a fan at -1 loses its value but keeps
        // its Max of 1200, and a NaN temperature becomes null.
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
        // An update error is put on the first hardware node of a copy of the data; every reading
        // of that node must come back null, while RAM keeps its values.
        data["hardware"]![0]!["updateError"] = "sensor bus timeout";
        var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "lhm.json");
        File.WriteAllText(file, data.ToJsonString());
        Environment.SetEnvironmentVariable("LHM_STANDIN_FILE", file);
        // The variable is process-wide, so finally points it back at the shared file for the other
        // tests.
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

/*
 * Drives the core library through xUnit. Some tests run a built-in self-test and use that report's
 * lines as the failure message; the rest call single policies and stores with small hand-built
 * inputs and check exact results. Tests that touch files write either into fresh temporary
 * directories or into the runtime directory under TestEnvironment.Root. The history test uses a
 * key of its own, and the runtime test flushes the atomic-file queue before it reads what was
 * written.
 */
using System.Text.Json.Nodes;
using QuateRen.Core;

namespace QuateRen.Tests;

public class CoreSelfTests
{
    [Fact]
    public void ManualLayoutNormalizerSelfTestPasses()
    {
        var report = ManualLayoutNormalizerSelfTest.Run();
        // The joined report lines become the failure message, so a broken case shows the whole
        // report.
        Assert.True(report.Failed == 0, string.Join("\n", report.Lines));
        // The pass count is pinned, so adding or removing a normalizer case means changing this
        // number.
        Assert.Equal(10, report.Passed);
    }

    [Fact]
    public void ManualLayoutStoreSelfTestPasses()
    {
        var report = ManualLayoutStoreSelfTest.Run();
        Assert.True(report.Failed == 0, string.Join("\n", report.Lines));
        Assert.Equal(3, report.Passed);
        // A remembered size below the locked range leaves the locked geometry loadable.
        string path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "manual-layout.json");
        Assert.True(ManualLayoutStore.SaveLockedAt(path, [new("cpu", new ManualOrbGeometry(10, 20, 150))]));
        // The orb is locked at size 150, then given a preferred size of 90 with an empty geometry
        // map; the locked snapshot must still read 10, 20, 150 while PreferredSizes returns 90.
        Assert.True(ManualLayoutStore.SaveSizes(new Dictionary<string, double> { ["cpu"] = 90 }, new Dictionary<string, ManualOrbGeometry>(), path));
        Assert.True(ManualLayoutStore.TryReadLockedSnapshot(path, out ManualLayoutSnapshot snapshot));
        Assert.Equal(new ManualOrbGeometry(10, 20, 150), snapshot.Orbs["cpu"]);
        Assert.Equal(90, ManualLayoutStore.PreferredSizes(path)["cpu"]);
    }

    [Fact]
    public void SensorSnapshotAcceptanceSelfTestPasses()
    {
        var report = SensorSnapshotAcceptanceSelfTest.Run();
        Assert.True(report.Success, string.Join("\n", report.Lines));
    }

    [Fact]
    public void SensorCapabilityDiscoverySelfTestPasses()
    {
        var report = SensorCapabilityDiscoverySelfTest.Run();
        Assert.True(report.Success, string.Join("\n", report.Lines));
    }
}

public class CoreJobTests
{
    [Fact]
    public void ContentMapMarksABrightWindowBusy()
    {
        // A 64 by 64 RGB frame, black except for a 32 by 32 checkerboard from 8,8 to 39,39 where a
        // pixel whose x + y is even is white in all three channels.
        const int w = 64, h = 64;
        var rgb = new byte[w * h * 3];
        for (int y = 8; y < 40; y++)
            for (int x = 8; x < 40; x++)
                for (int c = 0; c < 3; c++) rgb[(y * w + x) * 3 + c] = (byte)((x + y) % 2 == 0 ? 255 : 0);
        var maps = ContentMap.Derive(rgb, w, h, 0, [], [new MapRect(8, 8, 32, 32)], null, null);
        string grid = ContentMap.ToGrid(maps.BusyRaw);
        // Any grid character other than '.' or a line break counts as a busy cell, so one is
        // enough.
        Assert.Contains(grid, c => c != '.' && c != '\n' && c != '\r');
        // A 10-byte buffer falls far short of 64 × 64 × 3 = 12288 bytes and must be refused.
        Assert.Throws<ArgumentException>(() => ContentMap.Derive(new byte[10], w, h, 0, [], null, null, null));
    }

    [Fact]
    public void ManualLayoutVerificationAcceptsTheHandLayoutAndRejectsAnOverlap()
    {
        LayoutRect[] hand = [new("CPU", 0, 0, 100, 100), new("GPU", 200, 0, 100, 100)];
        Assert.True(ManualLayoutVerification.Check(hand, hand, null, 10).Acceptable);
        // With GPU moved to x = 50, it shares x 50 to 100 with CPU, which counts as exactly one
        // overlap and makes the result unacceptable.
        LayoutRect[] overlapping = [new("CPU", 0, 0, 100, 100), new("GPU", 50, 0, 100, 100)];
        var verdict = ManualLayoutVerification.Check(hand, overlapping, null, 10);
        Assert.False(verdict.Acceptable);
        Assert.Equal(1, verdict.ResultOverlaps);
    }

    [Fact]
    public void ConfigWriterMutatesAndReadsBackTheConfig()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        string config = Path.Combine(dir, "orbs.config.json"), version = Path.Combine(dir, "v");
        File.WriteAllText(config, """{"orbSizePx": 280, "hotkeyHide": "Ctrl+Alt+C"}""");
        // The callback changes orbSizePx from 280 to 320, and hotkeyHide must survive the rewrite;
        // a callback returning false writes nothing.
        var result = ConfigWriter.Mutate(root => ConfigWriter.SetNumber(root, "orbSizePx", 320), config, version);
        Assert.True(result.Ok, result.Detail);
        Assert.Equal(320, ConfigWriter.Read(config)!["orbSizePx"]!.GetValue<double>());
        Assert.Equal("Ctrl+Alt+C", ConfigWriter.Read(config)!["hotkeyHide"]!.GetValue<string>());
        Assert.Equal("no change; nothing written", ConfigWriter.Mutate(_ => false, config, version).Detail);
        File.WriteAllText(config, "{ broken");
        // With unparsable JSON on disk the mutation fails, and the file keeps its broken text
        // unchanged.
        Assert.False(ConfigWriter.Mutate(root => ConfigWriter.SetNumber(root, "orbSizePx", 1), config, version).Ok);
        Assert.Equal("{ broken", File.ReadAllText(config));
    }

    [Fact]
    public void RuntimeStateFilesLandInTheRuntimeDirectory()
    {
        Assert.Equal(Path.Combine(TestEnvironment.Root, "runtime"), CrystalPaths.RuntimeDir);
        // The write key carries a port- prefix that the read key lacks, and the negative x of -40
        // must round-trip.
        PositionStore.Write("port-CPU", -40, 300);
        Assert.True(PositionStore.TryRead("CPU", out int x, out int y));
        Assert.Equal((-40, 300), (x, y));
        StateWriter.Write("gpu", "71 °C", "hot", feedHistory: false);
        // The state file is read only after the queue is flushed, so any write still queued lands
        // first.
        AtomicFile.FlushQueue();
        var state = JsonNode.Parse(File.ReadAllText(CrystalPaths.State("gpu")))!;
        Assert.Contains("GPU", state.ToJsonString());
        FaultWriter.Write("sensor", new IOException("disk gone"));
        Assert.True(FaultWriter.HasRecorded("sensor"));
        FaultWriter.Clear("sensor");
        Assert.False(FaultWriter.HasRecorded("sensor"));
    }

    [Fact]
    public void MetricHistoryKeepsPushedValuesAndParsesHeadlines()
    {
        // History is looked up by key, so a key no other test uses keeps their pushes out of these
        // figures.
        MetricHistory.Push("TEST-HISTORY", 40);
        MetricHistory.Push("TEST-HISTORY", 60);
        var stats = MetricHistory.Stats(MetricHistory.Snapshot("TEST-HISTORY"));
        // For pushes of 40 and 60 the stats are 40 low, (40 + 60) / 2 = 50, 60 high and a count of
        // 2.
        Assert.Equal((40d, 50d, 60d, 2), stats);
        // The thousands comma and the unit are dropped and a minus sign is kept; a dash with no
        // number gives NaN rather than an exception.
        Assert.Equal(1200f, MetricHistory.ParseHeadline("1,200 MHz"));
        Assert.Equal(-5f, MetricHistory.ParseHeadline("-5 C"));
        Assert.True(float.IsNaN(MetricHistory.ParseHeadline("—")));
    }

    [Fact]
    public void HotkeyChordParsesAndRejects()
    {
        // Lower-case input is canonicalized to Ctrl+Alt+C, which Describe rebuilds from the parsed
        // codes; a lone key without modifiers is refused.
        Assert.True(HotkeyChord.TryParse("ctrl+alt+c", out uint mods, out uint vk, out string canonical));
        Assert.Equal("Ctrl+Alt+C", canonical);
        Assert.Equal(canonical, HotkeyChord.Describe(mods, vk));
        Assert.False(HotkeyChord.TryParse("C", out _, out _, out _));
    }

    [Fact]
    public void ScreenPlacementPullsAnOffscreenOrbOntoTheNearestWorkArea()
    {
        ScreenInfo[] screens = [ScreenInfo.Simple(0, 0, 1920, 1080), ScreenInfo.Simple(1920, 0, 1920, 1080)];
        // The two screens span x 0 to 3840, and a 200 px orb at 100,100 lies wholly on screen 0,
        // so it is not moved.
        var inside = ScreenPlacement.Clamp(100, 100, 200, 200, screens, 1.0);
        Assert.Equal(new PlacementResult(100, 100, 0, false), inside);
        // At x = 3900 the orb starts past the right edge, so it moves onto screen 1 and must end
        // at x ≤ 3640 to keep its 200 px inside 3840.
        var outside = ScreenPlacement.Clamp(3900, 100, 200, 200, screens, 1.0);
        Assert.True(outside.Moved);
        Assert.Equal(1, outside.ScreenIndex);
        Assert.True(outside.X + 200 <= 3840);
    }

    [Fact]
    public void UpdateDecisionOffersOnlyNewerReleasesAndTrustedLinks()
    {
        Assert.Equal(UpdateStatus.Unknown, UpdateDecision.Evaluate("1.2.0", null).Status);
        Assert.Equal(UpdateStatus.Unreachable, UpdateDecision.Evaluate("1.2.0", new UpdateProbe(false, "", null)).Status);
        Assert.Equal(UpdateStatus.UpToDate, UpdateDecision.Evaluate("1.3.0", new UpdateProbe(true, "1.3.0", null)).Status);
        // A newer version is still offered, but a link the decision does not accept comes back
        // null; 1.3.0-beta sorts below 1.3.0.
        var (status, _, link) = UpdateDecision.Evaluate("1.2.0", new UpdateProbe(true, "1.3.0", "https://evil.example/x"));
        Assert.Equal(UpdateStatus.UpdateAvailable, status);
        Assert.Null(link);
        Assert.True(UpdateDecision.CompareVersions("1.3.0-beta", "1.3.0") < 0);
    }

    [Fact]
    public void LicenseAccessRequestNamesTheDeviceOrIsEmpty()
    {
        var device = new string('a', 64);
        // An id of 64 'a' characters is copied into the request next to a 32-character nonce; an
        // id of 64 'z' characters makes CreateRequest return an empty string.
        var request = JsonNode.Parse(LicenseAccessBundle.CreateRequest(new("k", "spki", 1, 2, 3, device)))!;
        Assert.Equal(device, request["deviceId"]!.GetValue<string>());
        Assert.Equal(32, request["nonce"]!.GetValue<string>().Length);
        Assert.Equal("", LicenseAccessBundle.CreateRequest(new("k", "spki", 1, 2, 3, new string('z', 64))));
    }

    [Fact]
    public void FanDocumentsRoundTripModes()
    {
        var zones = new Dictionary<string, List<string>> { ["cpu"] = ["CPU Fan"], ["gpu"] = ["GPU Fan 1"] };
        // The payload built from these modes must carry rampUp 18, and ModesFromCommands must read
        // both modes back from it.
        string payload = FanCommands.BuildPayload(new Dictionary<string, string> { ["cpu"] = "aggressive", ["gpu"] = "full" }, zones);
        Assert.Equal(18, JsonNode.Parse(payload)!["rampUp"]!.GetValue<int>());
        var modes = FanCommands.ModesFromCommands(payload, zones);
        Assert.Equal("aggressive", modes["cpu"]);
        Assert.Equal("full", modes["gpu"]);
        // A healthy status stamped one second before the evaluation time is still expected not to
        // permit mode changes.
        Assert.False(FanControlReadiness.Evaluate(
            """{"protocolVersion":1,"controllerId":"PersonalFanController","timestampUtc":"2026-01-01T00:00:00Z","health":"ok"}""",
            new DateTimeOffset(2026, 1, 1, 0, 0, 1, TimeSpan.Zero)).CanChangeModes);
    }

    [Fact]
    public void GpuFanProfileNeverRunsBelowTheCardCurve()
    {
        var limits = new GpuFanLimits(30, 100, 1, 25, 100, 1);
        var baseline = new GpuFanSettings([new(40, 30), new(60, 45), new(80, 70), new(95, 80)], true);
        var smart = GpuFanControl.Profile(baseline, limits, "smart");
        // Every smart point must be at or above the baseline point at the same index, the last
        // point must reach 100 and zero-RPM is off; an unknown mode throws.
        Assert.All(smart.Points.Zip(baseline.Points), p => Assert.True(p.First.Percent >= p.Second.Percent));
        Assert.Equal(100, smart.Points[^1].Percent);
        Assert.False(smart.ZeroRpm);
        Assert.Throws<ArgumentException>(() => GpuFanControl.Profile(baseline, limits, "turbo"));
        // With 100 and 95 the operating limit is 95; with 105, above 100, no limit is returned.
        Assert.Equal(95, CpuBenchmarkThermalPolicy.OperatingLimit(100, 95, CpuBenchmarkThermalPolicy.HardwareSource));
        Assert.Null(CpuBenchmarkThermalPolicy.OperatingLimit(100, 105, CpuBenchmarkThermalPolicy.HardwareSource));
        Assert.Equal(1, GpuSelectionPolicy.SelectIndex([
            new("Intel UHD Graphics", "/gpu-intel/0", 0, false, false, true, true),
            new("AMD Radeon RX 9070 XT", "/gpu-amd/0", 16384, true, true, true, true)]));
    }

    [Fact]
    public void ReleaseIdentityIsVerifiedOnlyWhenHashRevisionAndRowAgree()
    {
        string hash = new('A', 64), revision = new('b', 40);
        var expectation = new ReleaseManifestExpectation("QuateRen", "1.0.0", "QuateRen.exe");
        // The claims carry the hash in lower case against an upper-case expected hash, so matching
        // ignores case.
        var claims = new ReleaseManifestClaims(true, "1", "QuateRen", "1.0.0", "QuateRen.exe", 1, hash.ToLowerInvariant());
        ReleaseVerdict Judge(string running, ReleaseManifestClaims c) =>
            ReleaseIdentityReader.Judge(ReleaseVerdict.Unreadable, hash, running, revision, revision, c, expectation);
        Assert.Equal(ReleaseVerdict.Verified, Judge(hash, claims));
        // A different running hash or a second exe row gives Mismatch, while "(no file)" or a
        // schema token of 1.0 instead of 1 gives Unreadable.
        Assert.Equal(ReleaseVerdict.Mismatch, Judge(new string('C', 64), claims));
        Assert.Equal(ReleaseVerdict.Mismatch, Judge(hash, claims with { AppExeRowCount = 2 }));
        Assert.Equal(ReleaseVerdict.Unreadable, Judge("(no file)", claims));
        Assert.Equal(ReleaseVerdict.Unreadable, Judge(hash, claims with { SchemaToken = "1.0" }));
    }

    [Fact]
    public void RetiredClaudeMigrationPrunesOnlyItsOwnKeys()
    {
        var config = JsonNode.Parse("""{"composites":[{"id":"claude"},{"id":"cpu"}],"claudeOrbFollowsApp":true,"autoStartOrbs":["CPU","CLAUDE"],"orbSizePx":280}""")!.AsObject();
        var removed = new List<string>();
        // Pruning removes only the claude composite, claudeOrbFollowsApp and CLAUDE and keeps the
        // rest in order; a second pass finds nothing and returns false.
        Assert.True(RetiredClaudeMigration.PruneConfig(config, removed));
        Assert.Equal("""{"composites":[{"id":"cpu"}],"autoStartOrbs":["CPU"],"orbSizePx":280}""", config.ToJsonString());
        Assert.False(RetiredClaudeMigration.PruneConfig(config, removed));
    }

    [Fact]
    public void BackgroundLifetimeStopsOnceTheAppWasSeenAndLeaves()
    {
        var policy = new BackgroundLifetimePolicy();
        // Not yet having seen the app keeps the process running; once it has been seen, the next
        // call without it asks to stop.
        Assert.False(policy.ShouldStop(false, TimeSpan.FromMinutes(1)));
        Assert.False(policy.ShouldStop(true, TimeSpan.FromMinutes(2)));
        Assert.True(policy.ShouldStop(false, TimeSpan.FromMinutes(2)));
        Assert.Throws<InvalidDataException>(() => SensorDiagnosticContract.Normalize("""{"schema":2}"""));
    }
}

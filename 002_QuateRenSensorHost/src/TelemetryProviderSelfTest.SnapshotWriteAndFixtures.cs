/*
 * Supplies the fixtures that the other self-test parts share, and runs the self-tests for snapshot
 * writing and for the write policy, reporting each result through a `check(name, passed)`
 * callback. The fixtures include a fake AMD worker transport, serialized worker responses, sensor
 * snapshots, and storage topology rows and readers. The provider built here reads its time from a
 * `MutableClock`, so tests control elapsed time only by calling `Advance`. The fake transport
 * counts poll commands, and that count decides whether it sends the startup handshake or its
 * scripted line.
 */
using System.Text.Json;
using QuateRen.Core;
namespace QuateRen.SensorHost;

internal static partial class TelemetryProviderSelfTest
{
    /// <summary>
    /// Builds a provider whose start delegate ignores its argument and calls the supplied transport
    /// factory. Unless a test overrides them, the response timeout is 50 ms and the backoff runs
    /// from 1 s up to 4 s. The last argument is always 50 ms.
    /// </summary>
    private static AmdTelemetryProvider Provider(Func<IAmdWorkerTransport> start,
        MutableClock clock, TimeSpan? responseTimeout = null,
        TimeSpan? initialBackoff = null, TimeSpan? maximumBackoff = null)
        => new("fake-worker.exe", _ => start(), () => clock.UtcNow,
            responseTimeout ?? TimeSpan.FromMilliseconds(50),
            initialBackoff ?? TimeSpan.FromSeconds(1),
            maximumBackoff ?? TimeSpan.FromSeconds(4),
            TimeSpan.FromMilliseconds(50));

    /// <summary>
    /// Serializes a worker response that has no GPUs and carries only the error fields. It is
    /// stamped with the real `DateTime.UtcNow`, not the test clock.
    /// </summary>
    private static string Error(string message, string? kind = null, bool disableForSession = false)
        => JsonSerializer.Serialize(new AmdWorkerResponse {
            GeneratedAtUtc = DateTime.UtcNow.ToString("o"),
            Error = message,
            ErrorKind = kind,
            DisableForSession = disableForSession
        });

    /// <summary>
    /// Serializes a response with one GPU. Its timestamp comes from the caller, so it can match the
    /// mutable clock. Adapter index 4 and PCI bus 3 match the discrete identity built in `Amd`.
    /// </summary>
    private static string Success(DateTime now)
        => JsonSerializer.Serialize(new AmdWorkerResponse {
            GeneratedAtUtc = now.ToString("o"),
            Gpus =
            [
                new AmdGpuSample {
                    Name = "Synthetic AMD GPU",
                    PnpId = "PCI\\VEN_1002&DEV_7550\\TEST",
                    AdlAdapterIndex = 4,
                    PciBus = 3,
                    PciDevice = 0,
                    PciFunction = 0,
                    CoreLoadPercent = 25,
                    CoreTempC = 45,
                    HotspotTempC = 53,
                    MemoryTempC = 62,
                    CoreClockMHz = 1700,
                    MemoryClockMHz = 2300,
                    VramUsedMB = 4096,
                    VramTotalMB = 16384,
                    BoardPowerW = 80,
                    FanRpm = 0
                }
            ]
        });

    /// <summary>
    /// Runs three checks in a throwaway directory: the written timing fields read back correctly, a
    /// failed write reports evidence, and lifetime leases are exclusive per path.
    /// </summary>
    private static void RunSnapshotWriteSelfTest(Action<string, bool> check)
    {
        // The hyphen-free GUID gives each run its own directory, so parallel or leftover runs
        // cannot collide.
        var directory = Path.Combine(Path.GetTempPath(),
            "cco-snapshot-write-selftest-" + Guid.NewGuid().ToString("N"));
        try
        {
            Directory.CreateDirectory(directory);
            var path = Path.Combine(directory, "snapshot.json");
            var inputEvidence = new SensorSnapshot
            {
                GeneratedAtUtc = DateTime.UtcNow.ToString("o"),
                Host = new HostInfo
                {
                    TelemetryTiming = new TelemetryTimingInfo
                    {
                        CycleSequence = 7,
                        LhmPollMs = 15,
                        ConvenienceBuildMs = 55000,
                        WorkBeforeWriteMs = 55020,
                        SlowStage = "convenience-build",
                        SlowStageMs = 55000,
                        PreviousWriteSucceeded = true
                    }
                }
            };
            // The file is parsed again from disk, so the check covers what was actually written,
            // under its camelCase property names, and not only the returned result.
            var ok = SnapshotWriter.WriteDetailed(path, inputEvidence);
            using (var doc = JsonDocument.Parse(File.ReadAllText(path)))
            {
                check("snapshot exposes honest cycle-stage timing diagnostics",
                    ok.Success && doc.RootElement.GetProperty("host")
                        .GetProperty("telemetryTiming")
                        .GetProperty("slowStage").GetString() == "convenience-build"
                    && doc.RootElement.GetProperty("host")
                        .GetProperty("telemetryTiming")
                        .GetProperty("convenienceBuildMs").GetDouble() == 55000
                    && doc.RootElement.GetProperty("host")
                        .GetProperty("telemetryTiming")
                        .GetProperty("workBeforeWriteMs").GetDouble() == 55020);
            }

            // Using an existing directory as the target file path makes the write fail, without
            // needing to change any permissions.
            var denied = Path.Combine(directory, "existing-directory");
            Directory.CreateDirectory(denied);
            var failure = SnapshotWriter.WriteDetailed(denied, inputEvidence);
            check("snapshot write failure returns evidence",
                !failure.Success
                && !string.IsNullOrWhiteSpace(failure.ErrorType)
                && !string.IsNullOrWhiteSpace(failure.Message));
            var leasedPath = Path.Combine(directory, "leased.snapshot.json");
            // `using var` keeps all three leases held until the try block ends. They are therefore
            // released before the `finally` block deletes the directory.
            using var firstLease = SnapshotWriter.TryAcquireLifetimeLease(
                leasedPath, out _);
            // A second lease on the same path has to come back null, and its error text must
            // contain "another process"; the check below tests this string ordinally.
            using var duplicateLease = SnapshotWriter.TryAcquireLifetimeLease(
                leasedPath, out var duplicateError);
            // A lease on a different file in the same directory has to succeed, which shows that
            // the exclusion is per path and not per directory.
            using var independentPathLease =
                SnapshotWriter.TryAcquireLifetimeLease(
                    Path.Combine(directory, "independent.snapshot.json"), out _);
            check("writer lifetime lease excludes the same path across sessions",
                firstLease is not null && duplicateLease is null
                && duplicateError!.Contains("another process", StringComparison.Ordinal)
                && independentPathLease is not null);
        }
        finally
        {
            // Errors during cleanup are swallowed, so a file left behind cannot hide the results
            // already reported.
            try { Directory.Delete(directory, true); } catch { }
        }
    }

    /// <summary>
    /// Checks the failure-streak rules. Two failures in a row do not abort, a success sets the
    /// streak back to zero, and three failures in a row abort. Separately,
    /// `BoundedRunHasNoSuccessfulWrite` is false before any attempt, true after only failures, and
    /// false again once any write succeeds.
    /// </summary>
    private static void RunSnapshotWritePolicySelfTests(Action<string, bool> check)
    {
        var transient = new SnapshotWritePolicy();
        transient.Record(false);
        transient.Record(false);
        check("snapshot write policy tolerates two consecutive failures",
            !transient.ShouldAbort);
        transient.Record(true);
        check("successful snapshot write resets the failure streak",
            !transient.ShouldAbort && transient.ConsecutiveFailures == 0
            && transient.SuccessfulWrites == 1);

        var persistent = new SnapshotWritePolicy();
        persistent.Record(false);
        persistent.Record(false);
        persistent.Record(false);
        check("snapshot write policy aborts on the third consecutive failure",
            persistent.ShouldAbort && persistent.ConsecutiveFailures == 3);

        var unused = new SnapshotWritePolicy();
        check("bounded write policy does not fail before an attempt",
            !unused.BoundedRunHasNoSuccessfulWrite);
        unused.Record(false);
        check("bounded write policy fails after attempts with zero successful writes",
            unused.BoundedRunHasNoSuccessfulWrite);
        unused.Record(true);
        check("bounded write policy accepts a run with any successful write",
            !unused.BoundedRunHasNoSuccessfulWrite);
    }

    /// <summary>
    /// Builds an "lhm" snapshot in which the GPU rows carry only partial identities (adapter index,
    /// empty stable id). The CPU, SuperIO and NVMe rows carry no identity. `reverse` swaps the
    /// order of the two GPUs so tests can show that the result does not depend on row order.
    /// </summary>
    private static TelemetryProviderSnapshot Baseline(DateTime now, bool reverse)
    {
        var amd = new ProviderReading[] {
            Row("AMD Radeon(TM) Graphics", "/gpu-amd/0", "Temperature", "GPU Core", 39, Partial(0)),
            Row("AMD Radeon(TM) Graphics", "/gpu-amd/0", "Power", "GPU Package", 7, Partial(0))
        };
        var discrete = new ProviderReading[] {
            Row("AMD Radeon RX 9070 XT", "/gpu-amd/4", "Temperature", "GPU Core", 41, Partial(4)),
            Row("AMD Radeon RX 9070 XT", "/gpu-amd/4", "Power", "GPU Package", 44, Partial(4)),
            Row("AMD Radeon RX 9070 XT", "/gpu-amd/4", "Fan", "GPU Fan", 900, Partial(4)),
            Row("AMD Radeon RX 9070 XT", "/gpu-amd/4", "SmallData", "GPU Memory Total", 16384, Partial(4))
        };
        var rows = reverse ? discrete.Concat(amd) : amd.Concat(discrete);
        return Snapshot("lhm", now, rows.Concat(new[] {
            Row("AMD Ryzen 7 9800X3D", "/amdcpu/0", "Temperature", "CPU Package", 61, null),
            Row("AMD Ryzen 7 9800X3D", "/amdcpu/0", "Power", "Package", 83, null),
            Row("Nuvoton NCT6799D", "/lpc/nct6799d", "Fan", "System Fan #1", 740, null),
            Row("NVMe", "/nvme/0", "Level", "Remaining Life", 98, null)
        }).ToArray());
    }

    /// <summary>
    /// Builds an "amd-adlx" snapshot with full identities. Its adapter indexes 0 and 4 match the
    /// `Baseline` GPUs, but its readings differ: for example, GPU Core is 52 here against 41 in
    /// `Baseline`.
    /// </summary>
    private static TelemetryProviderSnapshot Amd(DateTime now, bool reverse)
    {
        var integratedIdentity = Identity(0, 14, @"PCI\VEN_1002&DEV_13C0");
        var discreteIdentity = Identity(4, 3, @"PCI\VEN_1002&DEV_7550");
        var integrated = new ProviderReading[] {
            Row("AMD Radeon(TM) Graphics", integratedIdentity.StableId,
                "Temperature", "GPU Core", 43, integratedIdentity)
        };
        var discrete = new ProviderReading[] {
            Row("AMD Radeon RX 9070 XT", discreteIdentity.StableId, "Temperature", "GPU Core", 52, discreteIdentity),
            Row("AMD Radeon RX 9070 XT", discreteIdentity.StableId, "Power", "GPU Package", 71, discreteIdentity),
            Row("AMD Radeon RX 9070 XT", discreteIdentity.StableId, "Fan", "GPU Fan", 0, discreteIdentity)
        };
        return Snapshot("amd-adlx", now, (reverse ? discrete.Concat(integrated) : integrated.Concat(discrete)).ToArray());
    }

    /// <summary>
    /// An identity with an empty stable id and every PCI/PnP field null, so only the adapter index
    /// can link it to another reading.
    /// </summary>
    private static PhysicalAdapterIdentity Partial(int index)
        => new("", index, null, null, null, null);

    /// <summary>
    /// For example, bus 3 with `PCI\VEN_1002&amp;DEV_7550` gives
    /// "amd:pci:03:00.0|pnp:PCIVEN1002DEV7550", and bus 14 is written as "0E". Device and function
    /// are always 0.
    /// </summary>
    private static PhysicalAdapterIdentity Identity(int index, int bus, string pnp)
        => new($"amd:pci:{bus:X2}:00.0|pnp:{new string(pnp.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant()}",
            index, pnp, bus, 0, 0);

    /// <summary>
    /// Takes the hardware type from the prefix of the identifier: "/nvme" gives Storage, "/amdcpu"
    /// gives Cpu, "/lpc" gives SuperIO, and anything else gives GpuAmd. The sensor identifier joins
    /// the parts, e.g. "/gpu-amd/4/Power/GPU Package".
    /// </summary>
    private static ProviderReading Row(string hardware, string id, string type,
        string name, float? value, PhysicalAdapterIdentity? identity)
    {
        var raw = new RawSensor {
            HardwareName = hardware,
            HardwareType = id.StartsWith("/nvme", StringComparison.Ordinal) ? "Storage"
                : id.StartsWith("/amdcpu", StringComparison.Ordinal) ? "Cpu"
                : id.StartsWith("/lpc", StringComparison.Ordinal) ? "SuperIO" : "GpuAmd",
            HardwareIdentifier = id,
            SensorName = name,
            SensorType = type,
            SensorIdentifier = id + "/" + type + "/" + name,
            Value = value
        };
        return new ProviderReading(raw, identity);
    }

    /// <summary>
    /// The readings list is a new `List` built from the params array.
    /// </summary>
    private static TelemetryProviderSnapshot Snapshot(string provider, DateTime generated, params ProviderReading[] rows)
        => new() { Provider = provider, GeneratedAtUtc = generated, Readings = rows.ToList() };

    /// <summary>
    /// By default the identifier is the integrated test path. Tests that need a second adapter pass
    /// their own `id`.
    /// </summary>
    internal static RawSensor IntelGpuSensor(string type, string name, float? value,
        string id = "/gpu-intel-integrated/test")
        => new() { HardwareType = "GpuIntel", HardwareName = "Intel UHD",
            HardwareIdentifier = id, SensorType = type, SensorName = name,
            Value = value };

    internal static RawSensor CpuPackagePowerSensor(float value)
        => new() { HardwareType = "Cpu",
            HardwareName = "12th Gen Intel Core i9-12900K",
            HardwareIdentifier = "/intelcpu/0", SensorType = "Power",
            SensorName = "CPU Package", Value = value };

    internal static RawSensor CpuTemperatureSensor(string cpuName, string sensorName,
        float value)
        => new() { HardwareType = "Cpu", HardwareName = cpuName,
            HardwareIdentifier = "/intelcpu/0", SensorType = "Temperature",
            SensorName = sensorName, Value = value };

    internal static RawSensor AmdCpuTemperatureSensor(string cpuName)
        => new() { HardwareType = "Cpu", HardwareName = cpuName,
            HardwareIdentifier = "/amdcpu/0", SensorType = "Temperature",
            SensorName = "Core (Tctl/Tdie)", Value = 55 };

    internal static RawSensor CpuLoadSensor(string name, float value)
        => new() { HardwareType = "Cpu", HardwareName = "CPU fixture",
            HardwareIdentifier = "/cpu/0", SensorType = "Load", SensorName = name,
            Value = value };

    /// <summary>
    /// `letters` is a params array and comes last, so callers must give the optional arguments
    /// before any drive letters. The values 20 and 1000d are fixed for every disk, and
    /// `PhysicalLocation` and `ProvenMembers` are always null.
    /// </summary>
    internal static WinDisk CreateWinDisk(int number, string name, string bus, string media,
        string health = "healthy", string? serial = null,
        IReadOnlyList<string>? memberSerials = null, params string[] letters)
        => new(number, name, letters, 20, health, bus, media, 1000d, serial,
            PhysicalLocation: null, ProvenMemberSerialNumbers: memberSerials, ProvenMembers: null);

    /// <summary>
    /// The media type comes from `rotational` (HDD or SSD). One `life` value fills both the
    /// remaining-life and health percentages.
    /// </summary>
    internal static SmartMember CreateSmartMember(string serial, string model,
        bool rotational, string state = "healthy", double? life = null,
        string device = "/dev/csmi0,0", double? capacityGb = null)
        => new() { Device = device, DevType = "csmi", Model = model,
            Serial = serial, Rotational = rotational, BusType = "Controller",
            MediaType = rotational ? "HDD" : "SSD", HealthState = state,
            RemainingLifePercent = life, HealthPercent = life, CapacityGB = capacityGb };

    /// <summary>
    /// The unique id is "unique-" plus the serial. The location text "Slot n" and the slot number
    /// both come from `slot`, so they always agree.
    /// </summary>
    internal static StorageSpacesTopology.PhysicalDiskRow CreatePhysicalDiskRow(
        string id, string serial, int slot, string state = "healthy")
        => new(id, "Example NVMe 1 TB", serial, "unique-" + serial, state,
            "NVMe", "SSD", 932d, "Slot " + slot, slot);

    /// <summary>
    /// When pools and pool-to-physical associations are left out, they are passed through as null.
    /// </summary>
    internal static StorageSpacesTopology.RawSnapshot CreateRawSnapshot(
        IReadOnlyList<StorageSpacesTopology.DiskRow> disks,
        IReadOnlyList<StorageSpacesTopology.VirtualDiskRow> virtuals,
        IReadOnlyList<StorageSpacesTopology.PhysicalDiskRow> physical,
        IReadOnlyList<StorageSpacesTopology.AssociationRow> toDisk,
        IReadOnlyList<StorageSpacesTopology.AssociationRow> toPhysical,
        IReadOnlyList<StorageSpacesTopology.StoragePoolRow>? pools = null,
        IReadOnlyList<StorageSpacesTopology.AssociationRow>? poolToPhysical = null)
        => new(disks, virtuals, physical, toDisk, toPhysical, pools, poolToPhysical);

    /// <summary>
    /// Returns the same snapshot instance on every `Read`.
    /// </summary>
    private sealed class FixtureSpacesReader(StorageSpacesTopology.RawSnapshot snapshot)
        : StorageSpacesTopology.IReader
    {
        public StorageSpacesTopology.RawSnapshot Read() => snapshot;
    }

    /// <summary>
    /// Makes every read fail with `UnauthorizedAccessException`, to test the path where topology
    /// access is denied.
    /// </summary>
    private sealed class DeniedSpacesReader : StorageSpacesTopology.IReader
    {
        public StorageSpacesTopology.RawSnapshot Read()
            => throw new UnauthorizedAccessException("fixture");
    }

    /// <summary>
    /// Time changes only through `Advance`, so timeout and backoff tests are deterministic.
    /// </summary>
    private sealed class MutableClock
    {
        public MutableClock(DateTime utcNow) => UtcNow = utcNow;
        public DateTime UtcNow { get; private set; }
        public void Advance(TimeSpan value) => UtcNow = UtcNow.Add(value);
    }

    /// <summary>
    /// Simulates the worker process. Before the first poll it answers with the "amd-worker-ready"
    /// handshake, and after that it answers with the scripted reader.
    /// </summary>
    private sealed class FakeWorkerTransport : IAmdWorkerTransport
    {
        private readonly Func<Task<string?>> _read;
        private FakeWorkerTransport(Func<Task<string?>> read) => _read = read;
        public bool HasExited { get; private set; }
        public bool Stopped { get; private set; }
        public bool Disposed { get; private set; }
        public int PollCommands { get; private set; }
        public bool RefuseStop { get; set; }
        private bool HangDuringStartup { get; init; }
        public static FakeWorkerTransport Line(string value) => new(() => Task.FromResult<string?>(value));
        /// <summary>
        /// Each read gets a new `TaskCompletionSource` whose task never completes, which drives the
        /// provider's response timeout.
        /// </summary>
        public static FakeWorkerTransport Never() => new(() => new TaskCompletionSource<string?>().Task);
        public static FakeWorkerTransport NeverDuringStartup()
            => new(() => new TaskCompletionSource<string?>().Task) { HangDuringStartup = true };
        public void SendPoll() => PollCommands++;
        /// <summary>
        /// For example, with `Line("x")` a read before any `SendPoll` returns "amd-worker-ready",
        /// and every read after one returns "x".
        /// </summary>
        public Task<string?> ReadLineAsync()
            => PollCommands <= 0 && !HangDuringStartup ? Task.FromResult<string?>("amd-worker-ready") : _read();
        /// <summary>
        /// With `RefuseStop` set, `Stop` is recorded but `HasExited` stays false, which simulates a
        /// worker that ignores the stop request.
        /// </summary>
        public void Stop() { Stopped = true; HasExited = !RefuseStop; }
        public void Dispose() => Disposed = true;
    }
}

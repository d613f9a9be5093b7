/*
 * Defines the JSON shape of one sensor snapshot, with every wire name fixed by a JsonPropertyName
 * attribute. SensorSnapshot is the root: it carries identity and sequencing fields, a HostInfo
 * describing the producing process and its diagnostics, the flat RawSensor list, and a Convenience
 * block of per-device summaries for CPU, GPUs, memory and storage. The types hold no logic. Every
 * list and dictionary starts empty and the nested Host, Convenience, Cpu, Memory and
 * StorageMemberCollection objects start constructed, so a freshly built snapshot has empty
 * collections rather than nulls. Optional readings are nullable so an absent value stays distinct
 * from zero.
 */
namespace QuateRen.SensorHost;

using System.Text.Json.Serialization;

/// <summary>
/// Backend probe result. PawnIoInstalled is a bool? so "not known" stays distinct from false, and
/// PawnIoVersion and ProbeErrorType are null when not filled.
/// </summary>
public sealed class LhmBackendInfo
{
    /// <summary>
    /// Defaults to "probe-failed", so an instance whose state is never set reports a failed probe
    /// rather than an empty string.
    /// </summary>
    [JsonPropertyName("pawnIoState")]
    public string PawnIoState { get; set; } = "probe-failed";
    [JsonPropertyName("pawnIoInstalled")]
    public bool? PawnIoInstalled { get; set; }
    [JsonPropertyName("pawnIoVersion")]
    public string? PawnIoVersion { get; set; }
    [JsonPropertyName("probeErrorType")]
    public string? ProbeErrorType { get; set; }
}

/// <summary>
/// Per-cycle timing breakdown hung off HostInfo.TelemetryTiming. Durations are doubles in
/// milliseconds, and timestamps are plain strings whose format is whatever the producer writes.
/// </summary>
public sealed class TelemetryTimingInfo
{
    [JsonPropertyName("cycleSequence")]
    public long CycleSequence { get; set; }
    [JsonPropertyName("cycleStartedAtUtc")]
    public string? CycleStartedAtUtc { get; set; }
    [JsonPropertyName("sampleCompletedAtUtc")]
    public string? SampleCompletedAtUtc { get; set; }
    [JsonPropertyName("scheduleDelayMs")]
    public double ScheduleDelayMs { get; set; }
    [JsonPropertyName("lhmPollMs")]
    public double LhmPollMs { get; set; }
    [JsonPropertyName("omittedHardwareQueries")]
    public int OmittedHardwareQueries { get; set; }
    [JsonPropertyName("hardwareQueries")]
    public List<HardwareQueryTiming> HardwareQueries { get; set; } = [];
    /// <summary>
    /// AmdPollMs is nullable while LhmPollMs is not, so a cycle without an AMD poll can leave it
    /// null instead of reporting 0 ms.
    /// </summary>
    [JsonPropertyName("amdPollMs")]
    public double? AmdPollMs { get; set; }
    [JsonPropertyName("mergeMs")]
    public double MergeMs { get; set; }
    [JsonPropertyName("convenienceBuildMs")]
    public double ConvenienceBuildMs { get; set; }
    [JsonPropertyName("workBeforeWriteMs")]
    public double WorkBeforeWriteMs { get; set; }
    /// <summary>
    /// The previous-write fields are all nullable, so a cycle can report no earlier write at all,
    /// which stays distinct from a write that failed.
    /// </summary>
    [JsonPropertyName("previousWriteMs")]
    public double? PreviousWriteMs { get; set; }
    [JsonPropertyName("previousWriteSucceeded")]
    public bool? PreviousWriteSucceeded { get; set; }
    [JsonPropertyName("previousWriteError")]
    public string? PreviousWriteError { get; set; }
    /// <summary>
    /// SlowStage and SlowStageMs are independent nullables, and nothing here forces them to be set
    /// together.
    /// </summary>
    [JsonPropertyName("slowStage")]
    public string? SlowStage { get; set; }
    [JsonPropertyName("slowStageMs")]
    public double? SlowStageMs { get; set; }
    [JsonPropertyName("amdState")]
    public string? AmdState { get; set; }
    /// <summary>
    /// Non-nullable, so it reads 0 until the producer sets a count.
    /// </summary>
    [JsonPropertyName("amdConsecutiveFailures")]
    public int AmdConsecutiveFailures { get; set; }
    [JsonPropertyName("amdBackoffUntilUtc")]
    public string? AmdBackoffUntilUtc { get; set; }
    [JsonPropertyName("amdLastError")]
    public string? AmdLastError { get; set; }
}

/// <summary>
/// CPU summary. Scalar readings are nullable so a missing sensor stays null rather than 0.
/// </summary>
public sealed class CpuConvenience
{
    [JsonPropertyName("packageTempC")]
    public double? PackageTempC { get; set; }
    [JsonPropertyName("packagePowerW")]
    public double? PackagePowerW { get; set; }
    [JsonPropertyName("coresPowerW")]
    public double? CoresPowerW { get; set; }
    [JsonPropertyName("totalLoadPercent")]
    public double? TotalLoadPercent { get; set; }
    [JsonPropertyName("tjMaxC")]
    public double? TjMaxC { get; set; }
    [JsonPropertyName("tjMaxSource")]
    public string? TjMaxSource { get; set; }
    [JsonPropertyName("thermalLimit")]
    public CpuThermalLimitInfo? ThermalLimit { get; set; }
    /// <summary>
    /// Each per-core map is keyed by a string label and starts empty, never null, on a new
    /// instance.
    /// </summary>
    [JsonPropertyName("perCoreTempsC")]
    public Dictionary<string, double> PerCoreTempsC { get; set; } = [];
    [JsonPropertyName("perCoreClocksMHz")]
    public Dictionary<string, double> PerCoreClocksMHz { get; set; } = [];
    [JsonPropertyName("perCoreLoadPercent")]
    public Dictionary<string, double> PerCoreLoadPercent { get; set; } = [];
}

/// <summary>
/// Immutable record. The property: target places each JSON name on the generated property rather
/// than on the constructor parameter. MaximumC and EffectiveMaximumC are carried as separate
/// values.
/// </summary>
public sealed record CpuThermalLimitInfo(
    [property: JsonPropertyName("hardwareIdentifier")] string HardwareIdentifier,
    [property: JsonPropertyName("model")] string Model,
    [property: JsonPropertyName("maximumC")] double MaximumC,
    [property: JsonPropertyName("effectiveMaximumC")] double EffectiveMaximumC,
    [property: JsonPropertyName("source")] string Source,
    [property: JsonPropertyName("reference")] string Reference);

/// <summary>
/// One entry in Convenience.Gpus. Identity strings default to empty, and no rule here limits how
/// many entries have Selected set.
/// </summary>
public sealed class GpuConvenience
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = "";
    [JsonPropertyName("hardwareType")]
    public string HardwareType { get; set; } = "";
    [JsonPropertyName("hardwareIdentifier")]
    public string HardwareIdentifier { get; set; } = "";
    [JsonPropertyName("selected")]
    public bool Selected { get; set; }
    [JsonPropertyName("coreLoadPercent")]
    public double? CoreLoadPercent { get; set; }
    [JsonPropertyName("coreTempC")]
    public double? CoreTempC { get; set; }
    [JsonPropertyName("memoryJunctionTempC")]
    public double? MemoryJunctionTempC { get; set; }
    [JsonPropertyName("hotspotTempC")]
    public double? HotspotTempC { get; set; }
    [JsonPropertyName("coreClockMHz")]
    public double? CoreClockMHz { get; set; }
    [JsonPropertyName("memoryClockMHz")]
    public double? MemoryClockMHz { get; set; }
    [JsonPropertyName("fanRpm")]
    public double? FanRpm { get; set; }
    [JsonPropertyName("powerW")]
    public double? PowerW { get; set; }
    /// <summary>
    /// Used and total VRAM are both in MB and independently nullable, so a usage ratio needs both
    /// present and a nonzero total.
    /// </summary>
    [JsonPropertyName("vramUsedMB")]
    public double? VramUsedMB { get; set; }
    [JsonPropertyName("vramTotalMB")]
    public double? VramTotalMB { get; set; }
    [JsonPropertyName("voltageV")]
    public double? VoltageV { get; set; }
}

public sealed class MemoryConvenience
{
    [JsonPropertyName("loadPercent")]
    public double? LoadPercent { get; set; }
    [JsonPropertyName("usedGB")]
    public double? UsedGB { get; set; }
    [JsonPropertyName("availableGB")]
    public double? AvailableGB { get; set; }
    /// <summary>
    /// Current and rated speed are kept side by side so they can be compared, and either may be
    /// null.
    /// </summary>
    [JsonPropertyName("speedMHz")]
    public double? SpeedMHz { get; set; }
    [JsonPropertyName("ratedSpeedMHz")]
    public double? RatedSpeedMHz { get; set; }
    [JsonPropertyName("moduleCount")]
    public int? ModuleCount { get; set; }
    [JsonPropertyName("totalGB")]
    public double? TotalGB { get; set; }
    [JsonPropertyName("hottestDimmTempC")]
    public double? HottestDimmTempC { get; set; }
}

/// <summary>
/// One logical storage entry. Health fields use the string states that StorageHealth works with,
/// and Members holds per-member SMART data.
/// </summary>
public sealed class StorageConvenience
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = "";
    /// <summary>
    /// Defaults to "unknown", the value StorageHealth.Normalize returns for null or unrecognized
    /// input, so an unset entry gets a StorageHealth.Rank of 0.
    /// </summary>
    [JsonPropertyName("healthState")]
    public string HealthState { get; set; } = "unknown";
    /// <summary>
    /// The default "unavailable" is not one of StorageHealth's four states; passed through
    /// Normalize it becomes "unknown".
    /// </summary>
    [JsonPropertyName("detailedHealthState")]
    public string DetailedHealthState { get; set; } = "unavailable";
    [JsonPropertyName("healthReasons")]
    public List<string> HealthReasons { get; set; } = [];
    [JsonPropertyName("tempC")]
    public double? TempC { get; set; }
    [JsonPropertyName("healthPercent")]
    public double? HealthPercent { get; set; }
    [JsonPropertyName("remainingLifePercent")]
    public double? RemainingLifePercent { get; set; }
    [JsonPropertyName("remainingLifeSource")]
    public string? RemainingLifeSource { get; set; }
    [JsonPropertyName("detailedHealthReason")]
    public string? DetailedHealthReason { get; set; }
    [JsonPropertyName("detailedHealthObservedAtUtc")]
    public string? DetailedHealthObservedAtUtc { get; set; }
    [JsonPropertyName("usedSpacePercent")]
    public double? UsedSpacePercent { get; set; }
    [JsonPropertyName("activityPercent")]
    public double? ActivityPercent { get; set; }
    [JsonPropertyName("readActivityPercent")]
    public double? ReadActivityPercent { get; set; }
    [JsonPropertyName("writeActivityPercent")]
    public double? WriteActivityPercent { get; set; }
    [JsonPropertyName("readRateBytes")]
    public double? ReadRateBytes { get; set; }
    [JsonPropertyName("writeRateBytes")]
    public double? WriteRateBytes { get; set; }
    [JsonPropertyName("totalSpaceGB")]
    public double? TotalSpaceGB { get; set; }
    [JsonPropertyName("freeSpaceGB")]
    public double? FreeSpaceGB { get; set; }
    [JsonPropertyName("powerOnHours")]
    public double? PowerOnHours { get; set; }
    /// <summary>
    /// JsonIgnore keeps this identifier out of serialized output and out of deserialization, so it
    /// exists only on the in-memory object.
    /// </summary>
    [JsonIgnore]
    public string SensorHardwareIdentifier { get; set; } = "";
    [JsonPropertyName("busType")]
    public string BusType { get; set; } = "Unknown";
    [JsonPropertyName("mediaType")]
    public string MediaType { get; set; } = "Unknown";
    [JsonPropertyName("arrayIdentity")]
    public string? ArrayIdentity { get; set; }
    [JsonPropertyName("driveLetters")]
    public string? DriveLetters { get; set; }
    [JsonPropertyName("diskNumber")]
    public int? DiskNumber { get; set; }
    [JsonPropertyName("healthSource")]
    public string? HealthSource { get; set; }
    [JsonPropertyName("worstMemberId")]
    public string? WorstMemberId { get; set; }
    [JsonPropertyName("memberSummary")]
    public string? MemberSummary { get; set; }
    /// <summary>
    /// Defaults to "not-applicable", while the other member-attribution fields stay null until set.
    /// </summary>
    [JsonPropertyName("memberAttributionState")]
    public string MemberAttributionState { get; set; } = "not-applicable";
    [JsonPropertyName("memberComposition")]
    public string? MemberComposition { get; set; }
    [JsonPropertyName("memberAttributionReason")]
    public string? MemberAttributionReason { get; set; }
    [JsonPropertyName("members")]
    public List<SmartMember> Members { get; set; } = [];
}

/// <summary>
/// Defaults describe a collection that was never requested, with provider "smartctl".
/// UnassignedMembers is a separate list from every StorageConvenience.Members list.
/// </summary>
public sealed class StorageMemberCollection
{
    [JsonPropertyName("state")]
    public string State { get; set; } = "not-requested";
    [JsonPropertyName("provider")]
    public string Provider { get; set; } = "smartctl";
    [JsonPropertyName("reasonCode")]
    public string? ReasonCode { get; set; }
    [JsonPropertyName("reason")]
    public string? Reason { get; set; }
    [JsonPropertyName("unassignedMembers")]
    public List<SmartMember> UnassignedMembers { get; set; } = [];
}

/// <summary>
/// Cpu, Memory and StorageMemberCollection are created eagerly, so a new instance can be
/// dereferenced without null checks, while Gpus and Storage start as empty lists.
/// </summary>
public sealed class Convenience
{
    [JsonPropertyName("cpu")]
    public CpuConvenience Cpu { get; set; } = new();
    [JsonPropertyName("gpus")]
    public List<GpuConvenience> Gpus { get; set; } = [];
    [JsonPropertyName("memory")]
    public MemoryConvenience Memory { get; set; } = new();
    [JsonPropertyName("storage")]
    public List<StorageConvenience> Storage { get; set; } = [];
    [JsonPropertyName("storageMemberCollection")]
    public StorageMemberCollection StorageMemberCollection { get; set; } = new();
}

public sealed class SensorSnapshot
{
    /// <summary>
    /// These are two values for Source; a new snapshot takes SensorHostSource.
    /// </summary>
    public const string SensorHostSource = "QuateRenSensorHost";
    public const string LegacyBridgeSource = "QuateRenBridge";

    [JsonPropertyName("source")]
    public string Source { get; set; } = SensorHostSource;
    [JsonPropertyName("host")]
    public HostInfo Host { get; set; } = new();
    [JsonPropertyName("pid")]
    public int Pid { get; set; }
    /// <summary>
    /// Sequence is an int and FramePublicationSequence a long; nothing here links the two counters.
    /// </summary>
    [JsonPropertyName("sequence")]
    public int Sequence { get; set; }
    /// <summary>
    /// Every new snapshot starts at schema version 1 unless the producer overrides it.
    /// </summary>
    [JsonPropertyName("schemaVersion")]
    public int SchemaVersion { get; set; } = 1;
    [JsonPropertyName("generatedAtUtc")]
    public string GeneratedAtUtc { get; set; } = "";
    [JsonPropertyName("publishedAtUtc")]
    public string? PublishedAtUtc { get; set; }
    [JsonPropertyName("framePublicationSequence")]
    public long FramePublicationSequence { get; set; }
    /// <summary>
    /// Ok defaults to true with Error null. A producer reporting failure must set both, since
    /// nothing here keeps them consistent.
    /// </summary>
    [JsonPropertyName("ok")]
    public bool Ok { get; set; } = true;
    [JsonPropertyName("error")]
    public SnapshotError? Error { get; set; }
    [JsonPropertyName("sensors")]
    public List<RawSensor> Sensors { get; set; } = [];
    [JsonPropertyName("convenience")]
    public Convenience Convenience { get; set; } = new();
    /// <summary>
    /// Frame sections are nullable and stay null unless the producer attaches them.
    /// </summary>
    [JsonPropertyName("displayFrames")]
    public DisplayFramesInfo? DisplayFrames { get; set; }
    [JsonPropertyName("gameFrames")]
    public GameFramesInfo? GameFrames { get; set; }
    [JsonPropertyName("bridgeUptimeSeconds")]
    public double BridgeUptimeSeconds { get; set; }
}

/// <summary>Who produced the snapshot and in which mode; the app's acceptance reads "mode" and "elevated".</summary>
public sealed class HostInfo
{
    [JsonPropertyName("machineName")]
    public string MachineName { get; set; } = "";
    [JsonPropertyName("runtimeEdition")]
    public string RuntimeEdition { get; set; } = "";
    [JsonPropertyName("runtimeVersion")]
    public string RuntimeVersion { get; set; } = "";
    [JsonPropertyName("processName")]
    public string ProcessName { get; set; } = "";
    /// <summary>
    /// A snapshot that never sets these reports an empty mode and not elevated.
    /// </summary>
    [JsonPropertyName("mode")]
    public string Mode { get; set; } = "";
    [JsonPropertyName("elevated")]
    public bool Elevated { get; set; }
    /// <summary>
    /// Two lists of the same type. Each HardwareUpdateFailure also has its own Active flag, and
    /// nothing here keeps ActiveHardwareUpdateFailures consistent with that flag or with the full
    /// list.
    /// </summary>
    [JsonPropertyName("hardwareUpdateFailures")]
    public List<HardwareUpdateFailure> HardwareUpdateFailures { get; set; } = [];
    [JsonPropertyName("activeHardwareUpdateFailures")]
    public List<HardwareUpdateFailure> ActiveHardwareUpdateFailures { get; set; } = [];
    /// <summary>
    /// Both diagnostic blocks are nullable and absent unless the producer fills them.
    /// </summary>
    [JsonPropertyName("lhmBackend")]
    public LhmBackendInfo? LhmBackend { get; set; }
    [JsonPropertyName("telemetryTiming")]
    public TelemetryTimingInfo? TelemetryTiming { get; set; }
}

/// <summary>Why a cycle published no usable values.</summary>
public sealed class SnapshotError
{
    /// <summary>
    /// Both fields default to empty strings, so an error object that is only constructed carries no
    /// code.
    /// </summary>
    [JsonPropertyName("code")]
    public string Code { get; set; } = "";
    [JsonPropertyName("message")]
    public string Message { get; set; } = "";
}

/// <summary>One aggregated hardware-update failure; times are round-trip UTC strings.</summary>
public sealed class HardwareUpdateFailure
{
    [JsonPropertyName("hardwareIdentifier")]
    public string HardwareIdentifier { get; set; } = "";
    [JsonPropertyName("errorType")]
    public string ErrorType { get; set; } = "";
    [JsonPropertyName("message")]
    public string Message { get; set; } = "";
    [JsonPropertyName("firstSeenUtc")]
    public string FirstSeenUtc { get; set; } = "";
    [JsonPropertyName("lastSeenUtc")]
    public string LastSeenUtc { get; set; } = "";
    /// <summary>
    /// Starts at 0 and Active starts false, so a bare instance counts no occurrences.
    /// </summary>
    [JsonPropertyName("occurrences")]
    public int Occurrences { get; set; }
    [JsonPropertyName("active")]
    public bool Active { get; set; }
}

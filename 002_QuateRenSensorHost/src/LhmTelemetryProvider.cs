/*
 * Opens a LibreHardwareMonitor Computer with CPU, GPU, memory and motherboard sensing enabled and
 * storage disabled, then turns each poll into a flat list of provider readings. Poll resets the
 * per-cycle state, and CollectTree walks every hardware node depth-first, timing an update step
 * and a readout step for each node through the query profiler. When a node's update throws, the
 * failure tracker records it, and the node's sensors are still emitted but with null Value, Min
 * and Max. AMD GPU nodes are tagged with an adapter identity built from the ADL index in their
 * identifier, upgraded with Windows PCI data when a match succeeds. CPU thermal limits are
 * collected during the same walk.
 */
namespace QuateRen.SensorHost;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using QuateRen.Core;
using LibreHardwareMonitor.Hardware;
using LibreHardwareMonitor.Hardware.Gpu;

/// <summary>Wraps LibreHardwareMonitor and converts its hardware tree into provider-tagged raw readings.</summary>
internal sealed partial class LhmTelemetryProvider : ITelemetryProvider
{
    internal const bool AutomaticLibraryStorageEnabled = false;

    private readonly Computer _computer;
    private readonly HardwareUpdateFailureTracker _updateFailures;
    private readonly HardwareQueryProfiler _queryProfiler = new();
    /// <summary>
    /// Filled during the walk, cleared at the start of each Poll and copied into the snapshot, so a
    /// returned snapshot does not share this list.
    /// </summary>
    private readonly List<CpuThermalLimitInfo> _cpuThermalLimits = new();
    /// <summary>
    /// Read lazily at the first AMD GenericGpu node and reused for every later poll. It is not
    /// refreshed while this instance lives.
    /// </summary>
    private IReadOnlyList<WindowsPciDevice>? _windowsPci;
    internal Computer Computer => _computer;
    internal List<HardwareQueryTiming> QueryTimings => _queryProfiler.Snapshot();
    internal int OmittedQueryTimings => _queryProfiler.Omitted;

    public string Name => "lhm";

    internal HardwareUpdateFailureTracker UpdateFailures => _updateFailures;
    internal LhmBackendInfo Backend { get; }

    /// <param name="enableAmdGpu">
    /// When false, LHM's AMD GPU backend is not initialised.
    /// </param>
    public LhmTelemetryProvider(HardwareUpdateFailureTracker? updateFailures = null, bool enableAmdGpu = true)
    {
        // Without a caller-supplied tracker, failures go to a private one that is still reachable
        // through UpdateFailures.
        _updateFailures = updateFailures ?? new HardwareUpdateFailureTracker();
        Backend = PawnIoBackendProbe.Probe();
        _computer = new Computer
        {
            IsCpuEnabled = true,
            IsGpuEnabled = true,
            IsAmdGpuEnabled = enableAmdGpu,
            IsMemoryEnabled = true,
            IsStorageEnabled = false,
            IsMotherboardEnabled = true,
        };
        SensorFlightRecorder.Note(DiagnosticStage.ComputerOpen, DiagnosticComponent.None, DiagnosticOutcome.Enter);
        // An Open failure is noted and rethrown, so the constructor fails and no half-open
        // provider is returned.
        try { _computer.Open(); }
        catch (Exception ex)
        {
            SensorFlightRecorder.Note(DiagnosticStage.ComputerOpen, DiagnosticComponent.None, DiagnosticOutcome.Failed, ex);
            throw;
        }
        SensorFlightRecorder.Note(DiagnosticStage.ComputerOpen, DiagnosticComponent.None, DiagnosticOutcome.Success);
        // The Super I/O discovery record is made only while a flight recorder is active.
        if (SensorFlightRecorder.Current is not null)
        {
            // One-time record of whether the motherboard exposes a Super I/O chip.
            var motherboard = _computer.Hardware.FirstOrDefault(h => h.HardwareType == HardwareType.Motherboard);
            var superIoPresent = motherboard is not null && motherboard.SubHardware.Any(h =>
                h.HardwareType == HardwareType.SuperIO);
            var chipIdReported = false;
            // The report is scanned only when a motherboard exists without SuperIO sub-hardware.
            // If GetReport throws, the exception is noted and chipIdReported stays false.
            if (motherboard is not null && !superIoPresent)
            {
                try { chipIdReported = motherboard.GetReport()?.Contains("Chip ID:", StringComparison.Ordinal) ?? false; }
                catch (Exception ex)
                {
                    SensorFlightRecorder.Note(DiagnosticStage.Discovery, DiagnosticComponent.None, DiagnosticOutcome.Failed, ex);
                }
            }
            // Outcomes are checked in order: no motherboard, then chip present, then a report
            // mentioning "Chip ID:", else no reason.
            SensorFlightRecorder.Note(DiagnosticStage.Discovery,
                DiagnosticComponent.Motherboard,
                motherboard is null ? DiagnosticOutcome.NoMotherboard
                : superIoPresent ? DiagnosticOutcome.ChipPresent
                : chipIdReported ? DiagnosticOutcome.ChipMissingRejectedProbe
                : DiagnosticOutcome.ChipMissingNoLibraryReason);
        }
    }

    public TelemetryProviderSnapshot Poll()
    {
        var readings = new List<ProviderReading>();
        var generatedAt = DateTime.UtcNow;
        // Both trackers start a new cycle before the walk, so failures and timings are attributed
        // to this poll.
        UpdateFailures.BeginCycle();
        _queryProfiler.BeginCycle();
        _cpuThermalLimits.Clear();
        foreach (var hw in _computer.Hardware)
            CollectTree(hw, readings);
        return new TelemetryProviderSnapshot
        {
            Provider = Name,
            GeneratedAtUtc = generatedAt,
            Readings = readings,
            CpuThermalLimits = _cpuThermalLimits.ToList(),
        };
    }

    private void CollectTree(IHardware hw, List<ProviderReading> readings)
    {
        var hardwareId = hw.Identifier.ToString();
        var hardwareType = hw.HardwareType.ToString();
        var hardwareName = hw.Name ?? "unknown";
        // The update's success flag becomes valuesAreCurrent, which decides whether AddNode emits
        // values or nulls.
        bool valuesAreCurrent = _queryProfiler.Measure(
            hardwareId,
            hardwareType,
            hardwareName,
            "update",
            () => UpdateNode(hw));
        // AddNode has no failure result, so the readout step always reports true.
        _queryProfiler.Measure(hardwareId, hardwareType, hardwareName, "readout", () =>
        {
            AddNode(hw, readings, valuesAreCurrent);
            return true;
        });
        // Children are visited after their parent, so readings come out parent first, depth-first.
        foreach (var sub in hw.SubHardware)
            CollectTree(sub, readings);
    }

    /// <summary>Updates one node; a failure is recorded against it and leaves its values non-current.</summary>
    private bool UpdateNode(IHardware hw) =>
        TryUpdateCurrent(hw.Update, ex => _updateFailures.Record(hw.Identifier.ToString(), ex, DateTime.UtcNow));

    /// <summary>
    /// Runs the hardware update and reports whether it completed; a thrown failure is handed
    /// to <paramref name="recordFailure"/> instead of escaping.
    /// </summary>
    internal static bool TryUpdateCurrent(
        Action update,
        Action<Exception> recordFailure)
    {
        // Any exception type is caught and reported, so one failing node cannot stop the walk over
        // the rest.
        try
        {
            update();
            return true;
        }
        catch (Exception ex)
        {
            recordFailure(ex);
            return false;
        }
    }

    private void AddNode(
        IHardware hw,
        List<ProviderReading> readings,
        bool valuesAreCurrent)
    {
        // A null identifier becomes "", which then fails the AMD index parse.
        var hwId = hw.Identifier?.ToString() ?? "";
        // Thermal limits come only from CPU nodes whose update succeeded this cycle.
        if (valuesAreCurrent && hw.HardwareType == HardwareType.Cpu)
        {
            var thermalLimit = CpuThermalCapability.FromProperties(hwId, hw.Name, hw.Properties);
            if (thermalLimit is not null) _cpuThermalLimits.Add(thermalLimit);
        }
        PhysicalAdapterIdentity? adapter = null;
        // Matched on the type name containing "GpuAmd", ignoring case.
        if (hw.HardwareType.ToString().Contains("GpuAmd", StringComparison.OrdinalIgnoreCase)
            && TryParseAdlAdapterIndex(hwId, out int idx))
        {
            // The LHM backend never forms PnpId, so its identity carries
            // the ADL index alone.
            adapter = new PhysicalAdapterIdentity(
                StableId: "", AdlAdapterIndex: idx, PnpId: null, PciBus: null, PciDevice: null, PciFunction: null);
            // Only GenericGpu nodes expose a DeviceId for PCI matching. Other AMD nodes keep the
            // ADL-only identity.
            if (hw is GenericGpu lhmGpu)
            {
                var pci = WindowsPciIdentity.Match(_windowsPci ??= WindowsPciIdentity.ReadPresentDisplays(), lhmGpu.DeviceId);
                // If no PCI match is found or TryCreate fails, the ADL-only identity is kept.
                if (pci is not null && PhysicalAdapterId.TryCreate(new AmdGpuSample
                {
                    AdlAdapterIndex = idx,
                    PnpId = pci.PnpId,
                    PciBus = pci.Bus,
                    PciDevice = pci.Device,
                    PciFunction = pci.Function,
                    PciIdentityFromWindows = true,
                }, out var laneIdentity))
                    adapter = laneIdentity;
            }
        }

        // Every sensor of the node carries the same adapter identity object.
        foreach (var sensor in hw.Sensors)
        {
            var kv = new RawSensor
            {
                HardwareName = hw.Name ?? "",
                HardwareType = hw.HardwareType.ToString(),
                HardwareIdentifier = hwId,
                SensorName = sensor.Name ?? "",
                SensorType = sensor.SensorType.ToString(),
                SensorIdentifier = sensor.Identifier?.ToString() ?? "",
                Value = valuesAreCurrent ? sensor.Value : null,
                Min = valuesAreCurrent ? sensor.Min : null,
                Max = valuesAreCurrent ? sensor.Max : null,
            };
            readings.Add(new ProviderReading(kv, adapter));
        }
    }

    /// <summary>
    /// Example: "/gpu-amd/1" yields 1. NumberStyles.None rejects signs and whitespace, and trailing
    /// text such as "/gpu-amd/1/x" also fails. On failure, callers should rely only on the return
    /// value, not on index.
    /// </summary>
    internal static bool TryParseAdlAdapterIndex(string identifier, out int index)
    {
        index = -1;
        return identifier.StartsWith("/gpu-amd/", StringComparison.OrdinalIgnoreCase)
            && int.TryParse(identifier.AsSpan("/gpu-amd/".Length), NumberStyles.None, CultureInfo.InvariantCulture, out index)
            && index >= 0;
    }

    public void Dispose()
    {
        // Close exceptions are swallowed so that Dispose never throws.
        try { _computer.Close(); }
        catch (Exception)
        {
        }
    }
}

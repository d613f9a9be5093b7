/*
 * Record of a GPU candidate's name, identifier, VRAM and available telemetry flags.
 */
namespace QuateRen.Core;

public readonly record struct GpuSelectionCandidate(
    string Name,
    string HardwareIdentifier,
    double? VramTotalMb,
    bool HasFanTelemetry,
    bool HasPowerTelemetry,
    bool HasTemperatureTelemetry,
    bool HasLoadTelemetry);

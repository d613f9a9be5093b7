/*
 * Carries one adapter's fan limits, current settings, saved-state flag and timestamp.
 */
using QuateRen.Core; namespace QuateRen.SensorHost;
internal sealed record AmdFanSettingsReport(string Adapter,
    GpuFanLimits Limits,
    GpuFanSettings Settings,
    bool HasSavedState,
    string GeneratedAtUtc);

using System;

namespace QuateRen.Core;

/// <summary>
/// Authority level for a newly applied sensor-capability adapter.
/// </summary>
public enum SensorActivationPath
{
    /// <summary>
    /// Unrecorded is 0, so a default value never claims Customer or Development authority.
    /// </summary>
    Unrecorded,
    Customer,
    Development
}

/// <summary>How the durably recorded sensor decision was reached.</summary>
public enum SensorCapabilityState
{
    /// <summary>
    /// Unknown is 0, meaning no decision has been recorded.
    /// </summary>
    Unknown,
    Enhanced,
    Declined,
    Failed,
    Unavailable
}

/// <summary>The compact sensor capabilities published for the ready HUD/widget.</summary>
[Flags]
public enum SensorSnapshotCapabilities
{
    /// <summary>
    /// Each capability owns one bit, so values combine with |.
    /// </summary>
    None = 0,
    CpuPackageTemperature = 1 << 0,
    CpuPackagePower = 1 << 1,
    MotherboardFan = 1 << 2,
    GpuTemperature = 1 << 3,
    GpuPower = 1 << 4,
    StorageHealth = 1 << 5,
    /// <summary>
    /// All sets bits 0 to 5, which is 63. A new capability must be added here too, or All will not
    /// include it.
    /// </summary>
    All = CpuPackageTemperature | CpuPackagePower | MotherboardFan
        | GpuTemperature | GpuPower | StorageHealth
}

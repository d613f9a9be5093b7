namespace QuateRen.Core;

// An operating limit is trusted only when it comes from a hardware register or
// the manufacturer's specification and both values lie in a plausible range;
// anything missing or invalid yields no limit.
public static class CpuBenchmarkThermalPolicy
{
    public const string HardwareSource = "hardware-register";
    public const string SpecificationSource = "manufacturer-specification";

    /// <summary>
    /// Returns the effective maximum only when the source is one of the two constants, the maximum
    /// is 50 to 125, and the effective maximum is at least 40 and not above the maximum; 100/95
    /// gives 95, 100/105 gives null.
    /// </summary>
    public static double? OperatingLimit(double? maximum, double? effectiveMaximum, string? source)
        => source is HardwareSource or SpecificationSource
            && maximum is >= 50 and <= 125
            && effectiveMaximum is >= 40 and var safe && safe <= maximum
                ? safe
                : null;
}

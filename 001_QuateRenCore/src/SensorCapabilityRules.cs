using System;

namespace QuateRen.Core
{
    /// <summary>
    /// Shared predicates that decide which raw CPU sensor rows count as real readings, plus the
    /// plausibility ranges for published values.
    /// </summary>
    public static class SensorCapabilityRules
    {
        /// <summary>
        /// A zero CPU temperature or power reading from AMD silicon (identifier "/amdcpu/", a name
        /// starting with "AMD " or containing "Ryzen") is treated as unavailable rather than
        /// published as a real measurement.
        /// </summary>
        public static bool AmdUnavailable(
            string hardware, string identifier, string name, string type, double value) =>
            value == 0
            && Contains(hardware, "Cpu")
            && (Starts(identifier, "/amdcpu/") || Starts(name, "AMD ") || Contains(name, "Ryzen"))
            && (Equal(type, "Temperature") || Equal(type, "Power"));

        /// <summary>
        /// A zero Intel CPU package power reading is treated as unavailable rather than published,
        /// so the bridge never invents a value for a surface that reports nothing.
        /// </summary>
        public static bool IntelUnavailable(
            string hardware, string identifier, string type, string name, double value) =>
            value == 0
            && Contains(hardware, "Cpu")
            // Key the "no reading" value on Intel silicon, not on a specific host model.
            && Starts(identifier, "/intelcpu/")
            && Equal(type, "Power")
            && (Equal(name, "CPU Package") || Equal(name, "Package"));

        /// <summary>
        /// A CPU package-temperature row is accepted only when it is finite, passes the AMD
        /// predicate's guard and carries one of the package-level sensor names.
        /// </summary>
        public static bool CpuTemperature(
            string hardware, string identifier, string hardwareName, string type, string name, double value) =>
            Contains(hardware, "Cpu") && type == "Temperature" && Finite(value)
            && !AmdUnavailable(hardware, identifier, hardwareName, type, value)
            && (Equal(name, "CPU Package") || Equal(name, "Core Average")
                || Equal(name, "Core (Tctl)")
                || Equal(name, "Core (Tctl/Tdie)"));

        /// <summary>
        /// A CPU package-power row is accepted only when it passes both the AMD and the Intel predicate.
        /// </summary>
        public static bool CpuPower(
            string hardware, string identifier, string hardwareName, string type, string name, double value) =>
            Contains(hardware, "Cpu") && type == "Power" && Finite(value)
            && !AmdUnavailable(hardware, identifier, hardwareName, type, value)
            && !IntelUnavailable(hardware, identifier, type, name, value)
            && (Equal(name, "CPU Package") || Equal(name, "Package"));

        public static bool Finite(double value) =>
            !double.IsNaN(value) && !double.IsInfinity(value);

        /// <summary>
        /// The bounds are exclusive: 0 and 125 are both rejected, while GPU power and fans may be
        /// exactly 0.
        /// </summary>
        public static bool ValidCpuTemperature(double value) =>
            Finite(value) && value > 0 && value < 125;

        public static bool ValidCpuPower(double value) => Finite(value) && value > 0 && value < 1000;

        public static bool ValidGpuTemperature(double value) =>
            Finite(value) && value > 0 && value < 130;

        public static bool ValidGpuPower(double value) =>
            Finite(value) && value >= 0 && value < 2000;

        public static bool ValidFan(double value) => Finite(value) && value >= 0 && value < 100000;

        /// <summary>
        /// Both ends are inclusive, so 0 % and 100 % remaining life are valid measurements.
        /// </summary>
        public static bool ValidLife(double value) => Finite(value) && value is >= 0 and <= 100;

        private static bool Equal(string? value, string other) =>
            string.Equals(value, other, StringComparison.OrdinalIgnoreCase);

        private static bool Contains(string? value, string part) =>
            value is not null && value.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;

        private static bool Starts(string? value, string prefix) =>
            value is not null && value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
    }
}

namespace QuateRen.SensorHost;

/// <summary>
///     Physical-disk serial handling for the LibreHardwareMonitor backend: serials are
///     normalized and only trusted ones are compared when folding storage rows.
/// </summary>
internal static class StorageIdentity
{
    private static readonly string[] PlaceholderSerials =
        ["NONE", "UNKNOWN", "NA", "NULL", "DEFAULT", "SERIAL", "TOBEFILLEDBYOEM", "NOTAPPLICABLE", "UNAVAILABLE"];

    /// <summary>
    /// Keeps only letters and digits, upper-cased, so "ab-12 cd" and "AB12CD" normalize to the same
    /// key.
    /// </summary>
    internal static string Normalize(string? value) =>
        string.IsNullOrWhiteSpace(value)
            ? string.Empty
            : new string(value.Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());

    /// <summary>Trusted serial key for row folding; empty when absent or weak.</summary>
    internal static string TrustedSerialKey(string? value)
    {
        var serial = Normalize(value);
        // Serials shorter than four characters after normalizing are too weak to identify a disk
        // and are dropped.
        if (serial.Length < 4) return string.Empty;
        if (PlaceholderSerials.Contains(serial, StringComparer.Ordinal)) return string.Empty;
        // Serials made only of zeros or only of F, such as "00000000" or "FFFF", are treated as
        // unset and dropped.
        if (serial.All(c => c == '0') || serial.All(c => c == 'F')) return string.Empty;
        return serial;
    }

    /// <summary>Exact equality over trusted normalized serials only.</summary>
    internal static bool SerialEquals(string? left, string? right)
    {
        var a = TrustedSerialKey(left);
        var b = TrustedSerialKey(right);
        // Two untrusted serials both normalize to empty, so the length check keeps them from
        // counting as the same disk.
        return a.Length > 0 && string.Equals(a, b, StringComparison.Ordinal);
    }
}

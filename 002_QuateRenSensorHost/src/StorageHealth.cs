/*
 * Maps free-form health strings onto healthy, warning, critical or unknown, then ranks them so two
 * readings merge into the worse one.
 */
namespace QuateRen.SensorHost;

using System.Text.Json.Serialization;

internal static class StorageHealth
{
    internal static string Normalize(string? value)
    {
        return value?.Trim().ToLowerInvariant() switch
        {
            "healthy" => "healthy",
            "warning" => "warning",
            "critical" or "unhealthy" => "critical",
            _ => "unknown",
        };
    }

    internal static int Rank(string? value)
    {
        return Normalize(value) switch
        {
            "critical" => 3,
            "warning" => 2,
            "healthy" => 1,
            _ => 0,
        };
    }

    /// <summary>
    /// Examples: 0 or below gives critical, 5 gives warning, 10 gives healthy.
    /// </summary>
    internal static string FromRemainingLife(double life)
    {
        if (life <= 0)
            return "critical";
        return life < 10 ? "warning" : "healthy";
    }

    /// <summary>
    /// Ties keep the left value, always normalized: Worst("Unhealthy", "warning") ranks 3 against 2
    /// and returns "critical".
    /// </summary>
    internal static string Worst(string? left, string? right)
    {
        return Rank(left) >= Rank(right) ? Normalize(left) : Normalize(right);
    }
}

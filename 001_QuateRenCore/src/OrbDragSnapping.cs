/*
 * Holds the saved form of a manual orb layout: a version number, a lock flag, and each orb's
 * position and diameter keyed by name.
 */
using System.Text.Json.Serialization;

namespace QuateRen.Core;

public readonly record struct ManualOrbGeometry(int X, int Y, double Diameter);

/// <summary>
/// Versioned layout file.
/// </summary>
public sealed class ManualLayoutSnapshot
{
    public const int CurrentVersion = 1;

    public int Version { get; init; } = CurrentVersion;
    public bool Locked { get; init; }

    /// <summary>
    /// Keys compare ordinally and ignore case, so "cpu" and "CPU" name the same entry.
    /// </summary>
    public Dictionary<string, ManualOrbGeometry> Orbs { get; init; } =
        new(StringComparer.OrdinalIgnoreCase);
}

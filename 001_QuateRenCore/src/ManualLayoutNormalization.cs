using System;
using System.Collections.Generic;

namespace QuateRen.Core;

/// <summary>
/// One adjusted item: its geometry plus the separate gentle and bounds corrections, in DIPs.
/// </summary>
public readonly record struct ManualLayoutPlacement(
    ManualLayoutInput Geometry,
    double GentleCorrectionDip,
    double BoundsCorrectionDip,
    double TotalCorrectionDip,
    bool GentleCorrectionWasLimited,
    bool WasBoundsClamped);

public sealed record ManualLayoutNormalizationResult
{
    public bool Succeeded { get; init; }

    public double AverageDiameterDip { get; init; }
    public double CommonDiameterDip { get; init; }
    /// <summary>
    /// Defaults to an empty list rather than null, so callers can enumerate Placements even on a
    /// result that never set it.
    /// </summary>
    public IReadOnlyList<ManualLayoutPlacement> Placements { get; init; } = Array.Empty<ManualLayoutPlacement>();
    public double MaxGentleCorrectionDip { get; init; }
    public double MaxTotalCorrectionDip { get; init; }
    public int GentleCorrectionLimitCount { get; init; }
    public int BoundsClampCount { get; init; }
    public int RemainingOverlapPairCount { get; init; }
    /// <summary>
    /// Defaults to an empty list, so a result built without notes still yields an enumerable,
    /// non-null Notes.
    /// </summary>
    public IReadOnlyList<string> Notes { get; init; } = Array.Empty<string>();
}

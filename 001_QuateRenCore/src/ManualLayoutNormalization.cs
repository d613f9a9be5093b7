/*
 * Declares the value types for normalizing a manual orb layout. Inputs, a safe area and options
 * describe the request, and the result carries a list of placements with summary counts and notes.
 */
using System;
using System.Collections.Generic;

namespace QuateRen.Core;

/// <summary>
/// Pairs the adjusted geometry with how far it moved in DIPs: a gentle correction, a bounds
/// correction and a total. Flags mark when the gentle step hit its limit or the safe area clamped
/// it.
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
    /// Starts as an empty array, so a result built without placements is empty rather than null.
    /// </summary>
    public IReadOnlyList<ManualLayoutPlacement> Placements { get; init; } = Array.Empty<ManualLayoutPlacement>();
    public double MaxGentleCorrectionDip { get; init; }
    public double MaxTotalCorrectionDip { get; init; }
    public int GentleCorrectionLimitCount { get; init; }
    public int BoundsClampCount { get; init; }
    public int RemainingOverlapPairCount { get; init; }
    public IReadOnlyList<string> Notes { get; init; } = Array.Empty<string>();
}

/// <summary>One orb as the user left it: its centre and diameter, in DIPs.</summary>
public readonly record struct ManualLayoutInput(string Id, double CenterX, double CenterY, double DiameterDip);

/// <summary>The monitor's work area that placements stay inside, in DIPs.</summary>
public readonly record struct ManualLayoutSafeArea(double Left, double Top, double Width, double Height)
{
    public double Right => Left + Width;
    public double Bottom => Top + Height;
    /// <summary>
    /// Needs all four values finite and a positive size. For example, Width 0 or a NaN Left makes
    /// this false.
    /// </summary>
    public bool IsUsable =>
        double.IsFinite(Left) && double.IsFinite(Top) && double.IsFinite(Width) && double.IsFinite(Height)
        && Width > 0 && Height > 0;
}

public sealed record ManualLayoutNormalizationOptions
{
    public double MaxGentleCorrectionDip { get; init; } = 32;
    public double AlignmentToleranceDip { get; init; } = 40;
    public double MinimumGapDip { get; init; } = 8;
    public double MinimumDiameterDip { get; init; } = 100;
    public double MaximumDiameterDip { get; init; } = 600;
    public bool NormalizeDiameters { get; init; } = true;
    public bool AlignTracks { get; init; } = true;
    public bool EvenSpacing { get; init; } = true;
}

using System;
using System.Collections.Generic;
using System.Globalization;

namespace QuateRen.Core;

/// <summary>
/// The outcome of checking a finished layout against the one the customer built by hand.
/// </summary>
/// <remarks>
/// <para>
/// <b>Why the verdict says out loud what it decided.</b> A layout engine that quietly "falls back"
/// hides its own mistakes from the moment they happen. The user's hand-made tiling is accepted as-is when
/// <see cref="Acceptable"/> is true; otherwise <see cref="Message"/> names the precise reason, in the
/// same plain voice as the rest of the advisor.
/// </para>
/// <para>
/// Pure and side-effect-free, so the verification rule can be unit-tested on its own.
/// </para>
/// </remarks>
/// <param name="HandOverlaps">Overlapping rectangle pairs in the user's own arrangement.</param>
/// <param name="ResultOverlaps">Overlapping rectangle pairs in the finished tiling.</param>
/// <param name="MaxCentreShiftDip">The largest single-orb movement, in DIPs.</param>
/// <param name="OffendingId">Which orb moved furthest, or <see langword="null"/>.</param>
/// <param name="FailureReason">Plain reason the seen layout was rejected, or <see langword="null"/> when it was accepted.</param>
public sealed record ManualLayoutVerdict(
    int HandOverlaps,
    int ResultOverlaps,
    double MaxCentreShiftDip,
    string? OffendingId,
    string? FailureReason)
{
    /// <summary>Whether the customer's own arrangement is kept verbatim.</summary>
    public bool Acceptable => FailureReason is null;

    /// <summary>The line shown beside the desk — either the reason, or a plain confirmation.</summary>
    public string Message => FailureReason ?? "Layout accepted.";
}

/// <summary>
/// Decides whether an automatic tidy is allowed to replace the layout the customer drew on the desk.
/// </summary>
/// <remarks>
/// <para>
/// Two checks decide it:
/// <list type="number">
///   <item><description>the tiling must not cross <b>more</b> orb pairs than the seen arrangement; and</description></item>
///   <item><description>every orb stays within a stated distance of where the customer put it.</description></item>
/// </list>
/// </para>
/// <para>
/// Pure. All placement knowledge lives in <see cref="LayoutRect"/>, honestly measured by the caller.
/// </para>
/// </remarks>
public static class ManualLayoutVerification
{
    /// <summary>How many disc pairs overlap. O(n²) over the given rectangles.</summary>
    public static int OverlappingPairCount(IReadOnlyList<LayoutRect>? rects)
    {
        // Fewer than two rects cannot form a pair, and null is treated as an empty list.
        if (rects is null || rects.Count < 2) return 0;

        var overlaps = 0;
        for (var i = 0; i < rects.Count; i++)
            for (var j = i + 1; j < rects.Count; j++)
                if (Overlaps(rects[i], rects[j])) overlaps++;
        return overlaps;
    }

    // Strict `<` comparison: two rects that touch edge to edge do not count as overlapping.
    public static bool Overlaps(LayoutRect a, LayoutRect b)
        => a.X < b.Right && b.X < a.Right && a.Y < b.Bottom && b.Y < a.Bottom;

    /// <summary>
    /// Decides whether <paramref name="hand"/> (the customer's arrangement) is acceptable and, if not,
    /// why.
    /// </summary>
    /// <param name="hand">The layout as the customer sees it, measured.</param>
    /// <param name="result">The finished tiling, same ids and same truth.</param>
    /// <param name="scaleById">Per-orb render scale, used to express movement in DIPs of the orb.</param>
    /// <param name="maxCentreShiftDip">The heuristic tolerance for an arrangement that may carry spare air.</param>
    public static ManualLayoutVerdict Check(
        IReadOnlyList<LayoutRect> hand,
        IReadOnlyList<LayoutRect> result,
        IReadOnlyDictionary<string, double>? scaleById,
        double maxCentreShiftDip)
    {
        var handOverlaps = OverlappingPairCount(hand);
        var resultOverlaps = OverlappingPairCount(result);

        // The count mismatch is checked after both overlap counts, so even this early rejection
        // reports how many pairs overlap on each side.
        if (hand.Count != result.Count)
        {
            return new ManualLayoutVerdict(handOverlaps, resultOverlaps, 0, null,
                $"The tidied layout described {result.Count} orb(s) but {hand.Count} were arranged. " +
                "The exact hand placement must be kept instead.");
        }

        // Ids match case-insensitively, so "cpu" in the hand layout pairs with "CPU" in the
        // result; if the result repeats an id, the last rect wins.
        var resultById = new Dictionary<string, LayoutRect>(result.Count, StringComparer.OrdinalIgnoreCase);
        foreach (var rect in result) resultById[rect.Id] = rect;

        var maxShift = 0d;
        string? offender = null;
        foreach (var h in hand)
        {
            if (!resultById.TryGetValue(h.Id, out var match))
            {
                return new ManualLayoutVerdict(handOverlaps, resultOverlaps, maxShift, h.Id,
                    $"The tidied layout had no place for the {h.Id.ToUpperInvariant()} orb. " +
                    "The exact hand placement must be kept instead.");
            }

            // A missing, zero or negative scale falls back to 1, so the shift stays in raw units
            // and no division by zero can happen.
            var scale = 1d;
            if (scaleById is not null && scaleById.TryGetValue(h.Id, out var per) && per > 0) scale = per;

            var dx = match.CenterX - h.CenterX;
            var dy = match.CenterY - h.CenterY;
            // Movement is the straight-line distance between centres divided by render scale: a
            // 30,40 move is 50 units, and at scale 2 that is 25 DIP.
            var shiftDip = Math.Sqrt(dx * dx + dy * dy) / scale;
            // Only a strictly larger shift replaces the offender, so on ties the earliest orb in
            // hand order is named.
            if (shiftDip <= maxShift) continue;
            maxShift = shiftDip;
            offender = h.Id;
        }

        // Overlaps are judged before distance, so a tiling that both crosses pairs and moves too
        // far is reported for the overlaps.
        if (resultOverlaps > handOverlaps)
        {
            var added = resultOverlaps - handOverlaps;
            return new ManualLayoutVerdict(handOverlaps, resultOverlaps, maxShift, offender,
                $"Automatic tidying would have overlapped {added} more pair(s) of orbs than your arrangement " +
                $"({handOverlaps} → {resultOverlaps}), so the exact hand placement must be kept instead.");
        }

        // The extra half DIP absorbs rounding, so a limit of 40 only rejects shifts above 40.5,
        // matching the whole-number figures shown in the message.
        if (maxShift > maxCentreShiftDip + 0.5)
        {
            return new ManualLayoutVerdict(handOverlaps, resultOverlaps, maxShift, offender,
                $"The {offender?.ToUpperInvariant() ?? "?"} orb would have moved " +
                $"{maxShift.ToString("0", CultureInfo.InvariantCulture)} DIP, past the {maxCentreShiftDip:0} DIP limit this tidy promises — usually a sign an orb " +
                "sits partly off its display. The exact hand placement must be kept instead.");
        }

        // A null reason is what makes the verdict acceptable; the measured shift and offender are
        // still carried for display.
        return new ManualLayoutVerdict(handOverlaps, resultOverlaps, maxShift, offender, null);
    }
}

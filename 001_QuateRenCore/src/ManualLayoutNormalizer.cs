/*
 * Finishes a hand-placed layout of orbs, given as centres and diameters, inside a safe area, and
 * returns the new placements with notes. It checks the inputs and fills in default options, then
 * picks one common diameter from the mean size. It groups orbs into columns by X and rows by Y,
 * and a shared `planned` dictionary of centres is rewritten by each step in order: align each
 * group to its median, even out the spacing of runs, then re-align from the plan. Each orb's move
 * from its original centre is then capped at a gentle limit and clamped to the safe area. Last,
 * the overlapping pairs that remain are counted.
 */
using System.Globalization;

namespace QuateRen.Core;

/// <summary>
/// Finishes a hand-indicated visible layout. The operator's row/column intent comes first:
/// orbs can be given one common size, only nearly aligned run members are moved,
/// and a clearly rhythmic run can have its gaps generated without creating a non-physical overlap.
/// </summary>
public static class ManualLayoutNormalizer
{
    /// <summary>
    /// X selects CenterX and Y selects CenterY. Tracks grouped on X are therefore columns, and
    /// tracks grouped on Y are rows.
    /// </summary>
    private enum Axis
    {
        X,
        Y
    }

    /// <summary>
    /// Pairs each orb with its input position, so tracks can refer to orbs by index and results can
    /// be emitted in input order.
    /// </summary>
    private readonly record struct IndexedGeometry(int Index, ManualLayoutInput Geometry);
    private readonly record struct Point(double X, double Y);
    /// <summary>
    /// Holds the number of runs evened and the indices whose spacing was generated.
    /// AlignCoordinateTracksFromPlan uses those indices to decide which tracks it leaves alone.
    /// </summary>
    private readonly record struct TrackFinish(int RunCount, ISet<int> AffectedIndices);

    /// <summary>
    /// Options after defaults have replaced non-finite or out-of-range values. The minimum diameter
    /// is guaranteed to be no larger than the maximum.
    /// </summary>
    private readonly record struct SanitizedOptions(
        double MaxGentleCorrectionDip,
        double AlignmentToleranceDip,
        double MinimumGapDip,
        double MinimumDiameterDip,
        double MaximumDiameterDip,
        bool NormalizeDiameters,
        bool AlignTracks,
        bool EvenSpacing);

    /// <summary>
    /// Slack used in every comparison, so that rounding cannot flip a track, clamp or overlap
    /// decision, or report a correction too small to matter.
    /// </summary>
    private const double Epsilon = 0.0001;

    public static ManualLayoutNormalizationResult Normalize(
        IReadOnlyList<ManualLayoutInput> orbs,
        ManualLayoutSafeArea safeArea,
        ManualLayoutNormalizationOptions? options = null)
    {
        // A null options argument means all defaults.
        options ??= new ManualLayoutNormalizationOptions();
        var notes = new List<string>();

        // The safe area is checked before the orbs, so a bad area fails even when no orbs are
        // supplied. Every failure path returns the inputs unchanged.
        if (!safeArea.IsUsable)
        {
            notes.Add("No layout was changed because the selected safe area is invalid.");
            return new ManualLayoutNormalizationResult
            {
                Succeeded = false,
                Placements = OriginalPlacements(orbs),
                Notes = notes
            };
        }

        // An empty input is a success with nothing to place, not a failure.
        if (orbs is null || orbs.Count == 0)
        {
            notes.Add("No visible orbs were supplied for manual layout finishing.");
            return new ManualLayoutNormalizationResult
            {
                Succeeded = true,
                Placements = Array.Empty<ManualLayoutPlacement>(),
                Notes = notes
            };
        }

        var indexedOrbs = new List<IndexedGeometry>(orbs.Count);
        // One unusable orb aborts the whole layout. The note reports a one-based position.
        for (int i = 0; i < orbs.Count; i++)
        {
            ManualLayoutInput orb = orbs[i];
            if (!IsUsable(orb))
            {
                notes.Add($"No layout was changed because the manual geometry at position {i + 1} is invalid.");
                return new ManualLayoutNormalizationResult
                {
                    Succeeded = false,
                    Placements = OriginalPlacements(orbs),
                    Notes = notes
                };
            }

            indexedOrbs.Add(new IndexedGeometry(i, orb));
        }

        var sanitized = Sanitize(options);
        // The smaller side of the safe area bounds the largest orb that can fit. If even the
        // minimum diameter cannot fit, nothing is attempted.
        double safeAreaSize = Math.Min(safeArea.Width, safeArea.Height);
        if (safeAreaSize + Epsilon < sanitized.MinimumDiameterDip)
        {
            notes.Add(
                "No layout was changed because the selected safe area is smaller than the " +
                FormatDip(sanitized.MinimumDiameterDip) + " DIP minimum orb size.");
            return new ManualLayoutNormalizationResult
            {
                Succeeded = false,
                Placements = OriginalPlacements(orbs),
                Notes = notes
            };
        }

        // For example, hand sizes of 120, 140 and 160 average to 140, which is then clamped to the
        // size range and to the area. Only this call passes notes, so at most one clamp note is
        // added.
        double averageDiameter = Mean(indexedOrbs.Select(static v => v.Geometry.DiameterDip));
        double commonDiameter = ClampDiameter(averageDiameter, safeArea, sanitized, notes);

        // The requested tolerance is capped relative to the common orb diameter.
        double effectiveTolerance = EffectiveTolerance(sanitized.AlignmentToleranceDip, commonDiameter);
        // Both groupings are built once from the original coordinates and reused by every later
        // step, so moving orbs never changes which track an orb belongs to.
        var verticalTracks = BuildCoordinateTracks(indexedOrbs, Axis.X, effectiveTolerance);
        var horizontalTracks = BuildCoordinateTracks(indexedOrbs, Axis.Y, effectiveTolerance);
        // Every orb starts at its original centre. Later steps overwrite single axes of these
        // entries by index.
        var planned = indexedOrbs.ToDictionary(
            static v => v.Index,
            static v => new Point(v.Geometry.CenterX, v.Geometry.CenterY));

        int alignedTracks = 0;
        // Each track of two or more orbs snaps to the median of its original coordinates. Tracks
        // where any orb actually moved are counted once per axis.
        if (sanitized.AlignTracks)
        {
            alignedTracks += AlignCoordinateTracks(planned, indexedOrbs, verticalTracks, Axis.X);
            alignedTracks += AlignCoordinateTracks(planned, indexedOrbs, horizontalTracks, Axis.Y);
        }

        int evenedRuns = 0;
        // Only runs of three or more are evened, and spacing is generated from the original
        // coordinates on one axis, keeping whatever the other axis was aligned to.
        if (sanitized.EvenSpacing)
        {
            // Runs are evened before the tracks are re-aligned from the plan, so an
            // evened staircase run keeps its spacing instead of being collapsed into
            // a false grid.
            var horizontalRunResult = EvenOutTracks(
                planned,
                indexedOrbs,
                verticalTracks,
                horizontalTracks,
                Axis.Y,
                commonDiameter,
                sanitized.MinimumGapDip);
            // The previous call spaces the members of each column along Y. This call spaces the
            // members of each row along X. Each call receives the other grouping as perpendicular
            // tracks, so a group that is really the other direction's run is skipped.
            var verticalRunResult = EvenOutTracks(
                planned,
                indexedOrbs,
                horizontalTracks,
                verticalTracks,
                Axis.X,
                commonDiameter,
                sanitized.MinimumGapDip);
            evenedRuns = horizontalRunResult.RunCount + verticalRunResult.RunCount;

            // The second alignment takes medians from the plan, so evened positions feed in. Each
            // axis gets the indices that were spaced along that same axis, so spaced tracks can be
            // preserved.
            if (sanitized.AlignTracks)
            {
                AlignCoordinateTracksFromPlan(
                    planned,
                    verticalTracks,
                    horizontalTracks,
                    Axis.X,
                    verticalRunResult.AffectedIndices);
                AlignCoordinateTracksFromPlan(
                    planned,
                    horizontalTracks,
                    verticalTracks,
                    Axis.Y,
                    horizontalRunResult.AffectedIndices);
            }
        }

        var results = new List<ManualLayoutPlacement>(indexedOrbs.Count);
        int gentleCorrectionLimitCount = 0;
        int boundsClampCount = 0;
        double maxGentleCorrection = 0;
        double maxTotalCorrection = 0;

        // Emits placements in input order, whatever order the tracks used.
        foreach (var wrapped in indexedOrbs.OrderBy(static v => v.Index))
        {
            var original = wrapped.Geometry;
            var desired = planned[wrapped.Index];
            // Caps the move from the original centre at the gentle limit in the same direction.
            // For example, a wanted move of (30, 40), distance 50, with a limit of 32 is scaled by
            // 0.64 to (19.2, 25.6).
            var limited = LimitFrom(
                original.CenterX,
                original.CenterY,
                desired.X,
                desired.Y,
                sanitized.MaxGentleCorrectionDip,
                out bool correctionLimited);

            if (correctionLimited)
            {
                gentleCorrectionLimitCount++;
            }

            // Without normalization each orb keeps its own size, clamped to the range and the
            // area. Passing null notes keeps this per-orb clamp out of the notes.
            double diameterToUse = sanitized.NormalizeDiameters
                ? commonDiameter
                : ClampDiameter(original.DiameterDip, safeArea, sanitized, notes: null);

            // Clamping happens after the gentle limit, so an orb pushed back inside the area can
            // end up further than the gentle limit from where it started.
            var bounded = ClampCentreToArea(limited, diameterToUse, safeArea, out bool boundsClamped);
            if (boundsClamped)
            {
                boundsClampCount++;
            }

            // Reports three distances: the gentle move, the extra bounds move, and the overall
            // move from the original. The overall move is at most the sum of the other two.
            double gentleCorrectionDistance = Distance(
                original.CenterX,
                original.CenterY,
                limited.X,
                limited.Y);
            double boundsAdjustmentDistance = Distance(
                limited.X,
                limited.Y,
                bounded.X,
                bounded.Y);
            double totalCorrectionDistance = Distance(
                original.CenterX,
                original.CenterY,
                bounded.X,
                bounded.Y);

            maxGentleCorrection = Math.Max(maxGentleCorrection, gentleCorrectionDistance);
            maxTotalCorrection = Math.Max(maxTotalCorrection, totalCorrectionDistance);

            results.Add(new ManualLayoutPlacement(
                new ManualLayoutInput(original.Id, bounded.X, bounded.Y, diameterToUse),
                gentleCorrectionDistance,
                boundsAdjustmentDistance,
                totalCorrectionDistance,
                correctionLimited,
                boundsClamped));
        }

        // Counted on the final placements, after limits and clamps, because those steps can undo
        // spacing.
        int remainingOverlapPairCount = CountSquareOverlaps(results);

        // Inserted at the front so the size summary comes before any clamp note added earlier.
        notes.Insert(
            0,
            $"Common manual size: {FormatDip(commonDiameter)} DIP " +
            $"(hand average was {FormatDip(averageDiameter)} DIP).");

        if (alignedTracks > 0)
        {
            notes.Add($"Gently aligned {alignedTracks} hand-indicated row/column track(s).");
        }

        if (evenedRuns > 0)
        {
            notes.Add($"Evened spacing in {evenedRuns} hand-indicated run(s).");
        }

        if (gentleCorrectionLimitCount > 0)
        {
            notes.Add(
                $"Kept {gentleCorrectionLimitCount} correction(s) within the " +
                $"{FormatDip(sanitized.MaxGentleCorrectionDip)} DIP gentle limit.");
        }

        if (boundsClampCount > 0)
        {
            notes.Add(
                $"Clamped {boundsClampCount} orb(s) to the selected safe area; " +
                "review before saving if that was not intended.");
        }

        if (remainingOverlapPairCount > 0)
        {
            notes.Add(
                $"{remainingOverlapPairCount} overlap pair(s) remain; the finisher preserved your " +
                "layout instead of making a large rearrangement.");
        }

        return new ManualLayoutNormalizationResult
        {
            Succeeded = true,
            AverageDiameterDip = averageDiameter,
            CommonDiameterDip = commonDiameter,
            Placements = results,
            MaxGentleCorrectionDip = maxGentleCorrection,
            MaxTotalCorrectionDip = maxTotalCorrection,
            GentleCorrectionLimitCount = gentleCorrectionLimitCount,
            BoundsClampCount = boundsClampCount,
            RemainingOverlapPairCount = remainingOverlapPairCount,
            Notes = notes
        };
    }

    /// <summary>
    /// Failure results echo each input as its own placement, with zero distances and both flags
    /// false.
    /// </summary>
    private static IReadOnlyList<ManualLayoutPlacement> OriginalPlacements(
        IReadOnlyList<ManualLayoutInput> orbs)
    {
        if (orbs is null || orbs.Count == 0)
        {
            return Array.Empty<ManualLayoutPlacement>();
        }

        return orbs
            .Select(static o => new ManualLayoutPlacement(o, 0, 0, 0, false, false))
            .ToArray();
    }

    /// <summary>
    /// Requires a non-blank Id, finite coordinates and a strictly positive finite diameter.
    /// </summary>
    private static bool IsUsable(ManualLayoutInput orb)
    {
        return !string.IsNullOrWhiteSpace(orb.Id) &&
               double.IsFinite(orb.CenterX) &&
               double.IsFinite(orb.CenterY) &&
               double.IsFinite(orb.DiameterDip) &&
               orb.DiameterDip > 0;
    }

    /// <summary>
    /// Defaults are 32 for the gentle limit, 40 for tolerance, 8 for the gap, and 100 to 600 for
    /// the diameter range. A reversed range is swapped, so a minimum of 500 with a maximum of 200
    /// becomes 200 to 500.
    /// </summary>
    private static SanitizedOptions Sanitize(ManualLayoutNormalizationOptions options)
    {
        double maxCorrection = FinitePositive(options.MaxGentleCorrectionDip, 32);
        double tolerance = FinitePositive(options.AlignmentToleranceDip, 40);
        double minimumGap = FiniteNonNegative(options.MinimumGapDip, 8);
        double minimumDiameter = FinitePositive(options.MinimumDiameterDip, 100);
        double maximumDiameter = FinitePositive(options.MaximumDiameterDip, 600);

        if (maximumDiameter < minimumDiameter)
        {
            (minimumDiameter, maximumDiameter) = (maximumDiameter, minimumDiameter);
        }

        return new SanitizedOptions(
            maxCorrection,
            tolerance,
            minimumGap,
            minimumDiameter,
            maximumDiameter,
            options.NormalizeDiameters,
            options.AlignTracks,
            options.EvenSpacing);
    }

    /// <summary>
    /// Clamps to the size range first, then to the smaller area side. For example, 700 becomes 600
    /// by the range, then 400 in a 400 by 500 area. Normalize has already rejected areas smaller
    /// than the minimum, so the area cap cannot go meaningfully below the range.
    /// </summary>
    private static double ClampDiameter(
        double diameter,
        ManualLayoutSafeArea area,
        SanitizedOptions options,
        List<string>? notes)
    {
        double clamped = Math.Clamp(
            diameter,
            options.MinimumDiameterDip,
            options.MaximumDiameterDip);
        double maximumByArea = Math.Min(area.Width, area.Height);
        if (clamped > maximumByArea)
        {
            clamped = maximumByArea;
        }

        if (Math.Abs(clamped - diameter) > Epsilon && notes is not null)
        {
            notes.Add("The safe area or product size range constrained one or more manually chosen diameters.");
        }

        return clamped;
    }

    /// <summary>
    /// Caps the tolerance at 35% of the common diameter, with a floor of 12. At 140 DIP the cap is
    /// 49, so a request of 40 stands. At 100 DIP the cap is 35, so 40 becomes 35.
    /// </summary>
    private static double EffectiveTolerance(double requested, double commonDiameter)
    {
        double relativeLimit = Math.Max(12, commonDiameter * 0.35);
        return Math.Min(requested, relativeLimit);
    }

    /// <summary>
    /// Sorts by coordinate, breaking ties by index, and clusters greedily. Each value is compared
    /// with the track's first value, not its previous one, so a chain of small steps cannot drift
    /// into one track. With tolerance 40, the values 0, 30, 45 and 70 give tracks {0, 30} and {45,
    /// 70}. Every orb lands in exactly one track.
    /// </summary>
    private static List<List<int>> BuildCoordinateTracks(
        IReadOnlyList<IndexedGeometry> items,
        Axis axis,
        double tolerance)
    {
        var ordered = items
            .OrderBy(v => Coordinate(v.Geometry, axis))
            .ThenBy(v => v.Index)
            .ToList();

        var tracks = new List<List<int>>();
        if (ordered.Count == 0)
        {
            return tracks;
        }

        var current = new List<int> { ordered[0].Index };
        double anchor = Coordinate(ordered[0].Geometry, axis);

        for (int i = 1; i < ordered.Count; i++)
        {
            double value = Coordinate(ordered[i].Geometry, axis);
            if (value - anchor <= tolerance + Epsilon)
            {
                current.Add(ordered[i].Index);
            }
            else
            {
                tracks.Add(current);
                current = new List<int> { ordered[i].Index };
                anchor = value;
            }
        }

        tracks.Add(current);
        return tracks;
    }

    /// <summary>
    /// Targets use the original coordinates, not the plan. Single-member tracks are left untouched
    /// and not counted. For example, 100, 104 and 130 all become 104.
    /// </summary>
    private static int AlignCoordinateTracks(
        Dictionary<int, Point> planned,
        IReadOnlyList<IndexedGeometry> items,
        IReadOnlyList<List<int>> tracks,
        Axis axis)
    {
        var originals = items.ToDictionary(
            static v => v.Index,
            v => Coordinate(v.Geometry, axis));

        int changedTracks = 0;
        foreach (var track in tracks)
        {
            if (track.Count < 2)
            {
                continue;
            }

            double target = Median(track.Select(i => originals[i]));
            bool changed = track.Any(i =>
                Math.Abs(GetAxis(planned[i], axis) - target) > Epsilon);
            if (changed)
            {
                changedTracks++;
            }

            foreach (int index in track)
            {
                planned[index] = SetAxis(planned[index], axis, target);
            }
        }

        return changedTracks;
    }

    /// <summary>
    /// Like AlignCoordinateTracks, but the median comes from planned positions. Tracks that evening
    /// has deliberately spaced on this axis are skipped.
    /// </summary>
    private static void AlignCoordinateTracksFromPlan(
        Dictionary<int, Point> planned,
        IReadOnlyList<List<int>> tracks,
        IReadOnlyList<List<int>> perpendicularTracks,
        Axis axis,
        ISet<int> preserveSpacedAxis)
    {
        foreach (var track in tracks)
        {
            if (track.Count < 2)
            {
                continue;
            }

            // With three or more evenly spaced orbs, the end slots can determine
            // their true baseline. Moving those end orbs to the middle line would
            // collapse a staircase back into an apparent perfect row/column.
            bool preserveBecauseSpaced = track.Count >= 3 &&
                track.All(preserveSpacedAxis.Contains) &&
                IsContainedInOneTrack(track, perpendicularTracks);
            if (preserveBecauseSpaced)
            {
                continue;
            }

            // The median now includes any positions that evening generated on the other axis's
            // groups.
            double target = Median(track.Select(i => GetAxis(planned[i], axis)));
            foreach (int index in track)
            {
                planned[index] = SetAxis(planned[index], axis, target);
            }
        }
    }

    /// <summary>
    /// Evens each qualifying run: it sorts by the spacing coordinate, splits at unusually large
    /// gaps, then places the orbs at one pitch. The pitch is never below the diameter plus the
    /// minimum gap, so the generated spacing alone cannot make neighbours overlap. Only the spacing
    /// axis of `planned` is written.
    /// </summary>
    private static TrackFinish EvenOutTracks(
        Dictionary<int, Point> planned,
        IReadOnlyList<IndexedGeometry> items,
        IReadOnlyList<List<int>> tracks,
        IReadOnlyList<List<int>> perpendicularTracks,
        Axis spacingAxis,
        double diameter,
        double minimumGap)
    {
        var originals = items.ToDictionary(
            static v => v.Index,
            static v => v.Geometry);

        int evenedRuns = 0;
        var affected = new HashSet<int>();
        foreach (var track in tracks)
        {
            // Fewer than three orbs give no rhythm to even.
            if (track.Count < 3)
            {
                continue;
            }

            // A group that also lies within one perpendicular track and spreads further
            // along the other axis is a run of that perpendicular track, so it is skipped here.
            if (LooksLikePerpendicularTrack(
                    track,
                    perpendicularTracks,
                    originals,
                    spacingAxis))
            {
                continue;
            }

            var subRuns = SplitAtLargeGaps(
                    track
                        .OrderBy(i => Coordinate(originals[i], spacingAxis))
                        .ThenBy(i => i)
                        .ToList(),
                    originals,
                    spacingAxis,
                    diameter);

            foreach (var run in subRuns)
            {
                if (run.Count < 3)
                {
                    continue;
                }

                // Sorted original coordinates, so every consecutive gap below is non-negative.
                var original = run
                    .Select(i => Coordinate(originals[i], spacingAxis))
                    .ToArray();
                // Pairs each value with its predecessor, giving the gaps between neighbours.
                var gaps = original
                    .Skip(1)
                    .Zip(original, static (later, earlier) => later - earlier)
                    .ToArray();
                // For example, positions 0, 95 and 205 with diameter 100 and gap 8 have gaps of 95
                // and 110, a median of 102.5, and a target pitch of 108.
                double observedPitch = Median(gaps);
                double targetPitch = Math.Max(observedPitch, diameter + minimumGap);
                // The start is the median of each value minus its rank times the pitch, so one
                // stray orb cannot shift the whole run. With the numbers above, the offsets 0, -13
                // and -11 give a start of -11, and the orbs land at -11, 97 and 205.
                double start = Median(
                    original.Select((value, rank) => value - rank * targetPitch));

                for (int rank = 0; rank < run.Count; rank++)
                {
                    planned[run[rank]] = SetAxis(
                        planned[run[rank]],
                        spacingAxis,
                        start + rank * targetPitch);
                }

                evenedRuns++;
                foreach (int index in run)
                {
                    affected.Add(index);
                }
            }
        }

        return new TrackFinish(evenedRuns, affected);
    }

    /// <summary>
    /// True when the group also fits inside one perpendicular track and spreads less along the
    /// spacing axis than along the other. For example, X spreading 10 while Y spreads 300 means
    /// this group is a column's run, not a row's.
    /// </summary>
    private static bool LooksLikePerpendicularTrack(
        IReadOnlyList<int> track,
        IReadOnlyList<List<int>> perpendicularTracks,
        IReadOnlyDictionary<int, ManualLayoutInput> originals,
        Axis spacingAxis)
    {
        if (!IsContainedInOneTrack(track, perpendicularTracks))
        {
            return false;
        }

        double spacingRange = Range(track, originals, spacingAxis);
        double perpendicularRange = Range(track, originals, OtherAxis(spacingAxis));
        return spacingRange + Epsilon < perpendicularRange;
    }

    /// <summary>
    /// Checks that every candidate member appears in a single container, using linear Contains
    /// lookups.
    /// </summary>
    private static bool IsContainedInOneTrack(
        IReadOnlyList<int> candidate,
        IReadOnlyList<List<int>> possibleContainers)
    {
        return possibleContainers.Any(container =>
            container.Count >= candidate.Count &&
            candidate.All(container.Contains));
    }

    /// <summary>
    /// Returns the spread between the smallest and largest coordinate, or 0 for no indices.
    /// </summary>
    private static double Range(
        IReadOnlyList<int> indices,
        IReadOnlyDictionary<int, ManualLayoutInput> geometries,
        Axis axis)
    {
        if (indices.Count == 0)
        {
            return 0;
        }

        double min = double.PositiveInfinity;
        double max = double.NegativeInfinity;
        foreach (int index in indices)
        {
            double value = Coordinate(geometries[index], axis);
            min = Math.Min(min, value);
            max = Math.Max(max, value);
        }

        return max - min;
    }

    /// <summary>
    /// Breaks where a gap exceeds the larger of 1.75 diameters and 2.25 times the median gap. With
    /// diameter 100, the positions 0, 110, 220, 600 and 710 have a median gap of 110 and a break of
    /// 247.5. They split into {0, 110, 220} and {600, 710}, and the second part is too short to be
    /// evened.
    /// </summary>
    private static IEnumerable<List<int>> SplitAtLargeGaps(
        IReadOnlyList<int> ordered,
        IReadOnlyDictionary<int, ManualLayoutInput> originals,
        Axis axis,
        double diameter)
    {
        if (ordered.Count == 0)
        {
            yield break;
        }

        if (ordered.Count == 1)
        {
            yield return new List<int> { ordered[0] };
            yield break;
        }

        var gaps = new List<double>(ordered.Count - 1);
        for (int i = 1; i < ordered.Count; i++)
        {
            gaps.Add(
                Coordinate(originals[ordered[i]], axis) -
                Coordinate(originals[ordered[i - 1]], axis));
        }

        double medianGap = Median(gaps);
        double breakGap = Math.Max(diameter * 1.75, medianGap * 2.25);
        var current = new List<int> { ordered[0] };

        for (int i = 1; i < ordered.Count; i++)
        {
            if (gaps[i - 1] > breakGap + Epsilon)
            {
                yield return current;
                current = new List<int>();
            }

            current.Add(ordered[i]);
        }

        yield return current;
    }

    /// <summary>
    /// A move within the limit, or one that is practically zero, returns the wanted point exactly
    /// and is not flagged. The zero check also avoids dividing by zero.
    /// </summary>
    private static Point LimitFrom(
        double originX,
        double originY,
        double wantedX,
        double wantedY,
        double maximumDistance,
        out bool limited)
    {
        double dx = wantedX - originX;
        double dy = wantedY - originY;
        double distance = Math.Sqrt((dx * dx) + (dy * dy));
        if (distance <= maximumDistance + Epsilon || distance <= Epsilon)
        {
            limited = false;
            return new Point(wantedX, wantedY);
        }

        double scale = maximumDistance / distance;
        limited = true;
        return new Point(originX + (dx * scale), originY + (dy * scale));
    }

    /// <summary>
    /// Keeps the whole orb inside the area. If the orb is wider than the area on an axis, its
    /// centre on that axis is pinned to the area's middle.
    /// </summary>
    private static Point ClampCentreToArea(
        Point centre,
        double diameter,
        ManualLayoutSafeArea area,
        out bool clamped)
    {
        double radius = diameter / 2;
        double minX = area.Left + radius;
        double maxX = area.Right - radius;
        double minY = area.Top + radius;
        double maxY = area.Bottom - radius;

        if (maxX < minX)
        {
            minX = maxX = area.Left + (area.Width / 2);
        }

        if (maxY < minY)
        {
            minY = maxY = area.Top + (area.Height / 2);
        }

        double x = Math.Clamp(centre.X, minX, maxX);
        double y = Math.Clamp(centre.Y, minY, maxY);

        clamped = Math.Abs(x - centre.X) > Epsilon || Math.Abs(y - centre.Y) > Epsilon;
        return new Point(x, y);
    }

    /// <summary>
    /// Counts pairs whose bounding squares overlap on both axes. This is stricter than a circle
    /// test. For example, two 100 DIP orbs at (0, 0) and (80, 80) count, even though their centres
    /// are 113 apart. Exactly touching pairs do not count.
    /// </summary>
    private static int CountSquareOverlaps(IReadOnlyList<ManualLayoutPlacement> placements)
    {
        int count = 0;
        for (int i = 0; i < placements.Count; i++)
        {
            var a = placements[i].Geometry;
            for (int j = i + 1; j < placements.Count; j++)
            {
                var b = placements[j].Geometry;
                double minimumCentreDistance = (a.DiameterDip + b.DiameterDip) / 2;
                bool xOverlap = Math.Abs(a.CenterX - b.CenterX) < minimumCentreDistance - Epsilon;
                bool yOverlap = Math.Abs(a.CenterY - b.CenterY) < minimumCentreDistance - Epsilon;
                if (xOverlap && yOverlap)
                {
                    count++;
                }
            }
        }

        return count;
    }

    /// <summary>
    /// Skips non-finite values and returns 0 when nothing is left.
    /// </summary>
    private static double Mean(IEnumerable<double> source)
    {
        double[] values = source.Where(double.IsFinite).ToArray();
        return values.Length == 0 ? 0 : values.Average();
    }

    /// <summary>
    /// With an even count, averages the two middle values, so {3, 1, 4, 2} gives 2.5. An empty
    /// input gives 0.
    /// </summary>
    private static double Median(IEnumerable<double> source)
    {
        double[] ordered = source
            .Where(double.IsFinite)
            .OrderBy(static v => v)
            .ToArray();

        if (ordered.Length == 0)
        {
            return 0;
        }

        int middle = ordered.Length / 2;
        return ordered.Length % 2 == 1
            ? ordered[middle]
            : (ordered[middle - 1] + ordered[middle]) / 2;
    }

    private static double Coordinate(ManualLayoutInput geometry, Axis axis)
    {
        return axis == Axis.X ? geometry.CenterX : geometry.CenterY;
    }

    private static Axis OtherAxis(Axis axis)
    {
        return axis == Axis.X ? Axis.Y : Axis.X;
    }

    private static double GetAxis(Point point, Axis axis)
    {
        return axis == Axis.X ? point.X : point.Y;
    }

    private static Point SetAxis(Point point, Axis axis, double value)
    {
        return axis == Axis.X
            ? point with { X = value }
            : point with { Y = value };
    }

    private static double Distance(double ax, double ay, double bx, double by)
    {
        double dx = bx - ax;
        double dy = by - ay;
        return Math.Sqrt((dx * dx) + (dy * dy));
    }

    /// <summary>
    /// Uses the invariant culture with at most one decimal place, so 140 prints as "140" and 137.5
    /// as "137.5".
    /// </summary>
    private static string FormatDip(double value)
    {
        return value.ToString("0.#", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Values at or below Epsilon, including zero, fall back to the default. FiniteNonNegative,
    /// below, accepts zero for gaps.
    /// </summary>
    private static double FinitePositive(double value, double fallback)
    {
        return double.IsFinite(value) && value > Epsilon ? value : fallback;
    }

    private static double FiniteNonNegative(double value, double fallback)
    {
        return double.IsFinite(value) && value >= 0 ? value : fallback;
    }
}

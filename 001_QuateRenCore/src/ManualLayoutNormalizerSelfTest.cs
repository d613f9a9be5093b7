/*
 * Runs a fixed set of checks against ManualLayoutNormalizer.Normalize and gathers the outcome into
 * a report. Each check builds its own inputs, calls Normalize, and tests the returned placements
 * and counters. A local Check helper turns each outcome into a PASS or FAIL line and updates the
 * passed and failed counters that all checks share. Once every check has run, a summary line is
 * placed at the start of the list.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace QuateRen.Core;

#region Deterministic Layout Normalization

/// <summary>
/// Success is true only when no check failed; Lines holds the summary first, then one line per
/// check in run order.
/// </summary>
public sealed record ManualLayoutNormalizerSelfTestReport(int Passed, int Failed, IReadOnlyList<string> Lines)
{
    public bool Success => Failed == 0;
}

/// <summary>
/// Deterministic self-test entry point for <see cref="ManualLayoutNormalizer"/>.
/// </summary>
public static class ManualLayoutNormalizerSelfTest
{
    public static ManualLayoutNormalizerSelfTestReport Run()
    {
        var lines = new List<string>();
        int passed = 0;
        int failed = 0;

        // A test that throws counts as a failure, and the exception's type and message go into its
        // line, so one broken check cannot stop the later ones.
        void Check(string name, Func<bool> test)
        {
            try
            {
                if (test())
                {
                    passed++;
                    lines.Add("PASS " + name);
                }
                else
                {
                    failed++;
                    lines.Add("FAIL " + name);
                }
            }
            catch (Exception ex)
            {
                failed++;
                lines.Add($"FAIL {name}: {ex.GetType().Name} {ex.Message}");
            }
        }

        // Shared 1600 by 1200 area for the checks that do not pass an area of their own.
        var area = new ManualLayoutSafeArea(0, 0, 1600, 1200);

        Check("arithmetic hand-size average becomes common size", () =>
        {
            var result = ManualLayoutNormalizer.Normalize(
                new[]
                {
                    new ManualLayoutInput("CPU", 200, 200, 100),
                    new ManualLayoutInput("RAM", 400, 200, 140),
                    new ManualLayoutInput("GPU", 600, 200, 500),
                },
                area);

            // The expected common diameter is the plain mean of the hand sizes, (100 + 140 + 500)
            // / 3 = 246.67, and every placement must take that size.
            return result.Succeeded
                && Near(result.AverageDiameterDip, (100d + 140d + 500d) / 3d)
                && result.Placements.All(p => Near(p.Geometry.DiameterDip, (100d + 140d + 500d) / 3d));
        });

        Check("caller-scaled size limits preserve a 600-DIP orb on a 150% monitor", () =>
        {
            var result = ManualLayoutNormalizer.Normalize(
                new[]
                {
                    new ManualLayoutInput("CPU", 800, 800, 900),
                    new ManualLayoutInput("GPU", 1400, 800, 900),
                },
                new ManualLayoutSafeArea(0, 0, 2400, 1800),
                new ManualLayoutNormalizationOptions
                {
                    MinimumDiameterDip = 150,
                    MaximumDiameterDip = 900,
                });

            // Both inputs are 900 and the passed maximum is 900, so the result stays at 900 only
            // if the caller's limits bound the size.
            return result.Succeeded
                && Near(result.CommonDiameterDip, 900, 0.01)
                && result.Placements.All(p => Near(p.Geometry.DiameterDip, 900, 0.01));
        });

        Check("rough vertical stack is gently aligned and evenly spaced", () =>
        {
            var result = ManualLayoutNormalizer.Normalize(
                new[]
                {
                    new ManualLayoutInput("CPU", 200, 100, 120),
                    new ManualLayoutInput("GPU", 208, 230, 120),
                    new ManualLayoutInput("RAM", 196, 356, 120),
                    new ManualLayoutInput("NET", 204, 487, 120),
                },
                area);

            // Sorting by CenterY makes the checks independent of the order in which Normalize
            // returns placements.
            var sorted = result.Placements
                .Select(p => p.Geometry)
                .OrderBy(p => p.CenterY)
                .ToArray();

            if (!result.Succeeded || sorted.Length != 4)
                return false;

            // The first gap is the reference step; the input gaps are 130, 126 and 131, so equal
            // spacing needs corrections, and the largest gentle one must stay within 32.0001.
            double x = sorted[0].CenterX;
            double step = sorted[1].CenterY - sorted[0].CenterY;

            return sorted.All(p => Near(p.CenterX, x))
                && Near(sorted[2].CenterY - sorted[1].CenterY, step)
                && Near(sorted[3].CenterY - sorted[2].CenterY, step)
                && result.MaxGentleCorrectionDip <= 32.0001;
        });

        Check("large desired spacing is capped rather than rearranging the fleet", () =>
        {
            var result = ManualLayoutNormalizer.Normalize(
                new[]
                {
                    new ManualLayoutInput("CPU", 500, 400, 200),
                    new ManualLayoutInput("GPU", 500, 405, 200),
                    new ManualLayoutInput("RAM", 500, 410, 200),
                },
                area);

            // Three 200-wide orbs only 5 apart would need far more than a small move to separate,
            // so the check expects the limit to be hit, every gentle correction to stay near 32 or
            // less, and overlaps to remain.
            return result.GentleCorrectionLimitCount > 0
                && result.Placements.All(p => p.GentleCorrectionDip <= 32.0001)
                && result.RemainingOverlapPairCount > 0;
        });

        Check("safe area is a hard boundary and reports its override", () =>
        {
            var result = ManualLayoutNormalizer.Normalize(
                new[] { new ManualLayoutInput("CPU", -100, 500, 100) },
                area);

            var placement = result.Placements.Single();
            // An orb of diameter 100 at X -100 must end at X 50, one radius from the left edge;
            // that 150 move exceeds 32, and the clamp is counted once.
            return result.BoundsClampCount == 1
                && placement.WasBoundsClamped
                && Near(placement.Geometry.CenterX, 50)
                && placement.TotalCorrectionDip > 32;
        });

        Check("large blank gap splits two manually indicated stacks", () =>
        {
            var result = ManualLayoutNormalizer.Normalize(
                new[]
                {
                    new ManualLayoutInput("A", 300, 100, 120),
                    new ManualLayoutInput("B", 304, 230, 120),
                    new ManualLayoutInput("C", 296, 360, 120),
                    new ManualLayoutInput("D", 301, 1000, 120),
                    new ManualLayoutInput("E", 305, 1130, 120),
                    new ManualLayoutInput("F", 299, 1260, 120),
                },
                new ManualLayoutSafeArea(0, 0, 1600, 1600));

            var sorted = result.Placements
                .Select(p => p.Geometry)
                .OrderBy(p => p.CenterY)
                .ToArray();

            // The input gap between C at 360 and D at 1000 is 640; a result gap above 400 shows
            // the two groups were not merged into one evenly spaced stack.
            return sorted.Length == 6
                && sorted[3].CenterY - sorted[2].CenterY > 400
                && result.MaxGentleCorrectionDip <= 32.0001;
        });

        Check("diagonal topology is left alone", () =>
        {
            var original = new[]
            {
                new ManualLayoutInput("A", 100, 100, 120),
                new ManualLayoutInput("B", 160, 160, 120),
                new ManualLayoutInput("C", 220, 220, 120),
            };

            var result = ManualLayoutNormalizer.Normalize(original, area);
            // Zip pairs each result with the input at the same index, so the check also expects
            // placements in input order with unchanged centers.
            return result.Placements
                .Select(p => p.Geometry)
                .Zip(original, (actual, expected) =>
                    Near(actual.CenterX, expected.CenterX) &&
                    Near(actual.CenterY, expected.CenterY))
                .All(x => x);
        });

        Check("invalid safe area fails without inventing a layout", () =>
        {
            var original = new[] { new ManualLayoutInput("CPU", 100, 100, 120) };
            var result = ManualLayoutNormalizer.Normalize(original, new ManualLayoutSafeArea(0, 0, 0, 400));
            // A width of 0 makes the area invalid; the result must report failure and still return
            // the single input geometry unchanged.
            return !result.Succeeded && result.Placements.Count == 1 && result.Placements[0].Geometry.Equals(original[0]);
        });

        Check("too-small safe area does not emit an unsaveable sub-100-DIP orb", () =>
        {
            var original = new[] { new ManualLayoutInput("CPU", 50, 50, 100) };
            var result = ManualLayoutNormalizer.Normalize(original, new ManualLayoutSafeArea(0, 0, 80, 300));
            // An 80-wide area cannot hold an orb of diameter 100, so the check expects failure and
            // the input returned as it was.
            return !result.Succeeded && result.Placements.Count == 1 && result.Placements[0].Geometry.Equals(original[0]);
        });

        Check("one invalid orb fails the whole pass unchanged", () =>
        {
            var original = new[]
            {
                new ManualLayoutInput("CPU", 100, 100, 120),
                new ManualLayoutInput("GPU", double.NaN, 200, 120),
            };
            var result = ManualLayoutNormalizer.Normalize(original, area);
            // A NaN X on one orb must fail the whole call, and SequenceEqual requires every
            // geometry to equal its input in the same order, including the valid first orb.
            return !result.Succeeded && result.Placements.Count == original.Length && result.Placements.Select(p => p.Geometry).SequenceEqual(original);
        });

        // Inserted at index 0 after all checks have run, so the tally heads the list.
        lines.Insert(0, $"RESULT: {passed}/{passed + failed} passed, {failed} failed");
        return new ManualLayoutNormalizerSelfTestReport(passed, failed, lines);
    }

    /// <summary>
    /// The default tolerance of 0.01 DIP absorbs floating-point rounding in averaged and spaced
    /// values.
    /// </summary>
    private static bool Near(double actual, double expected, double tolerance = 0.01) =>
        Math.Abs(actual - expected) <= tolerance;
}
#endregion

using System;
using System.Collections.Generic;

namespace QuateRen.Core
{
    /// <summary>
    /// Pure, state-free DIP/physical placement math. Every rectangle passed in is already in ONE
    /// consistent physical-pixel space; layout math itself is identical in any consistent unit.
    /// </summary>
    public static class ScreenPlacement
    {
        /// <summary>
        /// Resolves the settled screen for the window via <see cref="ChooseForDip"/> and, only if
        /// the rectangle doesn't already fit there at that screen's scale, clamps it into that
        /// screen's WORK area at that scale.
        /// </summary>
        public static PlacementResult Clamp(
            int x, int y, double widthDip, double heightDip,
            IReadOnlyList<ScreenInfo> screens, double seedScale)
        {
            // With no screens there is nothing to clamp against, so the input position is returned
            // unchanged with index -1 and no adjustment.
            if (screens == null || screens.Count == 0)
                return new PlacementResult(x, y, -1, false);

            // A non-positive or missing seed scale falls back to 1.0 so the pixel size is never
            // zero or negative from the seed alone.
            double seed = seedScale > 0 ? seedScale : 1.0;
            int idx = ChooseForDip(x, y, widthDip, heightDip, screens, seed, out _);
            // Size the window at the settled screen's own scale, not the seed, because that is the
            // scale the window will have once it lands there.
            double scale = screens[idx].Scaling > 0 ? screens[idx].Scaling : 1.0;
            var scr = screens[idx];
            int w = Px(widthDip, scale), h = Px(heightDip, scale);
            // A degenerate size cannot be fitted, so only the top-left point is checked against
            // each screen; if no screen contains it, it falls through to the work-area clamp.
            if (w <= 0 || h <= 0)
            {
                for (int i = 0; i < screens.Count; i++)
                    if (Contains(screens[i], x, y)) return new PlacementResult(x, y, i, false);
            }
            else if (x >= scr.X && y >= scr.Y && x + w <= scr.Right && y + h <= scr.Bottom)
            {
                // Already fully inside the chosen screen's full bounds, so it is left alone even
                // if it overlaps the taskbar; only windows that spill out get clamped.
                return new PlacementResult(x, y, idx, false);
            }
            // The upper bound is raised to WaX when the window is wider than the work area, so
            // Math.Clamp never gets max < min and the left edge wins. Example: WaX 0, WaRight
            // 1920, w 2000 gives range [0, 0].
            int cx = (int)Math.Round(Math.Clamp(x, scr.WaX, Math.Max(scr.WaX, scr.WaRight - w)));
            int cy = (int)Math.Round(Math.Clamp(y, scr.WaY, Math.Max(scr.WaY, scr.WaBottom - h)));
            // Moved is reported only when rounding or clamping actually changed a coordinate.
            return new PlacementResult(cx, cy, idx, cx != x || cy != y);
        }

        /// <summary>
        /// Rounds to nearest, so 100 DIP at 1.25 gives 125 px and 101 DIP at 1.5 gives 152 px
        /// (151.5 rounds to even).
        /// </summary>
        private static int Px(double dip, double scale) => (int)Math.Round(dip * scale);

        /// <summary>
        /// Seeds the assignment at <paramref name="seedScale"/> (the best guess at the window's
        /// CURRENT real scale) and then iterates the overlap-majority assignment —
        /// <see cref="Choose"/> at the rectangle's current physical size — until it finds a
        /// SETTLED answer: either the assigned monitor's OWN scale stops changing the answer, or
        /// the iteration detects a closed cycle and resolves it deterministically.
        /// </summary>
        /// <remarks>
        /// A window's own DPI scale can change WHICH MONITOR it is ASSIGNED to, and which monitor
        /// it is assigned to can change which scale the result rectangle needs. The walk keeps a
        /// seen-path of indices; once it revisits an index the cycle is resolved by
        /// <see cref="ResolveScaleCycle"/>. Termination is guaranteed by <c>screens.Count</c>
        /// being finite.
        /// </remarks>
        public static int ChooseForDip(
            int x, int y, double widthDip, double heightDip,
            IReadOnlyList<ScreenInfo> screens, double seedScale, out bool scaleStable)
        {
            if (screens == null || screens.Count == 0) { scaleStable = true; return -1; }
            double current = seedScale > 0 ? seedScale : 1.0;
            // The seed index is kept as naturalA so a later cycle can prefer the assignment made
            // at the window's current scale.
            int naturalA = Choose(x, y, Px(widthDip, current), Px(heightDip, current), screens);

            var seen = new List<int>(screens.Count);
            int seedIndex = naturalA;
            while (true)
            {
                // Revisiting any index already walked means the scale-driven reassignments loop;
                // the slice from that index onward is the cycle.
                int cycleStart = seen.IndexOf(seedIndex);
                if (cycleStart >= 0)
                {
                    scaleStable = false;
                    return ResolveScaleCycle(x, y, widthDip, heightDip, screens, seen, cycleStart, naturalA);
                }
                // Each index is added at most once before the cycle check fires, so the loop runs
                // at most screens.Count + 1 times.
                seen.Add(seedIndex);
                // Re-evaluate at the candidate's OWN current scale.
                double idx = screens[seedIndex].Scaling > 0 ? screens[seedIndex].Scaling : 1.0;
                int idxW = Px(widthDip, idx), idxH = Px(heightDip, idx);
                int nextIndex = Choose(x, y, idxW, idxH, screens);
                // A fixed point: at this screen's own scale the window still belongs to this
                // screen, so the answer is settled.
                if (nextIndex == seedIndex)
                {
                    scaleStable = true;
                    return seedIndex;
                }
                seedIndex = nextIndex;
            }
        }

        /// <summary>
        /// Resolves an observed reassignment cycle: every cycle member is scored by its normalized
        /// overlap ratio (overlap-area / the window's area at that member's own scale). The highest
        /// ratio wins; on a tie the original seed index is preferred, then the lower index.
        /// </summary>
        private static int ResolveScaleCycle(
            int x, int y, double widthDip, double heightDip,
            IReadOnlyList<ScreenInfo> screens, IReadOnlyList<int> seen, int cycleStart, int naturalA)
        {
            // Starts from the first cycle member with best = -1, so any ratio, including 0,
            // replaces it on the first pass.
            int winner = seen[cycleStart];
            double best = -1d;
            bool bestSeed = false;
            for (int p = cycleStart; p < seen.Count; p++)
            {
                int idx = seen[p];
                double sm = screens[idx].Scaling > 0 ? screens[idx].Scaling : 1.0;
                // Size is floored at 1 px so the area divisor can never be zero.
                int smw = Math.Max(Px(widthDip, sm), 1), smh = Math.Max(Px(heightDip, sm), 1);
                // Normalized per-candidate ratio: overlap-area / the candidate's OWN
                // window area at its own scale.
                double r = OverlapArea(screens[idx], x, y, smw, smh) / ((double)smw * smh);
                bool isSeed = idx == naturalA;
                // The 1e-12 tolerance keeps floating-point noise in equal ratios from deciding the
                // winner; real ties fall to seed preference, then the lower index.
                if (r > best + 1e-12 ||
                    (Math.Abs(r - best) <= 1e-12 && isSeed && !bestSeed) ||
                    (Math.Abs(r - best) <= 1e-12 && isSeed == bestSeed && idx < winner))
                {
                    winner = idx; best = r; bestSeed = isSeed;
                }
            }
            return winner;
        }

        private static bool Contains(ScreenInfo s, double x, double y) =>
            x >= s.X && x < s.Right && y >= s.Y && y < s.Bottom;

        /// <summary>
        /// Overlap-area assignment core: the screen owning the largest physical overlap area; when
        /// nothing overlaps, the screen with the nearest center (the first one in the supplied
        /// enumeration order on ties). Pure function of its inputs.
        /// </summary>
        public static int Choose(int x, int y, int w, int h, IReadOnlyList<ScreenInfo> screens)
        {
            // A zero or negative size is treated as 1 px so a point-sized window still overlaps
            // the screen that contains it.
            int ww = Math.Max(w, 1), hh = Math.Max(h, 1);
            int best = -1; double bestArea = 0;
            for (int i = 0; i < screens.Count; i++)
            {
                double area = OverlapArea(screens[i], x, y, ww, hh);
                // The strict greater-than keeps the earlier screen on equal overlap, and zero
                // overlap never wins, which leaves best at -1.
                if (area > bestArea) { bestArea = area; best = i; }
            }
            if (best >= 0) return best;
            double cx = x + ww / 2.0, cy = y + hh / 2.0;
            // With no overlap, the fallback is never -1; an empty list returns 0, and callers
            // guard against that before calling.
            int nearest = 0; double bestD = double.MaxValue;
            for (int i = 0; i < screens.Count; i++)
            {
                double dx = screens[i].CenterX - cx, dy = screens[i].CenterY - cy;
                double d = dx * dx + dy * dy;
                if (d < bestD) { bestD = d; nearest = i; }
            }
            return nearest;
        }

        public static double OverlapArea(ScreenInfo s, double x, double y, double w, double h)
        {
            double ix = Math.Max(s.X, x), iy = Math.Max(s.Y, y);
            double ex = Math.Min(s.Right, x + w), ey = Math.Min(s.Bottom, y + h);
            // Touching edges or disjoint rectangles give zero, not a negative area.
            if (ex <= ix || ey <= iy) return 0;
            return (ex - ix) * (ey - iy);
        }
    }
}

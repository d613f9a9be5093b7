namespace QuateRen.Core;

public static class ContentMap
{
    /// <summary>
    /// Side of one square grid cell in pixels; a 100x90 frame gives 3 columns and 3 rows, the last
    /// ones partial.
    /// </summary>
    public const int Cell = 40;
    /// <summary>
    /// Integer division rounding toward negative infinity; C# '/' truncates toward zero, so -1/40
    /// would give 0 where the cell index is -1.
    /// </summary>
    private static int FloorDiv(int a, int b)
    {
        var q = a / b;
        if (a % b != 0 && (a < 0) != (b < 0)) q--;
        return q;
    }

    /// <summary>
    /// Rounds toward positive infinity via floor of the negated numerator, e.g. CeilDiv(41, 40) = 2
    /// and CeilDiv(-1, 40) = 0.
    /// </summary>
    private static int CeilDiv(int a, int b) => -FloorDiv(-a, b);

    /// <param name="orbs">Orb rectangles. Cells wholly inside an orb that show a
    /// flat, dim surface with almost no edges are reported as unknown, unless
    /// they are already known obstacles.</param>
    public static ContentMaps Derive(ReadOnlySpan<byte> rgb, int width, int height,
        int stride, IReadOnlyList<MapRect> orbs, IReadOnlyList<MapRect>? windows, IReadOnlyList<MapRect>? icons, IReadOnlyList<MapRect>? pins)
    {
        if (width <= 0 || height <= 0) throw new ArgumentOutOfRangeException(nameof(width));
        // A non-positive stride means a tight frame.
        if (stride <= 0) stride = width * 3;
        // The stride's own padding may be trimmed (tight last row); a real buffer
        // always holds the full last row, so validate what is actually read.
        if (rgb.Length < (long)stride * (height - 1) + width * 3)
            throw new ArgumentException("buffer too small for the stated geometry", nameof(rgb));
        // Pixels are read as 3 bytes in R, G, B order; luma uses 30/59/11 weights, so pure white
        // gives 255.
        var lum = new int[height, width];
        var chroma = new int[height, width];
        for (int y = 0; y < height; y++)
        {
            int row = y * stride;
            for (int x = 0; x < width; x++)
            {
                int idx3 = row + x * 3;
                int red = rgb[idx3];
                int green = rgb[idx3 + 1];
                int blue = rgb[idx3 + 2];
                lum[y, x] = (red * 30 + green * 59 + blue * 11) / 100;
                int hi = red > green ? (red > blue ? red : blue) : (green > blue ? green : blue);
                int lo = red < green ? (red < blue ? red : blue) : (green < blue ? green : blue);
                // Chroma is max minus min channel: 0 for any grey, 255 for pure red.
                chroma[y, x] = hi - lo;
            }
        }

        var edges = new int[height, width];   // horizontal+vertical luma gradient
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                // The last column and row have no right or lower neighbour and contribute 0 along
                // that axis.
                int gx = x < width - 1 ? Math.Abs(lum[y, x + 1] - lum[y, x]) : 0;
                int gy = y < height - 1 ? Math.Abs(lum[y + 1, x] - lum[y, x]) : 0;
                edges[y, x] = gx + gy;
            }

        int cols = (width + Cell - 1) / Cell;
        int rows = (height + Cell - 1) / Cell;
        var edgeDensity = new double[rows, cols];
        var chromaDensity = new double[rows, cols];
        var peakEdge = new int[rows, cols];
        var cmeanLum = new double[rows, cols];
        for (int br = 0; br < rows; br++)
        {
            int by = br * Cell, beh = Math.Min(by + Cell, height);
            for (int bc = 0; bc < cols; bc++)
            {
                int bx = bc * Cell, bex = Math.Min(bx + Cell, width);
                int area = (beh - by) * (bex - bx);
                // Guards cells that come out empty; with the ceiling row and column counts every
                // cell holds at least one pixel.
                if (area <= 0) continue;
                int highEdges = 0, colored = 0, peak = 0;
                long sum = 0;
                for (int y = by; y < beh; y++)
                    for (int x = bx; x < bex; x++)
                    {
                        int e = edges[y, x];
                        // A luma step above 16 counts as a high edge; more than 2% of a cell's
                        // pixels must be high edges for the cell to be busy.
                        if (e > 16) highEdges++;
                        if (e > peak) peak = e;
                        if (chroma[y, x] > 30) colored++;
                        sum += lum[y, x];
                    }
                edgeDensity[br, bc] = (double)highEdges / area;
                chromaDensity[br, bc] = (double)colored / area;
                peakEdge[br, bc] = peak;
                cmeanLum[br, bc] = (double)sum / area;
            }
        }

        // edge-dense cells
        var busyRaw = new bool[rows, cols];
        for (int br = 0; br < rows; br++)
            for (int bc = 0; bc < cols; bc++)
                busyRaw[br, bc] = edgeDensity[br, bc] > 0.02;

        // edge-dense cells and their four neighbours
        var nearBusy = new bool[rows, cols];
        for (int y = 0; y < rows; y++)
            for (int x = 0; x < cols; x++)
                nearBusy[y, x] = busyRaw[y, x]
                    || (y + 1 < rows && busyRaw[y + 1, x])
                    || (y > 0 && busyRaw[y - 1, x])
                    || (x + 1 < cols && busyRaw[y, x + 1])
                    || (x > 0 && busyRaw[y, x - 1]);

        // busy: high edges, or a bit of chroma next to high edges
        var busy = new bool[rows, cols];
        // Colour alone never marks a cell busy; it must touch an edge-dense cell, so flat coloured
        // wallpaper stays free.
        for (int y = 0; y < rows; y++)
            for (int x = 0; x < cols; x++)
                busy[y, x] = edgeDensity[y, x] > 0.02 || (chromaDensity[y, x] > 0.005 && nearBusy[y, x]);

        // a single free row between two busy cells counts as busy
        var rowGap = new bool[rows, cols];
        for (int y = 1; y < rows - 1; y++)
            for (int x = 0; x < cols; x++)
                rowGap[y, x] = busy[y - 1, x] && busy[y + 1, x] && !busy[y, x];
        // Gaps are computed from the unpatched busy map first and merged afterwards, so a filled
        // row cannot trigger further fills in the same pass.
        for (int y = 0; y < rows; y++)
            for (int x = 0; x < cols; x++)
                busy[y, x] |= rowGap[y, x];

        // Snapshot taken after gap filling but before the growth below; it feeds BusyRaw and
        // AvoidRaw.
        var busyClosed = (bool[,])busy.Clone();

        // application content: busy cells grown by one neighbour, then closed
        // across gaps of up to two columns and one row
        var appBusy = new bool[rows, cols];
        for (int y = 0; y < rows; y++)
            for (int x = 0; x < cols; x++)
                appBusy[y, x] = busy[y, x]
                    || (y + 1 < rows && busy[y + 1, x])
                    || (y > 0 && busy[y - 1, x])
                    || (x + 1 < cols && busy[y, x + 1])
                    || (x > 0 && busy[y, x - 1]);
        // Horizontal closing runs first, then vertical on its result, so columns filled in the
        // first pass can bridge vertical gaps.
        appBusy = CloseGaps(CloseGaps(appBusy, 2, true), 1, false);

        // Passing `windows: null` disables the desktop guard: every cell then
        // counts as window content.
        var windowMask = new bool[rows, cols];
        bool desktopSurface = windows is not null;
        int windowCount = 0;
        if (desktopSurface)
        {
            foreach (var window in windows!)
            {
                windowCount++;
                Fill(windowMask, rows, cols, window);
            }
        }
        else
        {
            for (int y = 0; y < rows; y++)
                for (int x = 0; x < cols; x++) windowMask[y, x] = true;
        }
        // Desktop mode means a window list was given but held no windows, not that the list was
        // null.
        bool noWindows = desktopSurface && windowCount == 0;

        var iconMask = new bool[rows, cols];
        if (icons != null)
            foreach (var icon in icons)
                Fill(iconMask, rows, cols, icon);

        var pinMask = new bool[rows, cols];
        if (pins != null)
            foreach (var pin in pins)
                Fill(pinMask, rows, cols, pin);

        // Icons only count where no window covers them; pins always count.
        var avoidKnown = new bool[rows, cols];
        var avoidRaw = new bool[rows, cols];
        for (int y = 0; y < rows; y++)
            for (int x = 0; x < cols; x++)
            {
                // With a window list, an icon under any window is hidden and does not block;
                // without one, every icon blocks.
                bool iconObstacle = desktopSurface ? iconMask[y, x] && !windowMask[y, x] : iconMask[y, x];
                avoidKnown[y, x] = (appBusy[y, x] && windowMask[y, x]) || iconObstacle || pinMask[y, x];
                avoidRaw[y, x] = (busyClosed[y, x] && windowMask[y, x]) || iconObstacle || pinMask[y, x];
            }

        // Unknown = a cell wholly inside an orb whose surface is flat (almost no
        // edges) and dim, so the content test cannot tell what lies beneath.
        var unknown = new bool[rows, cols];
        foreach (var orb in orbs)
        {
            // Only cells lying wholly inside the orb count.
            int l = Math.Max(0, CeilDiv(orb.X, Cell));
            // Ceiling on the left and top edge and floor minus one on the right and bottom keep
            // only whole cells: an orb at X=30, W=100 covers cells 1 and 2 only, since cell 0
            // starts at pixel 0 and cell 3 ends at pixel 160.
            int r = Math.Min(cols - 1, FloorDiv(orb.X + orb.W, Cell) - 1);
            int t = Math.Max(0, CeilDiv(orb.Y, Cell));
            int b = Math.Min(rows - 1, FloorDiv(orb.Y + orb.H, Cell) - 1);
            for (int y = t; y <= b; y++)
                for (int x = l; x <= r; x++)
                    if (peakEdge[y, x] < 4 && cmeanLum[y, x] >= 24 && cmeanLum[y, x] <= 36)
                        unknown[y, x] = true;
        }
        // a known obstacle is never unknown
        for (int y = 0; y < rows; y++)
            for (int x = 0; x < cols; x++)
                if (avoidKnown[y, x])
                    unknown[y, x] = false;

        return new ContentMaps
        {
            Rows = rows,
            Cols = cols,
            BusyRaw = busyClosed,
            BusyApp = appBusy,
            AvoidKnown = avoidKnown,
            AvoidRaw = avoidRaw,
            Unknown = unknown,
            DesktopMode = noWindows,
        };
    }

    // Marks every cell the rectangle touches, clipped to the grid.
    private static void Fill(bool[,] mask, int rows, int cols, MapRect rect)
    {
        int l = Math.Max(0, FloorDiv(rect.X, Cell));
        // Uses the last pixel (X+W-1), so a rect ending exactly on a cell boundary does not mark
        // the next cell; a zero or negative width marks nothing.
        int r = Math.Min(cols - 1, FloorDiv(rect.X + rect.W - 1, Cell));
        int t = Math.Max(0, FloorDiv(rect.Y, Cell));
        int b = Math.Min(rows - 1, FloorDiv(rect.Y + rect.H - 1, Cell));
        for (int y = t; y <= b; y++)
            for (int x = l; x <= r; x++)
                mask[y, x] = true;
    }

    // Fills runs of at most k clear cells between two set cells, along rows
    // (horizontal) or along columns.
    private static bool[,] CloseGaps(bool[,] mask, int k, bool horizontal)
    {
        int rows = mask.GetLength(0), cols = mask.GetLength(1);
        var result = (bool[,])mask.Clone();
        int lines = horizontal ? rows : cols;
        int across = horizontal ? cols : rows;
        var busy = new List<int>(across);
        for (int i = 0; i < lines; i++)
        {
            busy.Clear();
            for (int j = 0; j < across; j++)
            {
                // Collects indices of set cells in order along the line.
                if (horizontal ? mask[i, j] : mask[j, i])
                    busy.Add(j);
            }
            for (int bi = 0; bi + 1 < busy.Count; bi++)
            {
                int a = busy[bi], b = busy[bi + 1];
                int gap = b - a;
                // Adjacent set cells (gap 1) need no fill; with k=2 a gap of 3, meaning two clear
                // cells, is the most filled.
                if (gap <= 1 || gap > k + 1) continue;
                for (int j = a + 1; j < b; j++)
                {
                    // Writes go only to the copy, so fills never seed more fills within one call.
                    if (horizontal) result[i, j] = true;
                    else result[j, i] = true;
                }
            }
        }
        return result;
    }

    /// <summary>Text rendering of a mask for diagnostics/tests.</summary>
    public static string ToGrid(bool[,] map)
    {
        int rows = map.GetLength(0), cols = map.GetLength(1);
        var sb = new System.Text.StringBuilder(rows * (cols + 1));
        for (int r = 0; r < rows; r++)
        {
            for (int c = 0; c < cols; c++) sb.Append(map[r, c] ? '#' : '.');
            sb.Append('\n');
        }
        return sb.ToString();
    }
}

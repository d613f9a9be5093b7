using System.Collections.Generic;

namespace QuateRen.Core;

/// <summary>One monitor as an immutable grid: origin in pixels, a square cell size, the
/// column and row counts, and a row-major map of cell values.</summary>
public sealed class ContentGrid
{
    /// <summary>
    /// Pixel coordinates of cell (0,0); cell indices count from here, so a monitor left of or above
    /// the primary can have a negative origin.
    /// </summary>
    public required int OriginX { get; init; }
    public required int OriginY { get; init; }
    /// <summary>
    /// Side of one square cell in pixels; CellCol, CellRow and the pixel converters all divide or
    /// multiply by it, so it must not be zero.
    /// </summary>
    public required int CellPx { get; init; }
    public required int Cols { get; init; }
    public required int Rows { get; init; }
    /// <summary>Row-major, length == Cols * Rows; 255 marks an unassigned cell.</summary>
    public required byte[] Cells { get; init; }

    /// <summary>
    /// Use before indexing Cells directly; At already does this check and returns 255 outside.
    /// </summary>
    public bool InBounds(int c, int r) => c >= 0 && r >= 0 && c < Cols && r < Rows;

    /// <summary>255 (empty sentinel) when out of bounds.</summary>
    public byte At(int c, int r) => InBounds(c, r) ? Cells[r * Cols + c] : (byte)255;

    /// <summary>Floor, not truncation - points left of or above the origin get negative
    /// cell indices.</summary>
    public int CellCol(int x) => (int)System.Math.Floor(((double)x - OriginX) / CellPx);
    /// <summary>
    /// With OriginY 100 and CellPx 40, y 99 gives row -1 and y 140 gives row 1.
    /// </summary>
    public int CellRow(int y) => (int)System.Math.Floor(((double)y - OriginY) / CellPx);

    /// <summary>
    /// Returns the left edge of the cell, not its centre; CellCol(PixelX(c)) gives back c.
    /// </summary>
    public int PixelX(int c) => OriginX + (c * CellPx);
    public int PixelY(int r) => OriginY + (r * CellPx);
}

/// <summary>Everything ReconcileGrid reads instead of calling any API itself.</summary>
public sealed class GridEnv
{
    public required IReadOnlyList<GridScreen> Screens { get; init; }
    public required GridForeground Foreground { get; init; }
    public required IReadOnlyList<GridOrb> Orbs { get; init; }
    public required System.DateTime UtcNow { get; init; }
    /// <summary>Our own process id.</summary>
    public long OwnPid { get; init; }
    public string? SaveFlag { get; init; }
    public string? ForgetFlag { get; init; }
    public string? ApplyFlag { get; init; }
    public string? ReleaseFlag { get; init; }
    public string? TidySaveFlag { get; init; }
    public string? FitFlag { get; init; }
    /// <summary>
    /// Keyed by a long id; the meaning of the two flags and the long is not fixed here.
    /// </summary>
    public IReadOnlyDictionary<long, (bool, bool, long)>? Watched { get; init; }
    /// <summary>Pixel size of an orb.</summary>
    public int ConfigOrbPx { get; init; }
    /// <summary>orb id -> preferred size.</summary>
    public IReadOnlyDictionary<string, int>? PreferredSizes { get; init; }
    /// <summary>The physical pointer in virtual-screen coordinates; null when unavailable.</summary>
    public (int X, int Y)? Cursor { get; init; }
    /// <summary>
    /// Null when there is no click to handle; Time allows comparing it with UtcNow.
    /// </summary>
    public (int Mon, int Button, int OrbPx, bool InsideModuleRect, long ProcessId, System.DateTime Time)? Click { get; init; }
    public bool AutomationEnabled { get; init; } = true;
    /// <summary>
    /// Both switches default to on, so an environment built without them behaves as enabled.
    /// </summary>
    public bool GridAutoFit { get; init; } = true;
    /// <summary>The monitor under the physical cursor, or -1.</summary>
    public int CursorMon { get; init; } = -1;
}

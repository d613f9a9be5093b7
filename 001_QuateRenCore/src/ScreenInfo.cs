namespace QuateRen.Core;

/// <summary>
/// A point-in-time snapshot of one display: its full bounds (coordinate space)
/// and its work area (the region left over once the shell has reserved edges
/// for the taskbar, docked toolbars, and the like).
/// </summary>
public readonly record struct ScreenInfo(
    double X, double Y, double W, double H,
    double WaX, double WaY, double WaW, double WaH,
    double Scaling)
{
    /// <summary>
    /// Builds a snapshot where the work area is the whole display. Used where
    /// there is no shell to query (tests, headless) and as a safe fallback.
    /// </summary>
    public static ScreenInfo Simple(double x, double y, double w, double h, double scaling = 1.0)
        => new(x, y, w, h, x, y, w, h, scaling);

    /// <summary>
    /// Right and Bottom are exclusive edges: X=0, W=1920 gives Right=1920, one past the last pixel
    /// column.
    /// </summary>
    public double Right => X + W;
    public double Bottom => Y + H;
    /// <summary>
    /// Work-area edges follow the same rule, so WaX=0, WaW=1920 gives WaRight=1920.
    /// </summary>
    public double WaRight => WaX + WaW;
    public double WaBottom => WaY + WaH;
    /// <summary>
    /// Centre is of the full bounds, not the work area: X=1920, W=2560 gives CenterX=3200.
    /// </summary>
    public double CenterX => X + W / 2.0;
    public double CenterY => Y + H / 2.0;
}

/// <summary>
/// The co-located-window placement decision: where the window landed, on which
/// screen, and whether it was moved.
/// </summary>
public readonly record struct PlacementResult(int X, int Y, int ScreenIndex, bool Moved);

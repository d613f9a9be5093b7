/*
 * Holds a rectangle type plus a set of same-named boolean grids that describe one desktop layout,
 * with its row and column counts and a desktop-mode flag.
 */
namespace QuateRen.Core;

/// <summary>Desktop icon and label area that article overlays should avoid when known or temporarily cover.</summary>
public readonly struct MapRect(int x, int y, int w, int h, bool foreground = false)
{
    public readonly int X = x;
    public readonly int Y = y;
    public readonly int W = w;
    public readonly int H = h;
    /// <summary>
    /// Defaults to false when the constructor argument is omitted.
    /// </summary>
    public readonly bool Foreground = foreground;
}

public sealed class ContentMaps
{
    public required int Rows { get; init; }
    public required int Cols { get; init; }
    public required bool[,] BusyRaw { get; init; }
    public required bool[,] BusyApp { get; init; }
    public required bool[,] AvoidKnown { get; init; }
    public required bool[,] AvoidRaw { get; init; }
    public required bool[,] Unknown { get; init; }
    public required bool DesktopMode { get; init; }
}

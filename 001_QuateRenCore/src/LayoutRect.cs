/*
 * Immutable rectangle with an id, holding a position and size and deriving its centre and far
 * edges.
 */
namespace QuateRen.Core;

/// <summary>Pure placement geometry.</summary>
public readonly record struct LayoutRect(string Id, double X, double Y, double W, double H)
{
    public double CenterX => X + W / 2;
    public double CenterY => Y + H / 2;
    public double Right => X + W;
    public double Bottom => Y + H;
}

/*
 * Saves and restores an orb's screen position as invariant-culture "x,y" text in a per-orb file,
 * read with up to three retries and written atomically.
 */
using System.Globalization;

namespace QuateRen.Core;

/// Per-orb position stored as "x,y" text, written atomically.
public static class PositionStore
{
  public static bool TryRead(string orbId, out int x, out int y)
  {
    x = y = 0;
    var txt = AtomicFile.TryReadAllText(CrystalPaths.Position(orbId), 3, 15);
    if (string.IsNullOrWhiteSpace(txt)) return false;
    // Only two comma-separated integers are accepted; " 10,20 " parses, while "10,20,30" or
    // "1.5,2" returns false.
    var parts = txt.Trim().Split(',');
    return parts.Length == 2
      && int.TryParse(parts[0].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out x)
      && int.TryParse(parts[1].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out y);
  }

  public static void Write(string orbId, int x, int y) =>
    AtomicFile.TryWriteAllText(CrystalPaths.Position(orbId), string.Create(CultureInfo.InvariantCulture, $"{x},{y}"));
}

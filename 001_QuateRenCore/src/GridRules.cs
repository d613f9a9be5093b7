using System.Collections.Generic;

namespace QuateRen.Core;

/// <summary>Rule set: case-insensitive formation, app and met lookups, plus raw extra
/// fields kept as uninterpreted strings.</summary>
public sealed class GridRules
{
    /// <summary>Formation name -> cast plus siting hints.</summary>
    public Dictionary<string, GridFormation> Formations { get; } = new(System.StringComparer.OrdinalIgnoreCase);
    /// <summary>exe basename -> Apps key.</summary>
    public Dictionary<string, string> Apps { get; } = new(System.StringComparer.OrdinalIgnoreCase);
    /// <summary>File extension -> Met key.</summary>
    public Dictionary<string, string> Met { get; } = new(System.StringComparer.OrdinalIgnoreCase);
    /// <summary>Other fields kept raw, keyed case-sensitively.</summary>
    public Dictionary<string, string> Extra { get; } = new(System.StringComparer.Ordinal);
}

/// <summary>One formation: its cast and per-orb placements.</summary>
public sealed class GridFormation
{
    /// <summary>
    /// Orb ids taking part in the formation; list order is kept as given.
    /// </summary>
    public required List<string> Cast { get; init; }
    /// <summary>
    /// Placement strings stay uninterpreted here, and the dictionary compares keys with the default
    /// comparer, unlike Size, which ignores case.
    /// </summary>
    public required Dictionary<string, string> Place { get; init; }
    /// <summary>orb id -> per-siting size override in pixels.</summary>
    public Dictionary<string, int> Size { get; init; } = new(System.StringComparer.OrdinalIgnoreCase);
}

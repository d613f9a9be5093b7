namespace QuateRen.Core;

/// <summary>The ordered command list ReconcileGrid assembles and ExecuteGridCommands runs.</summary>
public abstract record GridCommand
{
    /// <summary>Move an orb to a pixel position, optionally with a size and monitor.</summary>
    public sealed record Move(string OrbId, int X, int Y, int SizePx = 0, int Mon = -1) : GridCommand;
    /// <summary>Hide an orb.</summary>
    public sealed record Hide(string OrbId) : GridCommand;
    /// <summary>Show with no positioning change.</summary>
    public sealed record Show(string OrbId) : GridCommand;
    /// <summary>Return an orb to a pixel position, optionally with a size and monitor.</summary>
    public sealed record Return(string OrbId, int X, int Y, int SizePx = 0, int Mon = -1) : GridCommand;
    /// <summary>
    /// Free text carried in command order, so the log line sits between the commands it describes.
    /// </summary>
    public sealed record Log(string Line) : GridCommand;
    /// <summary>Workspace save intent only.</summary>
    public sealed record SaveRules : GridCommand;
    /// <summary>First-sighting record; MetKey is the lookup key the history is keyed by.</summary>
    public sealed record FirstSight(string MetKey, string Context) : GridCommand;
    /// <summary>
    /// Carries no data, so every SaveHand equals every other one and duplicates compare equal.
    /// </summary>
    public sealed record SaveHand : GridCommand;
    /// <summary>Move an orb out of the way to a pixel position, optionally with a size and monitor.</summary>
    public sealed record Dodge(string OrbId, int X, int Y, int SizePx = 0, int Mon = -1) : GridCommand;
}

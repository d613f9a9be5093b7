namespace QuateRen.Core;

/// <summary>
/// How a release directory's manifest ruled on its payload.
/// </summary>
public enum ReleaseVerdict
{
    /// <summary>
    /// NoManifest is 0, so the default verdict is never Verified.
    /// </summary>
    NoManifest,
    Unreadable,
    Mismatch,
    Verified
}

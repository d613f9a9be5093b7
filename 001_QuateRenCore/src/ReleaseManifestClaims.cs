namespace QuateRen.Core;

/// <summary>
/// The release-manifest claims and the app-exe payload row's row count plus a
/// SHA-256 of that payload row. Still not a signature or authenticity claim.
/// </summary>
public readonly record struct ReleaseManifestClaims(
    bool ShapeReadable,
    string SchemaToken,
    string Product,
    string Version,
    string AppExe,
    int AppExeRowCount,
    string AppExeRowSha256)
{
    /// <summary>
    /// Neutral form: payload/manifest shape unreadable. Never a package claim.
    /// </summary>
    public static ReleaseManifestClaims Invalid { get; } =
        new(ShapeReadable: false, SchemaToken: "", Product: "", Version: "", AppExe: "",
            AppExeRowCount: 0, AppExeRowSha256: "");
}

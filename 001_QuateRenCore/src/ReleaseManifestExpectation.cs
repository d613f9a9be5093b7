namespace QuateRen.Core;

/// <summary>
/// Caller-owned expectations for a candidate release manifest: the product, version and
/// app exe it must carry.
/// </summary>
public readonly record struct ReleaseManifestExpectation(
    string Product,
    string Version,
    string AppExe);

using System.Security.Cryptography;

namespace QuateRen.Core;

/// <summary>
/// What a single execution of the product proves about itself: which release produced it and
/// whether the bytes running are the bytes that release was shipped with.
/// </summary>
/// <remarks>
/// <para>`Verified` names exactly one thing — these are the bytes the local package manifest
/// expects. It is not publisher authentication.</para>
/// <para>"None" is a real answer. A developer build has no enclosing release manifest and is
/// not a release candidate.</para>
/// </remarks>
public sealed record ReleaseIdentity(
    string Version,
    string FullVersion,
    string Channel,
    string BuildId,
    string SourceRevision,
    string? ManifestSourceRevision,
    string ExePath,
    string InstallRoot,
    string RunningSha256,
    string? ExpectedSha256,
    string? ManifestPath,
    ReleaseVerdict Verdict)
{
    /// <summary>
    /// The text shown for the verdict.
    /// </summary>
    public string VerdictText => Verdict switch
    {
        ReleaseVerdict.Verified => "PACKAGE MATCH — running bytes and the local package manifest agree (not publisher authentication)",
        ReleaseVerdict.Mismatch => "PACKAGE MISMATCH — running bytes, source revision, or local package metadata do not agree",
        ReleaseVerdict.NoManifest => "no release manifest — developer build, not a candidate",
        _ => "unreadable release manifest",
    };
}

using System;
using System.Globalization;

namespace QuateRen.Core;

/// <summary>
/// The pure brain of the self-update check: version comparison and status
/// derivation. No I/O, no HTTP, no OS calls — every case is testable.
/// </summary>
public static class UpdateDecision
{
    /// <summary>
    /// The one host a download link may point at. A feed response can name
    /// anything as its download target, so the trust decision lives here —
    /// in the brain — where it has no I/O or OS dependency and every forged
    /// link the API could serve is a testable case.
    /// </summary>
    public const string DownloadHost = "synoza.com";

    /// <summary>
    /// Parses a version into a three-part version plus a prerelease flag.
    /// Accepted shape: major[.minor[.patch]], with an optional leading v,
    /// an optional -prerelease suffix and optional +build metadata.
    /// Prerelease identifiers sort below their release (semver). Anything
    /// unparseable, including UNVERSIONED, returns false.
    /// </summary>
    public static bool TryParseSemver(string text, out Version version, out bool prerelease)
    {
        // Outputs are set before any early return, so every failed parse leaves 0.0.0 and no
        // prerelease flag.
        version = new Version(0, 0, 0);
        prerelease = false;

        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        var rest = text.Trim();
        if (string.Equals(rest, "UNVERSIONED", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // One optional leading v: a real one precedes the digits, so strip it
        // only when a digit follows. "vv1.2" keeps its second v and fails the
        // parse; "v.5" keeps its dot and fails too.
        if (rest.Length > 1
            && (rest[0] is 'v' or 'V')
            && char.IsAsciiDigit(rest[1]))
        {
            rest = rest[1..];
        }

        // Build metadata never affects comparison.
        var plus = rest.IndexOf('+');
        if (plus >= 0)
        {
            rest = rest[..plus];
        }

        // Only the presence of a prerelease is kept; its identifiers are dropped, so "1.2.0-alpha"
        // and "1.2.0-beta" compare equal.
        var dash = rest.IndexOf('-');
        if (dash >= 0)
        {
            prerelease = true;
            rest = rest[..dash];
        }

        if (rest.Length == 0)
        {
            return false;
        }

        if (Version.TryParse(rest, out var parsed))
        {
            version = new Version(parsed.Major, parsed.Minor, Math.Max(0, parsed.Build));
            return true;
        }

        // A bare major number such as `v1` is accepted as 1.0.0.
        if (int.TryParse(rest, NumberStyles.None, CultureInfo.InvariantCulture, out var major))
        {
            version = new Version(major, 0, 0);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Compares two version strings per semver precedence: numeric major.minor.patch,
    /// and on equal numbers a release outranks its prerelease. An unparseable
    /// side loses to a parseable one. Returns negative / zero / positive.
    /// </summary>
    public static int CompareVersions(string a, string b)
    {
        var aOk = TryParseSemver(a, out var aVersion, out var aPre);
        var bOk = TryParseSemver(b, out var bVersion, out var bPre);

        // Two unparseable sides rank as equal rather than either winning.
        if (!aOk && !bOk)
        {
            return 0;
        }
        if (!aOk)
        {
            return -1;
        }
        if (!bOk)
        {
            return 1;
        }

        var numeric = aVersion.CompareTo(bVersion);
        if (numeric != 0)
        {
            return numeric;
        }

        if (aPre == bPre)
        {
            return 0;
        }

        // Equal numbers: the release wins; its prerelease sorts below it.
        return aPre ? -1 : 1;
    }

    /// <summary>
    /// Derives the banner status from the current version and the latest probe.
    /// Null probe means the check hasn't run; an unreached probe deliberately
    /// carries no reason so upstream detail can't leak into the banner.
    /// </summary>
    public static (UpdateStatus Status, string Detail, string? Link) Evaluate(
        string current, UpdateProbe? probe)
    {
        if (probe is null)
        {
            return (UpdateStatus.Unknown, "Not checked yet", null);
        }

        var status = probe.Value;

        if (!status.Reached)
        {
            return (UpdateStatus.Unreachable, "Couldn't reach synoza.com", null);
        }

        // An unstamped build is reported as Unknown here, because CompareVersions would rank it
        // below any real release and wrongly offer an update.
        if (!TryParseSemver(current, out _, out _))
        {
            return (UpdateStatus.Unknown, "This build carries no version stamp", null);
        }

        if (!TryParseSemver(status.LatestVersion, out _, out _))
        {
            return (UpdateStatus.Unknown, "The site didn't report a version", null);
        }

        // Using >= 0 means a local build newer than the site's is also shown as up to date.
        if (CompareVersions(current, status.LatestVersion) >= 0)
        {
            return (UpdateStatus.UpToDate, $"Up to date — {Display(current)}", null);
        }

        // An untrusted link is dropped but the update is still announced, just without a link.
        var link = IsTrustedDownloadUrl(status.DownloadUrl) ? status.DownloadUrl : null;
        return (UpdateStatus.UpdateAvailable, $"{Display(status.LatestVersion)} is available", link);
    }

    /// <summary>
    /// True only for an https link to the project's own page: no userinfo, the
    /// default port, a real DNS name, and that name exactly the download host
    /// (case-insensitive). A lookalike suffix host, a page on another host, an
    /// http:// downgrade, and a link smuggled past a trusted-host prefix all fail.
    /// </summary>
    public static bool IsTrustedDownloadUrl(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        // Any '@' in the text is refused before the URI is ever parsed.
        if (text.Contains('@'))
        {
            return false;
        }

        // Trimming happens only after the '@' check, so surrounding spaces cannot hide anything
        // from it.
        if (!Uri.TryCreate(text.Trim(), UriKind.Absolute, out var uri))
        {
            return false;
        }

        if (!string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.Ordinal))
        {
            return false;
        }

        // Any authority userinfo is foreign — "https://user@host/" included.
        if (uri.UserInfo.Length > 0)
        {
            return false;
        }

        // An explicit ":443" on https still counts as the default port and passes.
        if (!uri.IsDefaultPort)
        {
            return false;
        }

        // DNS style only: IP literals and mapped addresses carry no registered
        // name, so they can never be this host's download page.
        if (uri.HostNameType != UriHostNameType.Dns)
        {
            return false;
        }

        // Host and IdnHost are both compared. A Unicode name whose IdnHost is its punycode form
        // cannot equal the ASCII host in both.
        return string.Equals(uri.Host, DownloadHost, StringComparison.OrdinalIgnoreCase)
            && string.Equals(uri.IdnHost, DownloadHost, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Strips one optional leading v for display: v1.2.107 → 1.2.107.</summary>
    private static string Display(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }

        var rest = text.Trim();
        return rest.Length > 1 && (rest[0] is 'v' or 'V') && char.IsAsciiDigit(rest[1])
            ? rest[1..]
            : rest;
    }
}

/// <summary>The outcome of the self-update check shown in the banner.</summary>
public enum UpdateStatus
{
    /// <summary>
    /// Unknown is 0 and so is the default value of the enum.
    /// </summary>
    Unknown,
    UpToDate,
    UpdateAvailable,
    Unreachable
}

/// <summary>What the latest release check saw; Reached is false when the site could not be read.</summary>
public readonly record struct UpdateProbe(bool Reached, string LatestVersion, string? DownloadUrl);

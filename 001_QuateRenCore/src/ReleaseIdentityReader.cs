/*
 * Builds the running program's release identity from the sibling release.manifest.json, the
 * SHA-256 of the running executable and the compiled version values, and settles a verdict. Read
 * parses the manifest loosely for display fields, then ReadManifestClaims checks its exact shape.
 * Judge compares those claims with the running hash, the source revision and the expected product,
 * version and exe name. A missing manifest stays NoManifest, while a present one starts as
 * Unreadable and only Judge can move it to Mismatch or Verified.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace QuateRen.Core;

/// <summary>
/// Reads release.manifest.json + hashes the running exe. No ^3 tail — identity must never
/// depend on the data streams it cannot trust.
///
/// Stamping rule (ST-S02-003, canonical): a missing SIBLING manifest is NoManifest
/// (uninstrumented pump poll mode, tolerated). A PRESENT manifest that fails to read or parse is
/// Unreadable — a damaged manifest must never be confused with an instrumented one.
/// </summary>
public static class ReleaseIdentityReader
{
  /// <summary>
  /// For Judge to return Verified, the manifest's product and appExe claims must equal these values
  /// and its version must equal the compiled version, compared ordinally.
  /// </summary>
  public const string ExpectedManifestProduct = "QuateRen Orbs";
  public const string ExpectedManifestAppExe = "QuateRenOrbs.exe";

  /// <summary>
  /// Read runs on first access, and later calls return the stored identity, so a manifest changed
  /// while the program runs is not picked up.
  /// </summary>
  public static ReleaseIdentity Current => _cached ??= Read();
  private static ReleaseIdentity? _cached;

  private static ReleaseIdentity Read()
  {
    var exe = ProcessPath();
    var baseDir = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
    var manifestPath = Path.Combine(AppContext.BaseDirectory, "release.manifest.json");

    // These defaults remain when the manifest is absent or fails to parse, and the empty expected
    // and revision strings then fail Judge's hex checks.
    var channel = "unknown"; var buildId = ""; var expected = ""; var revision = "";
    ReleaseManifestClaims claims = ReleaseManifestClaims.Invalid;
    var verdict = ReleaseVerdict.NoManifest;
    // Only an existing file moves the verdict off NoManifest; an IO, access or JSON failure after
    // this point leaves it Unreadable and is recorded through FaultWriter.
    if (File.Exists(manifestPath))
    {
      verdict = ReleaseVerdict.Unreadable;     // present-but-unreadable is damage, never "no manifest"
      try
      {
        using var doc = JsonDocument.Parse(File.ReadAllText(manifestPath));
        var root = doc.RootElement;
        if (root.ValueKind != JsonValueKind.Object)
          throw new JsonException("release manifest root must be an object");
        channel = Str(root, "channel") ?? "unknown";
        buildId = Str(root, "buildId") ?? "";
        expected = Str(root, "appExeSha256") ?? "";
        revision = Str(root, "sourceRevision") ?? "";
        claims = ReadManifestClaims(root);
      }
      catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException)
      { FaultWriter.Write("release.manifest", e); }
    }

    var runningRevision = QuateRenVersion.SourceRevision;
    // The exe is hashed even when there is no manifest, so the identity still reports the running
    // hash, or a placeholder when the file cannot be read.
    var runningHash = Sha256OfFile(exe);
    verdict = Judge(verdict, expected, runningHash, revision, runningRevision, claims, new(
      ExpectedManifestProduct, QuateRenVersion.Current, ExpectedManifestAppExe));
    return new ReleaseIdentity(QuateRenVersion.Current, QuateRenVersion.Full, channel,
      buildId, QuateRenVersion.SourceRevision, revision, exe, baseDir, runningHash, expected,
      File.Exists(manifestPath) ? manifestPath : "(none)", verdict);
  }

  // Factored verdict decision so the integration fixture and ProductReadiness can pin it
  // without constructing a full ReleaseIdentity (which stamps the *current system* anyway).
  public static ReleaseVerdict Judge(ReleaseVerdict start, string expected, string running,
    string manifestRevision, string runningRevision, ReleaseManifestClaims claims,
    ReleaseManifestExpectation expectation)
  {
    // NoManifest passes through untouched; only a present manifest, which Read starts as
    // Unreadable, is judged further.
    if (start != ReleaseVerdict.Unreadable) return start;
    // Placeholders such as "(no file)" or "(unreadable)" from Sha256OfFile fail here, which keeps
    // the verdict Unreadable rather than Mismatch.
    if (!IsHex(expected, 64) || !IsHex(running, 64)) return ReleaseVerdict.Unreadable;
    if (!IsHex(manifestRevision, 40) || !IsHex(runningRevision, 40)) return ReleaseVerdict.Unreadable;
    // The schema is compared as raw JSON text, so 1 passes but 1.0 or 1e0 does not.
    if (!claims.ShapeReadable || !string.Equals(claims.SchemaToken, "1", StringComparison.Ordinal))
      return ReleaseVerdict.Unreadable;

    // This checks the claimed product, version and exe name against the expectation, and requires
    // the exe's files row to carry the same hash as appExeSha256.
    var rowBinding =
      string.Equals(claims.Product, expectation.Product, StringComparison.Ordinal) &&
      string.Equals(claims.Version, expectation.Version, StringComparison.Ordinal) &&
      string.Equals(claims.AppExe, expectation.AppExe, StringComparison.Ordinal) &&
      claims.AppExeRowCount == 1 && IsHex(claims.AppExeRowSha256!, 64) &&
      string.Equals(claims.AppExeRowSha256, expected, StringComparison.OrdinalIgnoreCase);
    // Convert.ToHexString yields uppercase, so a case-insensitive comparison lets a lowercase
    // manifest hash match; any difference in hash, revision or row binding gives Mismatch rather
    // than Unreadable.
    if (!(string.Equals(running, expected, StringComparison.OrdinalIgnoreCase) &&
      string.Equals(runningRevision, manifestRevision, StringComparison.OrdinalIgnoreCase) && rowBinding))
      return ReleaseVerdict.Mismatch;
    return ReleaseVerdict.Verified;
  }

  // Exact manifest object shape. Missing/null/extra/malformed claims are invalid instead of
  // being normalized into a valid-looking hash string. Numeric schema retains raw JSON text;
  // fractional, exponent and Int32-decimal forms are therefore rejected by shape alone.
  private static readonly string[] ManifestPropertyNames =
  ["schema", "product", "version", "channel", "buildId", "builtUtc", "sourceRevision",
    "appExe", "appExeSha256", "bridgeManifest", "files"];
  private static readonly string[] ManifestFilePropertyNames = ["path", "sha256", "bytes"];
  private static readonly string[] CommercialManifestPropertyNames =
  [.. ManifestPropertyNames, "licenseAudience", "publisherStatus", "expectedSignerCertificateSha256"];
  /// <summary>
  /// Returns Invalid unless every expected property is present once, with the right JSON kind and
  /// format; the first failing test in the chain short-circuits the rest.
  /// </summary>
  public static ReleaseManifestClaims ReadManifestClaims(JsonElement root)
  {
    if (root.ValueKind != JsonValueKind.Object || !TryString(root, "channel", out var channel))
      return ReleaseManifestClaims.Invalid;
    // A release channel requires the commercial property set; an unsigned publisher must have an
    // empty signer hash, and a signed one a 64-character hex hash.
    var commercial = channel == "release";
    if (!HasExactProperties(root, commercial ? CommercialManifestPropertyNames : ManifestPropertyNames) ||
      (commercial && (!TryString(root, "licenseAudience", out var audience) || audience != "commercial" ||
        !TryString(root, "publisherStatus", out var publisherStatus) ||
        (publisherStatus != "signed" && publisherStatus != "unsigned") ||
        !TryString(root, "expectedSignerCertificateSha256", out var expectedSigner) ||
        (publisherStatus == "unsigned" ? expectedSigner.Length != 0 : !IsHex(expectedSigner, 64)))) ||
      !root.TryGetProperty("schema", out var schemaElement) || schemaElement.ValueKind != JsonValueKind.Number ||
      !TryString(root, "product", out var product) || !TryString(root, "version", out var version) ||
      !TryString(root, "channel", out channel) || !TryString(root, "buildId", out var buildId) ||
      !TryString(root, "builtUtc", out var builtUtc) || !TryString(root, "sourceRevision", out var revision) ||
      !TryString(root, "appExe", out var appExe) || !TryString(root, "appExeSha256", out var appHash) ||
      !TryString(root, "bridgeManifest", out var bridgeHash) ||
      !root.TryGetProperty("files", out var files) || files.ValueKind != JsonValueKind.Array || files.GetArrayLength() == 0 ||
      (channel != "prelaunch" && channel != "release") || !IsHex(revision, 40) || !IsHex(appHash, 64) ||
      !IsHex(bridgeHash, 64) ||
      !DateTimeOffset.TryParseExact(builtUtc, "o", CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out _) ||
      !BuildIdMatches(buildId, version, revision))
      return ReleaseManifestClaims.Invalid;
    // Matching is case-insensitive, so two paths that differ only in case count as duplicates and
    // invalidate the manifest; this also keeps appRows at zero or one.
    var names = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
    int appRows = 0; string appRowHash = "";
    foreach (var file in files.EnumerateArray())
    {
      // Each row must be a bare file name with no slash or backslash, a 64-character hex hash and
      // a non-negative Int64 byte count.
      if (file.ValueKind != JsonValueKind.Object || !HasExactProperties(file, ManifestFilePropertyNames) ||
        !TryString(file, "path", out var path) || string.IsNullOrWhiteSpace(path) ||
        path.IndexOf('/') >= 0 || path.IndexOf('\\') >= 0 ||
        !TryString(file, "sha256", out var hash) || !IsHex(hash, 64) ||
        !file.TryGetProperty("bytes", out var bytes) || bytes.ValueKind != JsonValueKind.Number ||
        !bytes.TryGetInt64(out var size) || size < 0 || !names.Add(path))
        return ReleaseManifestClaims.Invalid;
      if (string.Equals(path, appExe, StringComparison.OrdinalIgnoreCase)) { appRows++; appRowHash = hash; }
    }
    // The shape is marked readable here, and the exe row count and hash are left for Judge to
    // check. A manifest that otherwise passes but has no exe row yields Mismatch, not Invalid.
    return new(true, schemaElement.GetRawText(), product, version, appExe, appRows, appRowHash);
  }
  /// <summary>
  /// Succeeds only when each listed name appears once and no other name appears; matching is
  /// ordinal, so a difference in casing fails.
  /// </summary>
  private static bool HasExactProperties(JsonElement element, string[] expectedNames)
  {
    if (element.ValueKind != JsonValueKind.Object) return false;
    var seen = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
    foreach (var property in element.EnumerateObject())
    {
      bool expected = false;
      foreach (var name in expectedNames) if (string.Equals(property.Name, name, StringComparison.Ordinal)) { expected = true; break; }
      if (!expected || !seen.Add(property.Name)) return false;
    }
    return seen.Count == expectedNames.Length;
  }
  /// <summary>
  /// For version 0.2.0 and a revision starting 3f9c01a, the build id must be "0.2.0+3f9c01a."
  /// followed by exactly 14 ASCII digits.
  /// </summary>
  private static bool BuildIdMatches(string buildId, string version, string sourceRevision)
  {
    if (sourceRevision.Length < 7) return false;
    var prefix = $"{version}+{sourceRevision[..7]}.";
    if (!buildId.StartsWith(prefix, StringComparison.Ordinal)) return false;
    var stamp = buildId[prefix.Length..];
    if (stamp.Length != 14) return false;
    foreach (char value in stamp) if (!char.IsAsciiDigit(value)) return false;
    return true;
  }

  private static bool IsHex(string? value, int length)
  {
    if (value is null || value.Length != length) return false;
    foreach (char c in value) if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F'))) return false;
    return true;
  }

  private static string ProcessPath()
  {
    try { return Environment.ProcessPath ?? "(unknown)"; }
    catch (Exception e) when (e is InvalidOperationException or NotSupportedException) { return "(unknown)"; }
  }

  // Shared-read open so our own reader never blocks or is blocked by the updater.
  private static string Sha256OfFile(string path)
  {
    try
    {
      if (!File.Exists(path)) return "(no file)";
      using FileStream fs = new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
      return Convert.ToHexString(SHA256.HashData(fs));
    }
    catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return "(unreadable)"; }
  }

  /// <summary>
  /// Lenient lookup for display fields: a missing or non-string value gives null, so Read can fall
  /// back to its defaults.
  /// </summary>
  private static string? Str(JsonElement o, string name) =>
    o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

  /// <summary>
  /// Strict lookup for validation: returns false unless the property exists and is a JSON string,
  /// and leaves value empty on failure.
  /// </summary>
  private static bool TryString(JsonElement o, string name, out string value)
  {
    value = "";
    if (!o.TryGetProperty(name, out var v) || v.ValueKind != JsonValueKind.String) return false;
    value = v.GetString() ?? "";
    return true;
  }

  // Convenience one-liner for logs/HUD: "0.2.0 (prelaunch) 3f9c01ab2c44... — VERIFIED".
  public static string OneLine(ReleaseIdentity id) =>
    string.Create(CultureInfo.InvariantCulture,
      $"{id.FullVersion} ({id.Channel}) {id.RunningSha256[..Math.Min(12, id.RunningSha256.Length)]} — {id.VerdictText}");
}

/*
 * Reads and writes the fan controller's commands.json, translating between a fan spec per named
 * fan and one of four modes per zone. ZoneNames turns a mapping document into display names,
 * ModesFromCommands and BuildPayload convert between saved specs and modes, and WriteCommands
 * merges a new payload into the existing file while keeping unrelated properties.
 * FanIdentifyCommands sets one fan to 100 for a while and keeps its prior spec in a marker
 * property, so readers can see through the temporary value and Restore can undo it.
 * FanControlReadiness checks a status file, and every outcome it produces has CanChangeModes
 * false.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;

namespace QuateRen.Core;

/// <summary>
/// Translates between per-zone fan modes and the controller's saved fan commands.
/// </summary>
public static class FanCommands
{
    /// <summary>
    /// Zone order sets the key order of every per-zone dictionary built here and the order in which
    /// zones are visited.
    /// </summary>
    public static readonly string[] Zones = ["cpu", "gpu", "chassis"];
    public static readonly string[] Modes = ["auto", "smart", "aggressive", "full"];

    /// <summary>
    /// Expects a shape like {"mapping":{"cpu":[{"identifier":"…"}]}}. An identifier ending in
    /// "/control/N" becomes "Fan #N+1", or "GPU Fan N+1" when it starts with NVApiWrapper. Any
    /// other identifier is used as it is. Malformed JSON is swallowed, so the zones keep whatever
    /// was collected before the failure.
    /// </summary>
    public static Dictionary<string, List<string>> ZoneNames(string mappingJson)
    {
        // Zone keys are matched case-insensitively, but the names collected in each list keep
        // their own case.
        var names = Zones.ToDictionary(z => z, _ => new List<string>(), StringComparer.OrdinalIgnoreCase);
        try
        {
            if (!string.IsNullOrWhiteSpace(mappingJson)
                && JsonNode.Parse(mappingJson) is JsonObject root
                && root["mapping"] is JsonObject mapping)
            {
                foreach (string zone in Zones)
                {
                    if (mapping[zone] is not JsonArray entries) continue;
                    foreach (JsonNode? entry in entries)
                    {
                        string identifier = (entry as JsonObject)?["identifier"]?.GetValue<string>() ?? "";
                        if (identifier.Length == 0) continue;
                        string name;
                        int marker = identifier.LastIndexOf("/control/", StringComparison.Ordinal);
                        // The text after the last "/control/" is trimmed and parsed, so
                        // "…/control/ 2" gives index 2 and the name "Fan #3". A suffix that does
                        // not parse falls back to the raw identifier.
                        if (marker >= 0 && int.TryParse(identifier.Substring(marker + "/control/".Length).Trim(), out int index))
                            name = identifier.StartsWith("NVApiWrapper", StringComparison.Ordinal)
                                ? $"GPU Fan {index + 1}"
                                : $"Fan #{index + 1}";
                        else
                            name = identifier;
                        if (name.Length > 0)
                            names[zone].Add(name);
                    }
                }
            }
        }
        catch (JsonException)
        {
        }
        // When no GPU entries were found, including when parsing failed, two default GPU names are
        // used so the GPU zone still has fans to read and write.
        if (names["gpu"].Count == 0)
            names["gpu"] = ["GPU Fan 1", "GPU Fan 2"];
        return names;
    }

    /// <summary>
    /// Every zone starts at "auto" and keeps it when the document is empty, has no "fans" object,
    /// the zone has no names, or the spec text is not recognized.
    /// </summary>
    public static Dictionary<string, string> ModesFromCommands(
        string commandsJson,
        IReadOnlyDictionary<string, List<string>> zoneNames)
    {
        var modes = Zones.ToDictionary(z => z, _ => "auto", StringComparer.OrdinalIgnoreCase);
        try
        {
            if (string.IsNullOrWhiteSpace(commandsJson)
                || JsonNode.Parse(commandsJson) is not JsonObject root
                || root["fans"] is not JsonObject fans)
                return modes;

            foreach (string zone in Zones)
            {
                foreach (string name in zoneNames.TryGetValue(zone, out var list) ? list : new List<string>())
                {
                    // If an identify marker is active for this fan, its prior spec is returned, so
                    // the temporary 100 is not read back as "full".
                    JsonNode? spec = FanIdentifyCommands.OrdinarySpec(root, name, fans[name]);
                    if (spec == null) continue;
                    // Numbers are printed with the invariant culture, so a stored 100 or 100.0
                    // becomes "100" and -1 becomes "-1". Other JSON kinds become "" and match no
                    // mode.
                    string text = spec.GetValueKind() switch
                    {
                        JsonValueKind.String => spec.GetValue<string>(),
                        JsonValueKind.Number => spec.GetValue<double>().ToString(CultureInfo.InvariantCulture),
                        _ => ""
                    };
                    text = text.Trim().ToLowerInvariant();
                    if (text == "-1") modes[zone] = "auto";
                    else if (text == "100") modes[zone] = "full";
                    else if (text == zone + "-aggr") modes[zone] = "aggressive";
                    else if (text == zone) modes[zone] = "smart";
                    // Only the first fan in the zone that has a spec decides the mode. Later fans
                    // are ignored even when the first spec was not recognized.
                    break;
                }
            }
        }
        catch (JsonException)
        {
        }
        return modes;
    }

    /// <summary>
    /// Reverses ModesFromCommands. For example, cpu=aggressive writes "cpu-aggr" to every CPU fan
    /// name, "smart" writes the bare zone name, and "full" writes 100. A missing or unknown mode,
    /// which is matched case-sensitively here, writes -1.
    /// </summary>
    public static string BuildPayload(
        IReadOnlyDictionary<string, string> modes,
        IReadOnlyDictionary<string, List<string>> zoneNames)
    {
        var fans = new JsonObject();
        foreach (string zone in Zones)
        {
            string mode = modes.TryGetValue(zone, out var selected) ? selected : "auto";
            JsonNode spec = mode switch
            {
                "full" => JsonValue.Create(100),
                "smart" => JsonValue.Create(zone)!,
                "aggressive" => JsonValue.Create(zone + "-aggr")!,
                _ => JsonValue.Create(-1)
            };
            // Each fan gets its own clone, because a JsonNode can only have one parent in
            // System.Text.Json.
            foreach (string name in zoneNames.TryGetValue(zone, out var names) ? names : new List<string>())
                fans[name] = spec.DeepClone();
        }
        // Ramp-up is 18 when any zone is aggressive and 10 otherwise, and ramp-down is always 5.
        int rampUp = Zones.Any(z => modes.TryGetValue(z, out var chosen) && chosen == "aggressive") ? 18 : 10;
        return new JsonObject
        {
            ["rampUp"] = rampUp,
            ["rampDown"] = 5,
            ["fans"] = fans
        }.ToJsonString();
    }

    /// <summary>
    /// Reports the outcome as a tuple instead of throwing for I/O, access, state and JSON errors.
    /// Other exception types still escape to the caller.
    /// </summary>
    public static (bool ok, string message) WriteCommands(
        string pfcDir,
        IReadOnlyDictionary<string, string> modes,
        IReadOnlyDictionary<string, List<string>> zoneNames,
        NativeFanControlProtocol.Authority? nativeAuthority = null,
        string? changedZone = null)
    {
        static string Get(IReadOnlyDictionary<string, string> map, string zone)
            => map.TryGetValue(zone, out var mode) ? mode : "auto";

        try
        {
            FanControlPolicy.RequireNewAuthority();
            if (!Directory.Exists(pfcDir))
                throw new DirectoryNotFoundException("controller folder missing: " + pfcDir);
            string path = Path.Combine(pfcDir, "commands.json");
            // A missing file counts as an empty settings object. An existing file must parse to an
            // object, or the write stops before anything is saved.
            string? original = File.Exists(path) ? File.ReadAllText(path) : null;
            JsonObject root = original != null
                ? JsonNode.Parse(original) as JsonObject
                    ?? throw new InvalidOperationException("Current fan settings could not be read.")
                : new JsonObject();
            // Rebuilding the payload through its JSON string gives a mutable object whose nodes
            // can be read and cloned below.
            JsonObject payload = JsonNode.Parse(BuildPayload(modes, zoneNames))!.AsObject();

            // A "fans" value that exists but is not an object stops the write, rather than being
            // replaced and losing its contents.
            if (root["fans"] is { } existing and not JsonObject)
                throw new InvalidOperationException("Current fan settings could not be read. Nothing was changed.");
            JsonObject fans = root["fans"] as JsonObject ?? new JsonObject();

            // An identify marker for any fan being written is dropped, because the new spec
            // replaces the temporary 100 and the saved prior would be out of date.
            FanIdentifyCommands.RevokeForTargets(root, payload["fans"]!.AsObject().Select(s => s.Key));
            // Benchmark revocation is limited to the changed zone's fans when that zone is known.
            // Otherwise it covers every fan in the payload.
            IEnumerable<string> targets = changedZone != null && zoneNames.TryGetValue(changedZone, out var changed)
                ? changed
                : payload["fans"]!.AsObject().Select(s => s.Key);
            BenchmarkFanCommands.Revoke(root, targets);

            // Only the fans in the payload are overwritten. Other entries already in the file stay
            // as they are.
            foreach (var pair in payload["fans"]!.AsObject())
                fans[pair.Key] = pair.Value?.DeepClone();
            if (root["fans"] == null)
                root["fans"] = fans;
            root["rampUp"] = payload["rampUp"]!.DeepClone();
            root["rampDown"] = payload["rampDown"]!.DeepClone();

            string json = root.ToJsonString();
            // The save receives the original text along with the new JSON. The JSON is stamped
            // first only when a native authority is given.
            FanAssignments.Save(path, original,
                nativeAuthority == null ? json : NativeFanControlProtocol.Stamp(json, nativeAuthority));
            // The timestamp in the message uses local time.
            return (true, string.Create(CultureInfo.InvariantCulture,
                $"Settings saved: {Get(modes, "cpu")} / {Get(modes, "gpu")} / {Get(modes, "chassis")} at {DateTime.Now:HH:mm:ss}"));
        }
        catch (Exception ex) when (ex is IOException
            or UnauthorizedAccessException
            or InvalidOperationException
            or JsonException)
        {
            return (false, "Write failed: " + ex.Message);
        }
    }
}

public static class FanControlPolicy
{
    public const bool AllowNewAuthority = true;
    public const string MonitoringMessage = "Fan controls require supported hardware and a configured controller on this computer.";

    public static void RequireNewAuthority()
    {
    }

    /// <summary>
    /// Returns true only when next is exactly current with the identify marker removed and the
    /// marked fan changed from 100 to -1. The marker must match this machine, the machine value
    /// must be 64 characters, the token must be a GUID in "N" format, and the fan name must not
    /// contain "pump" or "gpu".
    /// </summary>
    public static bool IsAutomaticRecovery(string current, string next, string machine)
    {
        try
        {
            var root = JsonNode.Parse(current) as JsonObject;
            var after = JsonNode.Parse(next) as JsonObject;
            var identify = root?[FanIdentifyCommands.Property] as JsonObject;
            if (identify == null || after == null
                || identify["machine"]?.GetValue<string>() != machine
                || machine.Length != 64
                || !Guid.TryParseExact(identify["token"]?.GetValue<string>(), "N", out _)
                || identify["sourceName"]?.GetValue<string>() is not { Length: > 0 } sourceName
                || sourceName.Contains("pump", StringComparison.OrdinalIgnoreCase)
                || sourceName.Contains("gpu", StringComparison.OrdinalIgnoreCase)
                || root!["fans"]?[sourceName] is not JsonValue before
                || !before.TryGetValue<double>(out double beforeValue) || beforeValue != 100
                || after["fans"]?[sourceName] is not JsonValue restored
                || !restored.TryGetValue<double>(out double restoredValue) || restoredValue != -1
                || after[FanIdentifyCommands.Property] != null)
                return false;
            // The expected result is built from current, so any other difference in next, even an
            // unrelated property, makes the comparison fail.
            var expected = (JsonObject)root.DeepClone();
            expected["fans"]![sourceName] = -1;
            expected.Remove(FanIdentifyCommands.Property);
            return JsonNode.DeepEquals(expected, after);
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or ArgumentException)
        {
            // Parse errors and values of the wrong type count as "not a recovery" instead of being
            // raised.
            return false;
        }
    }

}

/// <summary>
/// Result of the readiness check, holding whether mode changes are allowed and the message to show.
/// </summary>
public readonly record struct FanControlReadinessResult(
    bool CanChangeModes,
    string Message);

public static class FanControlReadiness
{
    public const string FileName = "fan-control-status.json";
    public const string VerificationRequired = "Fan changes are disabled until the controller is verified.";

    /// <summary>
    /// A missing folder, a missing status file, a file over 64 KiB, or a read error each block
    /// changes before any parsing happens.
    /// </summary>
    public static FanControlReadinessResult Read(string directory)
    {
        try
        {
            if (!Directory.Exists(directory)) return Blocked("Fan controls are not installed on this computer.");
            string path = Path.Combine(directory, FileName);
            if (!File.Exists(path)) return Blocked(VerificationRequired);
            if (new FileInfo(path).Length > 64 * 1024)
                return Blocked("Fan changes are disabled because controller status could not be read.");
            return Evaluate(File.ReadAllText(path), DateTimeOffset.UtcNow);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Blocked("Fan changes are disabled because controller status could not be read.");
        }
    }

    /// <summary>
    /// The checks run in a fixed order: protocol version 1, then the controller id, then a parsable
    /// timestamp, then freshness, then health. The first check that fails decides the message.
    /// </summary>
    public static FanControlReadinessResult Evaluate(string json, DateTimeOffset now)
    {
        if (string.IsNullOrWhiteSpace(json)) return Blocked(VerificationRequired);
        try
        {
            using var document = System.Text.Json.JsonDocument.Parse(json);
            var root = document.RootElement;
            if (root.ValueKind != System.Text.Json.JsonValueKind.Object
                || !root.TryGetProperty("protocolVersion", out var protocol)
                || !protocol.TryGetInt32(out var version)
                || version != 1
                || !root.TryGetProperty("controllerId", out var controller)
                || controller.ValueKind != System.Text.Json.JsonValueKind.String
                || controller.GetString() != "PersonalFanController")
                return Blocked("Fan changes are disabled because this controller status is not supported.");
            // A timestamp with no offset is taken as UTC.
            if (!root.TryGetProperty("timestampUtc", out var generated)
                || generated.ValueKind != System.Text.Json.JsonValueKind.String
                || !DateTimeOffset.TryParse(
                    generated.GetString(),
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal,
                    out var timestamp))
                return Blocked("Fan changes are disabled because controller status could not be read.");
            // The age is negative for a future timestamp. That is accepted up to
            // MaximumFutureSkew, and anything older than RuntimeFreshnessLimit counts as not
            // responding.
            var age = now - timestamp;
            if (age > SensorSnapshotTiming.RuntimeFreshnessLimit
                || age < -SensorSnapshotTiming.MaximumFutureSkew)
                return Blocked("Fan changes are disabled because the controller is not responding.");
            if (!root.TryGetProperty("health", out var health) || health.ValueKind != System.Text.Json.JsonValueKind.String)
                return Blocked("Fan changes are disabled because controller status could not be read.");
            // Each health value maps to a blocked result, and any value other than the two listed
            // gets the generic message.
            return health.GetString() switch
            {
                "verification-required" => Blocked(VerificationRequired),
                "faulted" => Blocked("Fan changes are disabled because the controller needs attention."),
                _ => Blocked("Fan changes are disabled because verified control is not connected in this version.")
            };
        }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or InvalidOperationException)
        {
            return Blocked("Fan changes are disabled because controller status could not be read.");
        }
    }

    private static FanControlReadinessResult Blocked(string message)
        => new(false, message);
}

/// <summary>Transient whole-device Fan Identify serialization.</summary>
public static class FanIdentifyCommands
{
    /// <summary>
    /// Top-level property that holds the active identify marker in the commands document.
    /// </summary>
    public const string Property = "ccoFanIdentify";

    /// <summary>
    /// Accepts only the CPU and chassis curve names, or a finite number that is -1 or between 0 and
    /// 100. For example, 50 passes, while 101, -0.5 and "gpu" fail.
    /// </summary>
    public static bool SupportedSpec(JsonNode? spec)
    {
        if (spec is not JsonValue value) return false;
        if (value.TryGetValue<string>(out string? text))
            return text is "cpu" or "cpu-aggr" or "chassis" or "chassis-aggr";
        return value.TryGetValue<double>(out double number)
            && double.IsFinite(number)
            && number is -1 or >= 0 and <= 100;
    }

    /// <summary>
    /// Returns the new document text and does not write it. The fan must have a supported spec, and
    /// no identify marker or benchmark marker may already be present.
    /// </summary>
    public static string Begin(string original, string sourceName, string token,
        string connectionId, string machine)
    {
        FanControlPolicy.RequireNewAuthority();
        var root = JsonNode.Parse(original) as JsonObject
            ?? throw new InvalidOperationException("Current fan settings are unavailable.");
        if (root[Property] != null)
            throw new InvalidOperationException("Another fan identification is still being restored.");
        if (root["ccoBenchmarkCooling"] != null)
            throw new InvalidOperationException("Stop the benchmark before identifying a fan.");
        var fans = root["fans"] as JsonObject;
        if (fans == null || !SupportedSpec(fans[sourceName]))
            throw new InvalidOperationException("This connection has no supported saved control setting.");
        if (string.IsNullOrEmpty(sourceName) || string.IsNullOrEmpty(token)
            || string.IsNullOrEmpty(connectionId) || string.IsNullOrEmpty(machine))
            throw new InvalidOperationException("This fan connection is not identified.");
        // The prior spec is cloned before the fan is forced to 100, so the marker keeps the old
        // value.
        JsonNode prior = fans[sourceName]!.DeepClone();
        fans[sourceName] = 100;
        root[Property] = new JsonObject
        {
            ["token"] = token,
            ["sourceName"] = sourceName,
            ["connection"] = connectionId,
            ["machine"] = machine,
            ["prior"] = prior
        };
        return root.ToJsonString();
    }

    /// <summary>
    /// When the token or source name does not match the marker, the input comes back unchanged with
    /// false. Otherwise the marker is always removed. The prior spec is put back only if the fan
    /// still reads 100, so a value the user changed in the meantime is kept.
    /// </summary>
    public static (string Json, bool Restored) Restore(
        string current,
        string sourceName,
        string token,
        JsonNode? prior)
    {
        var root = JsonNode.Parse(current) as JsonObject
            ?? throw new InvalidOperationException("Current fan settings are unavailable.");
        var identify = root[Property] as JsonObject;
        if (identify == null || Text(identify["token"]) != token
            || Text(identify["sourceName"]) != sourceName)
            return (current, false);
        bool restored = root["fans"] is JsonObject fans && fans[sourceName] is JsonValue value
            && value.TryGetValue<double>(out double number) && number == 100;
        if (restored)
        {
            // The prior spec comes from the caller, not from the marker, and must still pass
            // SupportedSpec before it is written back.
            if (!SupportedSpec(prior))
                throw new InvalidOperationException("The original fan setting is unavailable.");
            root["fans"]![sourceName] = prior!.DeepClone();
        }
        root.Remove(Property);
        return (root.ToJsonString(), restored);
    }

    /// <summary>
    /// Drops the marker when its fan is among the targets, using ordinal name comparison.
    /// </summary>
    public static void RevokeForTargets(JsonObject root, IEnumerable<string> targets)
    {
        if (root[Property] is JsonObject identify
            && targets.Contains(Text(identify["sourceName"]), StringComparer.Ordinal))
            root.Remove(Property);
    }

    /// <summary>
    /// Returns the marker's prior spec only when the marker is complete and the fan still reads
    /// 100. In every other case the stored value is returned.
    /// </summary>
    public static JsonNode? OrdinarySpec(JsonObject root, string sourceName, JsonNode? current)
    {
        if (root[Property] is JsonObject identify
            && Text(identify["sourceName"]) == sourceName
            && Guid.TryParseExact(Text(identify["token"]), "N", out _)
            && Text(identify["connection"]).Length > 0 && Text(identify["machine"]).Length > 0
            && SupportedSpec(identify["prior"]) && current is JsonValue value
            && value.TryGetValue<double>(out double number) && number == 100)
            return identify["prior"];
        return current;
    }

    /// <summary>
    /// A missing or non-string node reads as "", which the callers treat as no match.
    /// </summary>
    private static string Text(JsonNode? node)
        => node is JsonValue value && value.TryGetValue<string>(out string? text) ? text : "";

    /// <summary>
    /// Creates a named mutex in the Local namespace, keyed by a hash of the full path in upper
    /// case, so different spellings of the same file share one lock.
    /// </summary>
    public static IDisposable AcquireSettingsLock(string path)
    {
        string name = @"Local\CCO-FanSettings-" + FanAssignments.Hash(Path.GetFullPath(path).ToUpperInvariant());
        var mutex = new Mutex(false, name);
        bool entered;
        try { entered = mutex.WaitOne(TimeSpan.FromSeconds(3)); }
        catch (AbandonedMutexException) { entered = true; }
        // After three seconds without the lock, the handle is disposed and an IOException reports
        // that the settings are busy.
        if (!entered)
        {
            mutex.Dispose();
            throw new IOException("Fan settings are busy. Try again shortly.");
        }
        return new LockLease(mutex);
    }

    /// <summary>
    /// A mutex is owned by the thread that acquired it, so the lease should be disposed on that
    /// same thread.
    /// </summary>
    private sealed class LockLease(Mutex mutex) : IDisposable
    {
        private Mutex? _mutex = mutex;
        public void Dispose()
        {
            // Swapping the field to null makes a second Dispose call do nothing.
            Mutex? mutex = Interlocked.Exchange(ref _mutex, null);
            if (mutex == null) return;
            mutex.ReleaseMutex();
            mutex.Dispose();
        }
    }

}

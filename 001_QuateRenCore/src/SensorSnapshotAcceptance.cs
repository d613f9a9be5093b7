/*
 * Decides whether a JSON sensor snapshot file may be consumed by running a fixed sequence of
 * rejection tests. The file's existence and write-time freshness are checked first, then the text
 * is parsed once and its schema, ok flag, producer identity, host mode, payload timestamp,
 * raw-versus-convenience agreement, required capabilities and sequence are checked in turn. Check
 * stamps the current UTC time and delegates to CheckAt. ValidateRuntimeMappings also derives the
 * capability flags that DiscoverCapabilities and the capability-loss test use. Await polls Check
 * and passes each result to ObserveAdvancement, which succeeds only after two accepted frames from
 * one producer show a rising sequence and timestamp.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;

namespace QuateRen.Core;

/// <summary>Decides whether a sensor snapshot written by the sensor host may be
/// consumed: fresh, well-formed, from the expected producer, and with raw
/// readings that agree with the published convenience values.</summary>
public static class SensorSnapshotAcceptance
{
    /// <summary>A snapshot older than this never passes. The host timestamps its
    /// payload; this guards a host that has stopped writing.</summary>
    public static readonly TimeSpan DefaultMaximumAge = TimeSpan.FromSeconds(120);

    /// <summary>Measure a snapshot against the acceptance contract.
    ///
    /// <para>newerThanUtc is checked against BOTH the file timestamp and the
    /// payload's own generatedAtUtc, so a file whose timestamp and contents
    /// disagree is not accepted on the file timestamp alone.</para></summary>
    public static SnapshotAcceptance Check(
        string path,
        DateTime? newerThanUtc = null,
        TimeSpan? maximumAge = null,
        SensorSnapshotCapabilities requiredCapabilities = SensorSnapshotCapabilities.None)
    {
        // Reads the wall clock once here, so every age and skew test in one call compares against
        // the same instant.
        return CheckAt(path, DateTime.UtcNow, newerThanUtc, maximumAge, requiredCapabilities);
    }

    /// <summary>Deterministic form for tests. CheckAt pins 'now' so the tests
    /// never sleep.</summary>
    internal static SnapshotAcceptance CheckAt(
        string path,
        DateTime now,
        DateTime? newerThanUtc = null,
        TimeSpan? maximumAge = null,
        SensorSnapshotCapabilities requiredCapabilities = SensorSnapshotCapabilities.None)
    {
        // Only the exception types caught below become rejections; any other exception propagates
        // to the caller.
        try
        {
            var file = new FileInfo(path);
            if (!file.Exists)
                return Reject("no snapshot at " + path);

            // The cutoff is inclusive: a file written exactly at the cutoff instant is rejected,
            // so the write must be strictly later than the operation began.
            if (newerThanUtc is { } cutoff && file.LastWriteTimeUtc <= cutoff)
                return Reject($"snapshot is older than this operation (written {file.LastWriteTimeUtc:u}, cutoff {cutoff:u})");

            // Example with the 120-second default: a file written 130 s before now is stale. A
            // file written in the future gives a negative age, which passes here and is handled by
            // the skew test below.
            var age = now - file.LastWriteTimeUtc;
            if (age > (maximumAge ?? DefaultMaximumAge))
                return Reject($"snapshot is stale (written {file.LastWriteTimeUtc:u})");

            // The skew is 2 s. A write time 3 s ahead of now is rejected, while one 1 s ahead is
            // tolerated.
            if (file.LastWriteTimeUtc - now > SensorSnapshotTiming.MaximumFutureSkew)
                return Reject("snapshot timestamp is implausibly far in the future");

            // Parse once; every later check reads this same document, so a value cannot
            // pass one look and be reread differently.
            using var document = JsonDocument.Parse(File.ReadAllText(path));
            // Later TryGetProperty calls require an object root, so a root that is an array or a
            // scalar is rejected here before any property is read.
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                return Reject("snapshot root is not an object");

            // The version must be a JSON number that fits an Int32 and equals 1. A quoted "1" or a
            // value too large for Int32 is rejected.
            if (!root.TryGetProperty("schemaVersion", out var schema)
                || schema.ValueKind != JsonValueKind.Number
                || !schema.TryGetInt32(out var version)
                || version != 1)
                return Reject("missing or unsupported schemaVersion");

            // Only the literal JSON true passes. A missing flag, false, or the string "true" all
            // reject, and any error detail is appended to the reason.
            if (!root.TryGetProperty("ok", out var ok) || ok.ValueKind != JsonValueKind.True)
            {
                // Null and empty details both produce the bare reason, with no trailing colon.
                var error = SnapshotError(root);
                return Reject("snapshot reports ok=false" + (string.IsNullOrEmpty(error) ? "" : ": " + error));
            }

            // Whether a snapshot is enhanced is the HOST's judgement, not a fact about the
            // values, so this checks the producer's claim rather than second-guessing it
            // from numbers.
            if (!root.TryGetProperty("source", out var source)
                || source.ValueKind != JsonValueKind.String
                || !string.Equals(source.GetString(), "QuateRenSensorHost", StringComparison.Ordinal))
                return Reject("snapshot was not written by QuateRenSensorHost");
            // After the check above this always equals the expected host name. It is carried into
            // the result because HasProducerIdentity and IsSameProducer compare it.
            var producerSource = source.GetString()!;

            // The pid must be a positive Int32. Together with the source, it later identifies one
            // producer across polls.
            if (!root.TryGetProperty("pid", out var pid)
                || pid.ValueKind != JsonValueKind.Number
                || !pid.TryGetInt32(out var producerPid)
                || producerPid <= 0)
                return Reject("snapshot has no valid producer pid");

            // The host block must be an object; the mode and elevated tests read from it.
            if (!root.TryGetProperty("host", out var host) || host.ValueKind != JsonValueKind.Object)
                return Reject("snapshot has no host block");

            // The comparison is ordinal and case-sensitive, so "Enhanced" fails. When the property
            // is absent, its ValueKind is Undefined and the reason reports <missing>.
            if (!host.TryGetProperty("mode", out var mode)
                || mode.ValueKind != JsonValueKind.String
                || !string.Equals(mode.GetString(), "enhanced", StringComparison.Ordinal))
                return Reject("host.mode is not 'enhanced' (got '" + (mode.ValueKind == JsonValueKind.String ? mode.GetString() : "<missing>") + "')");

            // As with ok, only the literal true counts.
            if (!host.TryGetProperty("elevated", out var elevated) || elevated.ValueKind != JsonValueKind.True)
                return Reject("host.elevated is not true");

            // This only checks that the list is a non-empty array. Non-object entries are filtered
            // later in ValidateRuntimeMappings.
            if (!root.TryGetProperty("sensors", out var sensors)
                || sensors.ValueKind != JsonValueKind.Array
                || sensors.GetArrayLength() == 0)
                return Reject("the sensor list is missing or empty");

            // A stamp without an offset is taken as UTC, and one with an offset is converted: a
            // time of 10:00 at +02:00 becomes 08:00 UTC.
            if (!root.TryGetProperty("generatedAtUtc", out var stamp)
                || stamp.ValueKind != JsonValueKind.String
                || !DateTimeOffset.TryParse(
                        stamp.GetString(),
                        CultureInfo.InvariantCulture,
                        DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                        out var payloadTime))
                return Reject("generatedAtUtc is missing or invalid");

            // The payload test allows 2 s of slack that the file-time test does not. With a cutoff
            // of 12:00:10, a payload stamped 12:00:09 passes, but one stamped 12:00:08 is rejected
            // because it equals cutoff minus 2 s.
            if (newerThanUtc is { } staleCutoff && payloadTime.UtcDateTime <= staleCutoff.AddSeconds(-2))
                return Reject("snapshot payload predates this operation");

            // The payload stamp faces the same maximum age as the file write time, so a freshly
            // rewritten file holding old contents is still rejected.
            if (now - payloadTime.UtcDateTime > (maximumAge ?? DefaultMaximumAge))
                return Reject("snapshot payload timestamp is stale");

            // The same 2-second future bound applies to the producer's own clock.
            if (payloadTime.UtcDateTime - now > SensorSnapshotTiming.MaximumFutureSkew)
                return Reject("snapshot payload timestamp is implausibly far in the future");

            // Only structure-bearing snapshots qualify: the convenience block is what the
            // engine readers consume.
            if (!root.TryGetProperty("convenience", out var convenience)
                || convenience.ValueKind != JsonValueKind.Object)
                return Reject("snapshot has no convenience block");

            // A rejection from the mapping validation is returned unchanged, so its specific
            // reason reaches the caller.
            var runtime = ValidateRuntimeMappings(root);
            if (!runtime.Accepted)
                return runtime;
            // Capabilities come from the raw and mapped values themselves, not from the caller.
            var discovered = runtime.Capabilities;
            // Example: if CpuPackageTemperature and GpuPower are required but only
            // CpuPackageTemperature is discovered, missing is GpuPower and the candidate is
            // rejected.
            var missing = requiredCapabilities & ~discovered;
            if (missing != SensorSnapshotCapabilities.None)
                return new SnapshotAcceptance(
                    false,
                    "candidate lost previously accepted capabilities: " + missing,
                    discovered);

            // The sequence is read last and must be a positive Int64; Await's advancement test
            // compares it between polls.
            if (!root.TryGetProperty("sequence", out var sequenceValue)
                || sequenceValue.ValueKind != JsonValueKind.Number
                || !sequenceValue.TryGetInt64(out var sequence)
                || sequence <= 0)
                return Reject("snapshot has no valid producer sequence");

            // Only this path fills the sequence, payload time, source and pid, which are the
            // fields HasProducerIdentity requires.
            return new SnapshotAcceptance(
                true,
                "accepted",
                discovered,
                sequence,
                payloadTime.UtcDateTime,
                producerSource,
                producerPid);
        }
        catch (JsonException e)
        {
            // Thrown by JsonDocument.Parse for text that is not well-formed JSON, which includes a
            // half-written file.
            return Reject("snapshot is not valid JSON: " + e.Message);
        }
        catch (IOException e)
        {
            // A writer holding the file refuses the open even though the write is complete;
            // this is a READ failure, distinct from a partial write.
            return Reject("snapshot could not be read: " + e.Message);
        }
        catch (UnauthorizedAccessException e)
        {
            // An access-denied error is reported with the same wording as an I/O read failure.
            return Reject("snapshot could not be read: " + e.Message);
        }
        catch (FormatException e)
        {
            // Any of these three exception types raised while reading values becomes a rejection
            // rather than escaping to the poller.
            return Reject("snapshot contains a malformed value: " + e.Message);
        }
        catch (OverflowException e)
        {
            // Reported as an out-of-range value.
            return Reject("snapshot contains an out-of-range value: " + e.Message);
        }
        catch (InvalidOperationException e)
        {
            // JsonElement accessors throw this type when called on an element of the wrong kind.
            return Reject("snapshot has an invalid shape: " + e.Message);
        }
    }

    /// <summary>Accepted only when the complete raw mapping and the published convenience values agree.</summary>
    public static SnapshotAcceptance ValidateRuntimeMappings(JsonElement root)
    {
        // This method is public and takes any root, so it repeats the structural tests CheckAt
        // already made.
        if (root.ValueKind != JsonValueKind.Object)
            return Reject("snapshot root is not an object");
        if (!root.TryGetProperty("sensors", out var sensors) || sensors.ValueKind != JsonValueKind.Array || sensors.GetArrayLength() == 0)
            return Reject("the sensor list is missing or empty");
        if (!root.TryGetProperty("convenience", out var convenience) || convenience.ValueKind != JsonValueKind.Object)
            return Reject("snapshot has no convenience block");

        // Non-object entries are dropped. At least one row needs non-blank HardwareType,
        // SensorType and SensorName plus a finite numeric Value.
        var raw = sensors.EnumerateArray().Where(s => s.ValueKind == JsonValueKind.Object).ToArray();
        if (!raw.Any(IsUsableRawSensor))
            return Reject("the sensor list contains no usable numeric hardware row");
        // These flags record raw evidence only. Each compares hardware type by case-insensitive
        // substring, so a type such as GpuNvidia matches "Gpu".
        var cpuTemperatureExists = raw.Any(IsCpuPackageTemperature);
        var cpuPowerExists = raw.Any(IsCpuPackagePower);
        var gpuTemperatureExists = raw.Any(s => HardwareContains(s, "Gpu") && StringPropertyEquals(s, "SensorType", "Temperature") && HasFiniteValue(s));
        // A storage row counts when its name contains Health or Life, in any letter case, and it
        // has a finite value.
        var storageHealthExists = raw.Any(s => HardwareContains(s, "Storage") && (StringPropertyContains(s, "SensorName", "Health") || StringPropertyContains(s, "SensorName", "Life")) && HasFiniteValue(s));
        // GPU power counts only for the package-level names accepted by IsGpuPackagePowerName, so
        // a per-rail power row is not enough.
        var gpuPowerExists = raw.Any(s =>
            HardwareContains(s, "Gpu")
            && StringPropertyEquals(s, "SensorType", "Power")
            && IsGpuPackagePowerName(StringProperty(s, "SensorName"))
            && HasFiniteValue(s));
        // Fan rows are gathered without any value test; plausibility is judged below.
        var superIoFans = raw
            .Where(s => HardwareContains(s, "SuperIO") || HardwareContains(s, "Motherboard"))
            .Where(s => StringPropertyEquals(s, "SensorType", "Fan"))
            .ToArray();

        // A missing or non-object cpu block yields an Undefined element, and the helpers treat
        // that as every cpu value being missing.
        var cpu = ObjectProperty(convenience, "cpu");
        // The first pair of tests rejects a published value that is present but implausible, even
        // when no raw row backs it.
        if (HasFiniteProperty(cpu, "packageTempC") && !ValidMapped(cpu, "packageTempC", SensorCapabilityRules.ValidCpuTemperature))
            return Reject("CPU package temperature is implausible");
        if (HasFiniteProperty(cpu, "packagePowerW") && !ValidMapped(cpu, "packagePowerW", SensorCapabilityRules.ValidCpuPower))
            return Reject("CPU package power is implausible");
        // The second pair of tests rejects a raw reading that exists but has no plausible
        // published counterpart.
        if (cpuTemperatureExists && !ValidMapped(cpu, "packageTempC", SensorCapabilityRules.ValidCpuTemperature))
            return Reject("raw CPU package temperature exists but convenience.cpu.packageTempC is missing or implausible");
        if (cpuPowerExists && !ValidMapped(cpu, "packagePowerW", SensorCapabilityRules.ValidCpuPower))
            return Reject("raw CPU package power exists but convenience.cpu.packagePowerW is missing or implausible");
        // Fan rows that exist with none carrying a plausible value reject the whole snapshot.
        if (superIoFans.Length > 0 && !superIoFans.Any(HasPlausibleFanValue))
            return Reject("SuperIO fan rows exist but none carries an RPM value from 0 through 99,999");
        // A single GPU entry with a plausible value is enough, whichever GPU the raw row came
        // from.
        if (gpuTemperatureExists && !ArrayProperty(convenience, "gpus").Any(g => ValidMapped(g, "coreTempC", SensorCapabilityRules.ValidGpuTemperature)))
            return Reject("raw GPU temperature exists but convenience.gpus has no plausible coreTempC");
        if (gpuPowerExists && !ArrayProperty(convenience, "gpus").Any(g => ValidMapped(g, "powerW", SensorCapabilityRules.ValidGpuPower)))
            return Reject("raw GPU package power exists but convenience.gpus has no plausible powerW");
        // Storage is evaluated once and reused, because the StorageHealth capability below depends
        // on the mapped value rather than on the raw flag.
        var storageRows = ArrayProperty(convenience, "storage");
        var mappedStorageHealthExists = storageRows.Any(HasMappedStorageHealth);
        if (storageHealthExists && !mappedStorageHealthExists)
            return Reject("raw storage health exists but convenience.storage has neither a categorical healthState nor a genuine remainingLifePercent");

        // Flags are set only after every test has passed. StorageHealth can be set from a mapped
        // healthState even when no raw health row exists.
        var capabilities = SensorSnapshotCapabilities.None;
        if (cpuTemperatureExists) capabilities |= SensorSnapshotCapabilities.CpuPackageTemperature;
        if (cpuPowerExists) capabilities |= SensorSnapshotCapabilities.CpuPackagePower;
        if (superIoFans.Any(HasPlausibleFanValue)) capabilities |= SensorSnapshotCapabilities.MotherboardFan;
        if (gpuTemperatureExists) capabilities |= SensorSnapshotCapabilities.GpuTemperature;
        if (gpuPowerExists) capabilities |= SensorSnapshotCapabilities.GpuPower;
        if (mappedStorageHealthExists) capabilities |= SensorSnapshotCapabilities.StorageHealth;
        return new SnapshotAcceptance(true, "accepted", capabilities);
    }

    /// <summary>Returns only capabilities backed by raw and mapped values,
    /// never placeholders or mere structural presence.</summary>
    public static SensorSnapshotCapabilities DiscoverCapabilities(JsonElement root)
    {
        // Any rejection yields None, so a snapshot that is only partly valid reports no
        // capabilities at all.
        var result = ValidateRuntimeMappings(root);
        return result.Accepted ? result.Capabilities : SensorSnapshotCapabilities.None;
    }

    /// <summary>Best-effort error detail. Never throws.</summary>
    private static string? SnapshotError(JsonElement root)
    {
        // A string error is returned as it is. An object error joins its code and message with ":
        // " and skips blank parts, so code E1 with message timeout gives "E1: timeout".
        if (!root.TryGetProperty("error", out var error))
            return null;
        if (error.ValueKind == JsonValueKind.String)
            return error.GetString();
        if (error.ValueKind != JsonValueKind.Object)
            return null;
        // Non-string code or message values are skipped rather than converted.
        string? Piece(string name) =>
            error.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
                ? value.GetString()
                : null;
        // When neither part is present the result is an empty string, which the caller treats the
        // same as no detail.
        return string.Join(": ", new[] { Piece("code"), Piece("message") }.Where(s => !string.IsNullOrWhiteSpace(s)));
    }

    /// <summary>
    /// Returns null for a non-object element, a missing property, or a value that is not a string.
    /// </summary>
    private static string? StringProperty(JsonElement value, string name)
        => value.ValueKind == JsonValueKind.Object && value.TryGetProperty(name, out var item) && item.ValueKind == JsonValueKind.String
            ? item.GetString()
            : null;

    /// <summary>
    /// The comparison is ordinal and case-sensitive, and a null value never equals the expected
    /// text.
    /// </summary>
    private static bool StringPropertyEquals(JsonElement value, string name, string expected)
        => string.Equals(StringProperty(value, name), expected, StringComparison.Ordinal);

    /// <summary>
    /// The match is case-insensitive; a missing or non-string property gives false.
    /// </summary>
    private static bool StringPropertyContains(JsonElement value, string name, string fragment)
        => StringProperty(value, name)?.Contains(fragment, StringComparison.OrdinalIgnoreCase) == true;

    /// <summary>
    /// Either life percentage passing ValidLife counts first. Otherwise healthState is trimmed and
    /// lower-cased, so " Healthy " qualifies and "unknown" does not.
    /// </summary>
    private static bool HasMappedStorageHealth(JsonElement value)
    {
        // A valuePercent is raw evidence, never storage health or temperature.
        if (ValidMapped(value, "remainingLifePercent", SensorCapabilityRules.ValidLife)
            || ValidMapped(value, "healthPercent", SensorCapabilityRules.ValidLife))
        {
            return true;
        }

        // A missing healthState becomes null and matches none of the three accepted words.
        var state = StringProperty(value, "healthState")?.Trim().ToLowerInvariant();
        return state is "healthy" or "warning" or "critical";
    }

    /// <summary>
    /// Matches by case-insensitive substring, so any hardware type containing the fragment counts.
    /// </summary>
    private static bool HardwareContains(JsonElement value, string fragment)
        => StringPropertyContains(value, "HardwareType", fragment);

    /// <summary>
    /// The value must be a JSON number readable as a finite double; a quoted number does not count.
    /// </summary>
    private static bool HasFiniteValue(JsonElement value)
        => value.TryGetProperty("Value", out var number)
            && number.ValueKind == JsonValueKind.Number
            && number.TryGetDouble(out var actual)
            && double.IsFinite(actual);

    /// <summary>
    /// The value is first required to be a finite number. It is then passed to the AMD zero rule
    /// and the Intel package-power zero rule, and it counts only if neither flags it.
    /// </summary>
    private static bool HasFiniteNonPlaceholderCpuValue(JsonElement value)
    {
        if (!value.TryGetProperty("Value", out var number) || number.ValueKind != JsonValueKind.Number
            || !number.TryGetDouble(out var actual) || !double.IsFinite(actual))
            return false;
        // An unsupported zero must not count as a CPU capability.
        if (IsUnsupportedAmdCpuZeroPlaceholder(
              StringProperty(value, "HardwareType"),
              StringProperty(value, "HardwareIdentifier"),
              StringProperty(value, "HardwareName"),
              StringProperty(value, "SensorType"),
              actual))
            return false;
        return !IsUnsupportedIntelPackagePowerZeroPlaceholder(
            StringProperty(value, "HardwareType"),
            StringProperty(value, "HardwareIdentifier"),
            StringProperty(value, "SensorType"),
            StringProperty(value, "SensorName"),
            actual);
    }

    /// <summary>
    /// A public pass-through to SensorCapabilityRules.AmdUnavailable with the arguments unchanged.
    /// </summary>
    public static bool IsUnsupportedAmdCpuZeroPlaceholder(
        string? hardwareType,
        string? hardwareIdentifier,
        string? hardwareName,
        string? sensorType,
        double value)
        => SensorCapabilityRules.AmdUnavailable(hardwareType, hardwareIdentifier, hardwareName, sensorType, value);

    /// <summary>
    /// A public pass-through to SensorCapabilityRules.IntelUnavailable with the arguments
    /// unchanged.
    /// </summary>
    public static bool IsUnsupportedIntelPackagePowerZeroPlaceholder(
        string? hardwareType,
        string? hardwareIdentifier,
        string? sensorType,
        string? sensorName,
        double value)
        => SensorCapabilityRules.IntelUnavailable(hardwareType, hardwareIdentifier, sensorType, sensorName, value);

    /// <summary>
    /// Whitespace-only names count as missing.
    /// </summary>
    private static bool IsUsableRawSensor(JsonElement value)
        => !string.IsNullOrWhiteSpace(StringProperty(value, "HardwareType"))
            && !string.IsNullOrWhiteSpace(StringProperty(value, "SensorType"))
            && !string.IsNullOrWhiteSpace(StringProperty(value, "SensorName"))
            && HasFiniteValue(value);

    /// <summary>
    /// The hardware type and sensor name are matched by case-insensitive substring, while the
    /// sensor type must match exactly.
    /// </summary>
    private static bool RawMatches(JsonElement value, string hardware, string sensorType, string sensorName)
        => HardwareContains(value, hardware)
            && StringPropertyEquals(value, "SensorType", sensorType)
            && StringPropertyContains(value, "SensorName", sensorName)
            && HasFiniteValue(value);

    /// <summary>
    /// HasFiniteValue runs first, so GetProperty and GetDouble cannot throw on a missing or
    /// non-numeric Value.
    /// </summary>
    private static bool IsCpuPackageTemperature(JsonElement value)
        => HasFiniteValue(value)
            && SensorCapabilityRules.CpuTemperature(
                StringProperty(value, "HardwareType"),
                StringProperty(value, "HardwareIdentifier"),
                StringProperty(value, "HardwareName"),
                StringProperty(value, "SensorType"),
                StringProperty(value, "SensorName"),
                value.GetProperty("Value").GetDouble());

    /// <summary>
    /// Uses the same guard order as the temperature test, with the power rule deciding.
    /// </summary>
    private static bool IsCpuPackagePower(JsonElement value)
        => HasFiniteValue(value)
            && SensorCapabilityRules.CpuPower(
                StringProperty(value, "HardwareType"),
                StringProperty(value, "HardwareIdentifier"),
                StringProperty(value, "HardwareName"),
                StringProperty(value, "SensorType"),
                StringProperty(value, "SensorName"),
                value.GetProperty("Value").GetDouble());

    /// <summary>
    /// No finiteness test is made here; ValidFan alone judges the number.
    /// </summary>
    private static bool HasPlausibleFanValue(JsonElement value)
        => value.TryGetProperty("Value", out var fan)
            && fan.ValueKind == JsonValueKind.Number
            && fan.TryGetDouble(out var actual)
            && SensorCapabilityRules.ValidFan(actual);

    /// <summary>
    /// This tests presence only, with no plausibility rule; it decides whether the implausibility
    /// tests in ValidateRuntimeMappings apply.
    /// </summary>
    private static bool HasFiniteProperty(JsonElement value, string name)
        => value.ValueKind == JsonValueKind.Object
            && value.TryGetProperty(name, out var number)
            && number.ValueKind == JsonValueKind.Number
            && number.TryGetDouble(out var actual)
            && double.IsFinite(actual);

    /// <summary>
    /// A non-object element or a missing or non-numeric property gives false before the rule is
    /// ever called.
    /// </summary>
    private static bool ValidMapped(JsonElement value, string name, Func<double, bool> rule)
        => value.ValueKind == JsonValueKind.Object
            && value.TryGetProperty(name, out var number)
            && number.ValueKind == JsonValueKind.Number
            && number.TryGetDouble(out var actual)
            && rule(actual);

    /// <summary>
    /// The three names are compared whole and case-insensitively, so a name such as "GPU Core" does
    /// not count.
    /// </summary>
    private static bool IsGpuPackagePowerName(string? name)
        => string.Equals(name, "GPU Package", StringComparison.OrdinalIgnoreCase)
            || string.Equals(name, "GPU Total", StringComparison.OrdinalIgnoreCase)
            || string.Equals(name, "GPU Board Power", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns the default, Undefined element when the property is missing, so callers can pass the
    /// result on without their own null checks.
    /// </summary>
    private static JsonElement ObjectProperty(JsonElement value, string name)
        => value.ValueKind == JsonValueKind.Object
            && value.TryGetProperty(name, out var item)
            && item.ValueKind == JsonValueKind.Object
            ? item
            : default;

    /// <summary>
    /// Non-object entries are dropped, and a missing or non-array property gives an empty array.
    /// </summary>
    private static JsonElement[] ArrayProperty(JsonElement value, string name)
        => value.ValueKind == JsonValueKind.Object
            && value.TryGetProperty(name, out var item)
            && item.ValueKind == JsonValueKind.Array
            ? item.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.Object).ToArray()
            : Array.Empty<JsonElement>();

    /// <summary>
    /// Both bounds are exclusive. With 0 and 100, the values 0 and 100 fail and 0.5 passes.
    /// </summary>
    private static bool PlausibleNumber(JsonElement value, string name, double exclusiveMinimum, double exclusiveMaximum)
        => value.ValueKind == JsonValueKind.Object
            && value.TryGetProperty(name, out var number)
            && number.ValueKind == JsonValueKind.Number
            && number.TryGetDouble(out var actual)
            && double.IsFinite(actual)
            && actual > exclusiveMinimum
            && actual < exclusiveMaximum;

    /// <summary>Enhanced-mode work: poll, up to budget, until an acceptable snapshot
    /// newer than newerThanUtc is seen and the same producer has then advanced both its
    /// sequence and its timestamp.
    ///
    /// maximumAge is explicit; omitted, it defaults to the runtime freshness
    /// limit rather than the acceptance default.</summary>
    public static SnapshotAcceptance Await(
        string path,
        DateTime newerThanUtc,
        TimeSpan budget,
        SensorSnapshotCapabilities requiredCapabilities = SensorSnapshotCapabilities.None,
        Action<string>? progress = null,
        TimeSpan? maximumAge = null)
    {
        // The budget is timed with a monotonic stopwatch, so changes to the wall clock do not
        // stretch or cut it.
        var sw = Stopwatch.StartNew();
        // If the budget is zero or negative the loop never runs and this placeholder result is
        // returned.
        var last = new SnapshotAcceptance(false, "no attempt made");
        SnapshotAcceptance? firstAccepted = null;
        // The 10-second runtime limit is far tighter than the 120-second acceptance default.
        var acceptWindow = maximumAge ?? SensorSnapshotTiming.RuntimeFreshnessLimit;
        // The budget is checked only before each poll, so the final check and sleep can overrun it
        // by their own duration.
        while (sw.Elapsed < budget)
        {
            // newerThanUtc stays fixed, while each Check reads the clock afresh.
            var observed = Check(path, newerThanUtc, acceptWindow, requiredCapabilities);
            // firstAccepted persists across iterations as the advancement baseline.
            if (ObserveAdvancement(ref firstAccepted, observed, out last))
                return last;
            // The progress callback receives the latest reason each round, including the waiting
            // messages from ObserveAdvancement.
            progress?.Invoke(last.Reason);
            // Polls are spaced 750 ms apart.
            Thread.Sleep(750);
        }
        // On timeout the last result is returned, and it is always a non-accepted one.
        return last;
    }

    /// <summary>
    /// firstAccepted is the baseline frame, and result is the input demoted to not accepted unless
    /// advancement is proven. Both frames must come from consecutive accepted polls, because any
    /// rejection clears the baseline.
    /// </summary>
    internal static bool ObserveAdvancement(ref SnapshotAcceptance? firstAccepted, SnapshotAcceptance observed, out SnapshotAcceptance result)
    {
        result = observed;
        if (!observed.Accepted)
        {
            // Clearing the baseline means a rejection between two good frames forces the pairing
            // to start over.
            firstAccepted = null;
            return false;
        }
        // Results from Check's accepted path always carry the identity fields, but values built
        // elsewhere may lack them.
        if (!HasProducerIdentity(observed))
        {
            firstAccepted = null;
            result = observed with { Accepted = false, Reason = "accepted snapshot lacks complete producer advancement evidence" };
            return false;
        }
        // The first good frame only sets the baseline; success always needs a second frame.
        if (firstAccepted is null)
        {
            firstAccepted = observed;
            result = observed with { Accepted = false, Reason = "first accepted snapshot observed; waiting for an advancing second snapshot" };
            return false;
        }
        // A different pid or source means a different producer, and that frame becomes the new
        // baseline.
        if (!IsSameProducer(firstAccepted, observed))
        {
            firstAccepted = observed;
            result = observed with { Accepted = false, Reason = "producer identity changed; waiting for two frames from the new producer" };
            return false;
        }
        // Example: a baseline of sequence 41 at 12:00:00 and a current frame of sequence 42 at
        // 12:00:01 have advanced. Sequence 42 with an unchanged time has not.
        if (HasAdvanced(firstAccepted, observed))
        {
            result = observed;
            return true;
        }
        // A frame with either value lower replaces the baseline. A rising sequence paired with an
        // earlier time lands here, because HasAdvanced has already failed.
        if (HasRegressed(firstAccepted, observed))
        {
            firstAccepted = observed;
            result = observed with { Accepted = false, Reason = "producer sequence or timestamp regressed; advancement baseline reset" };
            return false;
        }
        // Equal frames leave the baseline untouched, so later polls are still measured against the
        // original first frame.
        result = observed with { Accepted = false, Reason = "producer has not advanced beyond the first accepted snapshot" };
        return false;
    }

    /// <summary>
    /// The identity checks run first and guarantee the values read with the null-forgiving operator
    /// are present.
    /// </summary>
    internal static bool HasAdvanced(SnapshotAcceptance first, SnapshotAcceptance current)
        => HasProducerIdentity(first)
            && HasProducerIdentity(current)
            && IsSameProducer(first, current)
            && current.GeneratedAtUtc!.Value > first.GeneratedAtUtc!.Value
            && current.Sequence!.Value > first.Sequence!.Value;

    /// <summary>
    /// The pattern rejects a null pid as well as zero or a negative pid.
    /// </summary>
    internal static bool HasProducerIdentity(SnapshotAcceptance value)
        => value.Accepted
            && value.Sequence.HasValue
            && value.GeneratedAtUtc.HasValue
            && value.ProducerPid is > 0
            && string.Equals(value.Source, "QuateRenSensorHost", StringComparison.Ordinal);

    /// <summary>
    /// Producer identity is the pid plus the source, compared ordinally.
    /// </summary>
    internal static bool IsSameProducer(SnapshotAcceptance first, SnapshotAcceptance current)
        => HasProducerIdentity(first)
            && HasProducerIdentity(current)
            && first.ProducerPid == current.ProducerPid
            && string.Equals(first.Source, current.Source, StringComparison.Ordinal);

    /// <summary>
    /// Either value going backwards counts as a regression; the comparisons are on nullable values,
    /// but IsSameProducer guarantees both are present.
    /// </summary>
    internal static bool HasRegressed(SnapshotAcceptance first, SnapshotAcceptance current)
        => IsSameProducer(first, current)
            && ((current.Sequence < first.Sequence)
                || (current.GeneratedAtUtc < first.GeneratedAtUtc));

    /// <summary>
    /// Each rejection built here carries only the reason. The capability-loss rejection in CheckAt
    /// is the only one that also reports discovered capabilities.
    /// </summary>
    private static SnapshotAcceptance Reject(string reason)
        => new(false, reason);
}

/// <summary>The freshness and clock-skew bounds shared by every reader of the sensor snapshot.</summary>
public static class SensorSnapshotTiming
{
    /// <summary>
    /// Used by Await as the maximum age when the caller passes none.
    /// </summary>
    public static readonly TimeSpan RuntimeFreshnessLimit = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Applied to both the file write time and the payload stamp; a timestamp up to 2 s ahead of
    /// now is tolerated.
    /// </summary>
    public static readonly TimeSpan MaximumFutureSkew = TimeSpan.FromSeconds(2);
}

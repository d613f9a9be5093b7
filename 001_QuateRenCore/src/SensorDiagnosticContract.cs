/*
 * Validates a sensor-history diagnostic JSON document and rebuilds it as a fresh copy. Normalize
 * wraps NormalizeCore so that parse and lookup failures surface as InvalidDataException.
 * NormalizeCore checks schema, role and counts, then walks each session, with Date, Point and
 * Token validating and copying one field at a time. Only named fields are written, so unknown
 * properties are dropped and property order is fixed.
 */
using System.Text;
using System.Text.Json;

namespace QuateRen.Core;

/// <summary>Bounded, redacted, schema-bound diagnostic contract for sensor history.</summary>
public static class SensorDiagnosticContract
{
    public const string CollectorFile = "sensor-history.collector.json";
    public const string GuardianFile = "sensor-history.guardian.json";
    public const int MaximumBytes = 64 * 1024;
    public const int MaximumSessions = 4;
    public const int MaximumEvents = 24;

    /// <summary>
    /// True only for the two exact file names; a path or a differently cased name is rejected.
    /// </summary>
    public static bool IsLeaf(string leaf) => leaf is CollectorFile or GuardianFile;
    public static string Normalize(string text)
    {
        // GetProperty throws KeyNotFoundException on a missing name and InvalidOperationException
        // on a wrong value kind, while an unrepresentable number or date throws FormatException.
        // Each becomes one InvalidDataException that keeps the cause as its inner exception.
        try { return NormalizeCore(text); }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException or FormatException or OverflowException)
        { throw new InvalidDataException("Diagnostic history is malformed.", ex); }
    }
    private static string NormalizeCore(string text)
    {
        // Measured in UTF-8 bytes before parsing, so oversized input is refused without building a
        // document.
        if (Encoding.UTF8.GetByteCount(text) > MaximumBytes) throw new InvalidDataException("Diagnostic history too large.");
        using var document = JsonDocument.Parse(text, new JsonDocumentOptions { MaxDepth = 12 });
        JsonElement r = document.RootElement;
        // The ValueKind test runs first because GetProperty on a non-object throws.
        if (r.ValueKind != JsonValueKind.Object || r.GetProperty("schema").GetInt32() != 1) throw new InvalidDataException("Diagnostic schema invalid.");
        string role = r.GetProperty("role").GetString() ?? "";
        if (role is not ("collector" or "guardian")) throw new InvalidDataException("Diagnostic role invalid.");
        JsonElement sessions = r.GetProperty("sessions");
        if (sessions.ValueKind != JsonValueKind.Array || sessions.GetArrayLength() > MaximumSessions) throw new InvalidDataException("Diagnostic sessions invalid.");
        using var memory = new MemoryStream();
        // The inner using disposes, and so flushes, the writer before memory.Length is read below.
        using (var writer = new Utf8JsonWriter(memory))
        {
            writer.WriteStartObject(); writer.WriteNumber("schema", 1); writer.WriteString("role", role); writer.WriteStartArray("sessions");
            foreach (JsonElement session in sessions.EnumerateArray())
            {
                writer.WriteStartObject(); int pid = session.GetProperty("pid").GetInt32(); if (pid <= 0) throw new InvalidDataException("Diagnostic process invalid.");
                writer.WriteNumber("pid", pid); Date(writer, session, "startedUtc"); Date(writer, session, "recordedUtc");
                // The revision must be exactly 40 hex digits; Uri.IsHexDigit accepts both upper
                // and lower case.
                string revision = session.GetProperty("sourceRevision").GetString() ?? ""; if (revision.Length != 40 || revision.Any(c => !Uri.IsHexDigit(c))) throw new InvalidDataException("Diagnostic revision invalid.");
                writer.WriteString("sourceRevision", revision); long cycle = session.GetProperty("cycle").GetInt64(); if (cycle < 0) throw new InvalidDataException("Diagnostic cycle invalid.");
                // checkpoint and firstFailure must be present but may be null, which Point copies
                // through as null.
                writer.WriteNumber("cycle", cycle); writer.WritePropertyName("checkpoint"); Point(writer, session.GetProperty("checkpoint")); writer.WritePropertyName("firstFailure"); Point(writer, session.GetProperty("firstFailure"));
                foreach (var field in new[] { "startup", "events" })
                {
                    // startup and events are capped separately, so one session can hold up to 48
                    // points.
                    JsonElement values = session.GetProperty(field); if (values.ValueKind != JsonValueKind.Array || values.GetArrayLength() > MaximumEvents) throw new InvalidDataException("Diagnostic event limit.");
                    writer.WriteStartArray(field); foreach (JsonElement item in values.EnumerateArray()) Point(writer, item); writer.WriteEndArray();
                }
                writer.WriteEndObject();
            }
            writer.WriteEndArray(); writer.WriteEndObject();
        }
        // Checked again on the rebuilt text, because its length is not guaranteed to match the
        // input.
        if (memory.Length > MaximumBytes) throw new InvalidDataException("Diagnostic output too large.");
        return Encoding.UTF8.GetString(memory.ToArray());
    }
    /// <summary>
    /// GetDateTime gives Utc kind only for text ending in Z. Text with no offset yields Unspecified
    /// and a numeric offset yields Local, and both are rejected.
    /// </summary>
    private static void Date(Utf8JsonWriter writer, JsonElement root, string field)
    { var value = root.GetProperty(field).GetDateTime(); if (value.Kind != DateTimeKind.Utc) throw new InvalidDataException("Diagnostic clock invalid."); writer.WriteString(field, value); }
    private static void Point(Utf8JsonWriter writer, JsonElement point)
    {
        if (point.ValueKind == JsonValueKind.Null) { writer.WriteNullValue(); return; }
        writer.WriteStartObject(); Date(writer, point, "atUtc"); Token<DiagnosticStage>(writer, point, "stage");
        Token<DiagnosticComponent>(writer, point, "component"); Token<DiagnosticOutcome>(writer, point, "outcome"); Token<DiagnosticFault>(writer, point, "fault");
        // Unlike the session pid, zero is allowed here, and errorCode takes any Int32, including
        // negatives.
        int related = point.GetProperty("relatedPid").GetInt32(); if (related < 0) throw new InvalidDataException("Diagnostic related process invalid.");
        writer.WriteNumber("relatedPid", related); writer.WriteNumber("errorCode", point.GetProperty("errorCode").GetInt32()); writer.WriteEndObject();
    }
    /// <summary>
    /// Parsing is case-sensitive, and IsDefined plus the ToString comparison reject numeric text.
    /// For example, "3" may parse to a defined member, but its ToString is the member name rather
    /// than "3", so it fails; comma lists fail the same way.
    /// </summary>
    private static void Token<T>(Utf8JsonWriter writer, JsonElement point, string field) where T : struct, Enum
    { string value = point.GetProperty(field).GetString() ?? ""; if (!Enum.TryParse<T>(value, false, out var parsed) || !Enum.IsDefined(parsed) || parsed.ToString() != value) throw new InvalidDataException("Diagnostic category invalid."); writer.WriteString(field, value); }
}

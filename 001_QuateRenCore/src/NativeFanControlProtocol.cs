/*
 * Builds and checks the JSON request block that carries native fan control settings.
 * ReadMachineKey hashes the Windows machine GUID together with BIOS board and system fields into a
 * machine key. Stamp writes that key, an epoch and a new request id under RequestProperty in a
 * settings document. HasEpoch later confirms that a document's block carries the same key and
 * epoch. The private helpers check sensor ids, string bounds and timestamp freshness.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace QuateRen.Core;
public static class NativeFanControlProtocol
{
    public const string FeedFileName = "motherboard-fan-control.json";
    public const string RequestProperty = "ccoNativeFanControl";
    public const int MaximumJsonBytes = 262144;
    public sealed record Authority(string MachineKey, string Epoch, IReadOnlyList<string> Names);
    public sealed record Connection(
        string Name, string HardwareType, string HardwareIdentifier, string HardwareName,
        string FanIdentifier, string ControlIdentifier, string ControlName, bool Controllable)
    { public string AssignmentId => FanAssignments.Hash(HardwareIdentifier + "\n" + HardwareName + "\n" + FanIdentifier);
    }
    public static string ReadMachineKey()
    {
        // Off Windows the key is empty. It is also empty when the GUID is missing or the registry
        // read fails with one of the caught exceptions.
        if (!OperatingSystem.IsWindows()) return "";
        try
        {
            using var machine = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            using var board = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS");
            var guid = machine?.GetValue("MachineGuid") as string ?? "";
            // Without a MachineGuid no key is produced, so board fields alone are never hashed.
            if (guid.Length == 0) return "";
            string[] fields = ["BaseBoardManufacturer", "BaseBoardProduct", "BaseBoardVersion", "SystemManufacturer", "SystemProductName"];
            var parts = new string[fields.Length];
            // Missing board values become empty strings, so each field keeps its position in the
            // joined text.
            for (var i = 0; i < fields.Length; i++) parts[i] = board?.GetValue(fields[i]) as string ?? "";
            return FanAssignments.Hash(guid + "\n" + string.Join("\n", parts));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException) { return ""; }
    }
    public static string Stamp(string json, Authority authority)
    {
        // The policy check runs before the JSON is parsed, so it applies even to input that cannot
        // be read.
        FanControlPolicy.RequireNewAuthority();
        var options = new JsonDocumentOptions { MaxDepth = 16 };
        // A root that is not an object, such as an array or a JSON null, fails here. Nesting
        // deeper than 16 makes Parse throw instead.
        if (JsonNode.Parse(json, null, options) is not JsonObject root)
            throw new InvalidOperationException("Fan settings could not be read. Nothing was changed.");
        // Any existing block is replaced, so every stamp carries a fresh requestId.
        root[RequestProperty] = new JsonObject
        {
            ["schema"] = 1,
            ["machineKey"] = authority.MachineKey,
            ["epoch"] = authority.Epoch,
            ["requestId"] = Guid.NewGuid().ToString("N")
        };
        return root.ToJsonString();
    }
    /// <summary>
    /// Accepts only "hardware/type/N" where N is a plain decimal with no sign or spaces. The
    /// round-trip comparison rejects leading zeros: "cpu/fan/07" parses to 7, but "cpu/fan/7"
    /// differs from the input.
    /// </summary>
    private static bool ExactSensorId(string value, string hardware, string type, out int index)
    {
        var prefix = hardware + "/" + type + "/";
        index = -1;
        return value.StartsWith(prefix, StringComparison.Ordinal)
            && int.TryParse(value.AsSpan(prefix.Length), NumberStyles.None, CultureInfo.InvariantCulture, out index)
            && value == prefix + index.ToString(CultureInfo.InvariantCulture);
    }
    /// <summary>
    /// Requires a length from 1 to maximum and no control characters.
    /// </summary>
    private static bool Bound(string value, int maximum) => value.Length is > 0 and var length && length <= maximum && !value.Any(char.IsControl);
    public static bool HasEpoch(string json, Authority authority)
    {
        try
        {
            // A null input is read as an empty object, which has no request block, so the result
            // is false.
            using var document = JsonDocument.Parse(json ?? "{}");
            return document.RootElement.TryGetProperty(RequestProperty, out var property)
                && Text(property, "machineKey") == authority.MachineKey && Text(property, "epoch") == authority.Epoch;
        }
        catch (JsonException) { return false; }
        catch (InvalidOperationException) { return false; }
    }
    private static string Text(JsonElement row, string key) =>
        row.ValueKind == JsonValueKind.Object && row.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString() ?? "" : "";
    /// <summary>
    /// The stamp is read as UTC. It is fresh if it is at most 4 seconds old or at most 2 seconds
    /// ahead. For example, 3 seconds old passes and 5 seconds old fails.
    /// </summary>
    private static bool Fresh(string text, DateTime now) => DateTime.TryParse(text, CultureInfo.InvariantCulture,
        DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var stamp)
        && now - stamp <= TimeSpan.FromSeconds(4) && stamp - now <= TimeSpan.FromSeconds(2);
}

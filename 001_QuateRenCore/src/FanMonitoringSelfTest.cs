/*
 * Runs a fixed series of in-process checks on the fan documents built by the command, identify,
 * benchmark, assignment, readiness and native-protocol helpers, then hands a reporting callback to
 * the caller's host checks. The local functions share the passed and failed counters, so host
 * results count toward the same total. Each built-in check runs through Guarded, which turns only
 * InvalidOperationException or JsonException into a FAIL named after the exception type; any other
 * exception escapes Run. The return value is 0 when nothing failed and 1 otherwise.
 */
using System.Text.Json.Nodes;

namespace QuateRen.Core;

/// <summary>
/// Checks of the fan documents the app and the host exchange (commands, identify, benchmark
/// cooling, assignments, readiness, native stamps), then the host's own checks. Prints
/// PASS/FAIL per check; 0 when every check passed. Nothing here reads the machine key.
/// </summary>
public static class FanMonitoringSelfTest
{
    /// <summary>
    /// The host checks run after every built-in check, and each name they report is prefixed with
    /// the host string before it is printed and counted.
    /// </summary>
    public static int Run(string host, Action<Action<string, bool>> hostChecks)
    {
        int passed = 0, failed = 0;
        void Check(string name, bool ok) { Console.WriteLine((ok ? "PASS " : "FAIL ") + name); if (ok) passed++; else failed++; }
        // Other exception types are not caught here and end the whole run instead of being
        // counted.
        void Guarded(string name, Func<bool> check)
        {
            try { Check(name, check()); }
            catch (Exception ex) when (ex is InvalidOperationException or System.Text.Json.JsonException)
            { Check(name + ": " + ex.GetType().Name, false); }
        }
        // One fixed 64-character machine value is shared by the identify, benchmark and native
        // checks, so the same value is present when each document is written and when it is
        // checked.
        string machine = new('A', 64);
        var zones = new Dictionary<string, List<string>> { ["cpu"] = ["CPU Fan"], ["chassis"] = ["System Fan #1"] };
        // This one commands document, mapping the cpu zone to "smart" and the chassis zone to
        // "full", is the input to every later check and is not modified by any of them.
        string commands = FanCommands.BuildPayload(new Dictionary<string, string> { ["cpu"] = "smart", ["chassis"] = "full" }, zones);

        Guarded("commands round-trip each zone's mode", () =>
        {
            var modes = FanCommands.ModesFromCommands(commands, zones);
            return modes["cpu"] == "smart" && modes["chassis"] == "full";
        });
        Guarded("identify runs one fan at full speed and restores its own setting", () =>
        {
            string token = Guid.NewGuid().ToString("N");
            string begun = FanIdentifyCommands.Begin(commands, "CPU Fan", token, new string('1', 64), machine);
            var (restored, ok) = FanIdentifyCommands.Restore(begun, "CPU Fan", token, JsonValue.Create("cpu"));
            // Begin must set "CPU Fan" to the number 100. Restore, given the same token and the
            // prior value "cpu", must report success, put back the string "cpu", and remove the
            // identify property.
            return JsonNode.Parse(begun)!["fans"]!["CPU Fan"]!.GetValue<double>() == 100 && ok &&
                JsonNode.Parse(restored)!["fans"]!["CPU Fan"]!.GetValue<string>() == "cpu" &&
                JsonNode.Parse(restored)![FanIdentifyCommands.Property] is null;
        });
        Guarded("identify restore leaves a setting someone else changed", () =>
        {
            string token = Guid.NewGuid().ToString("N");
            var root = JsonNode.Parse(FanIdentifyCommands.Begin(commands, "CPU Fan", token, new string('1', 64), machine))!;
            // Overwriting the fan with 55 between Begin and Restore stands in for another writer.
            // The check expects Restore to report failure and leave the 55 untouched.
            root["fans"]!["CPU Fan"] = 55;
            var (restored, ok) = FanIdentifyCommands.Restore(root.ToJsonString(), "CPU Fan", token, JsonValue.Create("cpu"));
            return !ok && JsonNode.Parse(restored)!["fans"]!["CPU Fan"]!.GetValue<double>() == 55;
        });
        Guarded("benchmark cooling is owned by its token and restored exactly", () =>
        {
            FanConnection[] targets = [new(new string('1', 64), "CPU Fan", "CPU", "cpu", false),
                new(new string('2', 64), "System Fan #1", "Case", "chassis", false)];
            var prior = BenchmarkFanCommands.Capture(commands, targets);
            string token = Guid.NewGuid().ToString("N");
            string begun = BenchmarkFanCommands.Begin(commands, token, machine, prior);
            string restored = BenchmarkFanCommands.Restore(begun, token, machine, prior);
            // Ownership must match only the token used by Begin; a freshly generated token must
            // not own the document. The restored "fans" object must deep-equal the original one.
            return BenchmarkFanCommands.Owns(begun, token, machine, prior) &&
                !BenchmarkFanCommands.Owns(begun, Guid.NewGuid().ToString("N"), machine, prior) &&
                JsonNode.DeepEquals(JsonNode.Parse(restored)!["fans"], JsonNode.Parse(commands)!["fans"]);
        });
        Guarded("assignments need an identified machine", () =>
        {
            try
            {
                // An empty machine value must make Plan throw InvalidOperationException. A normal
                // return from Plan counts as a failure.
                FanAssignments.Plan(commands, "", [new(new string('1', 64), "CPU Fan", "CPU", "cpu", false)],
                    [new(new string('1', 64), "CPU", "cpu")], false);
                return false;
            }
            catch (InvalidOperationException) { return true; }
        });
        Guarded("readiness never unlocks fan changes", () =>
        {
            // The status is dated at the time it is judged, so the health rule decides, not staleness.
            var now = DateTimeOffset.UtcNow;
            // Both an empty status and a well-formed "ok" status dated now must leave
            // CanChangeModes false.
            return !FanControlReadiness.Evaluate("", now).CanChangeModes &&
                !FanControlReadiness.Evaluate($$"""{"protocolVersion":1,"controllerId":"PersonalFanController","timestampUtc":"{{now:O}}","health":"ok"}""",
                    now).CanChangeModes;
        });
        Guarded("native requests carry and prove their session epoch", () =>
        {
            var authority = new NativeFanControlProtocol.Authority(machine, Guid.NewGuid().ToString("N"), ["CPU Fan"]);
            string stamped = NativeFanControlProtocol.Stamp(commands, authority);
            // Only the stamped document checked with the same authority passes. A different epoch,
            // or the unstamped commands document, must fail.
            return NativeFanControlProtocol.HasEpoch(stamped, authority) &&
                !NativeFanControlProtocol.HasEpoch(stamped, authority with { Epoch = Guid.NewGuid().ToString("N") }) &&
                !NativeFanControlProtocol.HasEpoch(commands, authority);
        });
        hostChecks((name, ok) => Check(host + ": " + name, ok));
        Console.WriteLine($"RESULT {passed}/{passed + failed} fan monitoring checks");
        return failed == 0 ? 0 : 1;
    }
}

/*
 * Drives MotherboardFanControlCore through in-memory fakes. A dictionary stands in for fan
 * registers, a log records capture, apply and restore calls, and persisted state lands in a local
 * variable, so each check compares the core's returned state with what the fakes saw. The Ticks
 * run in order on one core, each depending on the state the previous one left; a second core
 * checks shutdown. ProtectedFileLeaseChecks separately exercises atomic writes, duplicate-field
 * refusal and bounded reads in a throwaway directory through a caller-supplied check callback.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace QuateRen.SensorHost;

/// <summary>
/// `--mobo-fan-control-self-test`: MotherboardFanControlCore driven through fake hardware callbacks
/// (curve, readback, thermal latch, shutdown back to automatic); no controller is opened.
/// </summary>
internal static class MotherboardFanControlChecks
{
    internal static int Run()
    {
        int passed = 0, failed = 0;
        void Check(string name, bool ok) { Console.WriteLine((ok ? "PASS " : "FAIL ") + "motherboard fan control " + name); if (ok) passed++; else failed++; }
        try
        {
            // Machine key and epoch are reused in every request body so that the requests match
            // the core they are sent to.
            var machine = new string('A', 64);
            var epoch = Guid.NewGuid().ToString("N");
            var log = new List<string>();
            var hardware = new Dictionary<string, int>();
            // Clearing this later makes every readback fail while writes still land in the
            // dictionary.
            bool confirm = true;
            MotherboardFanProtectedState? saved = null;
            // The capture fake logs its ids and returns an empty register set. The apply fake logs
            // the percent with the persisted RecoveryPending value and stores it. Readback
            // succeeds only while confirm is set and the stored value matches. Restore removes the
            // ids, and the verify callback checks that they are gone.
            var core = new MotherboardFanControlCore(
                [new MotherboardFanChannel("CPU Fan", "cpu", "cpu-rpm"), new MotherboardFanChannel("System Fan #1", "sys1", "sys1-rpm"),
                 new MotherboardFanChannel("Pump Fan", "pump", "pump-rpm", IsPump: true)],
                "fixture-board", epoch, new MotherboardFanOwner(4242, 123456, new string('C', 64)),
                ids => { log.Add("capture " + string.Join(",", ids)); return """{"registers":{}}"""; },
                (id, percent) => { log.Add($"apply {id} {percent} saved={saved?.RecoveryPending}"); hardware[id] = percent; },
                (id, percent) => confirm && hardware.GetValueOrDefault(id, -1) == percent,
                (_, ids) => { log.Add("restore " + string.Join(",", ids)); foreach (var id in ids) hardware.Remove(id); return true; },
                (_, ids) => ids.All(id => !hardware.ContainsKey(id)),
                state => saved = state, () => new Fence(), () => true, null, machine);
            var start = new DateTime(2026, 12, 1, 12, 0, 0, DateTimeKind.Utc);
            var started = core.RecoverBeforeStart(start);
            // Before any request the core persists a state with no pending recovery and makes no
            // hardware call.
            Check("starts in automatic without touching hardware", started.State == "monitoring" && log.Count == 0 && saved is { RecoveryPending: false });

            // Each request gets a new requestId but the same schema, machine key and epoch.
            string Request(object fans) => new JsonObject
            {
                ["fans"] = JsonSerializer.SerializeToNode(fans),
                ["ccoNativeFanControl"] = new JsonObject
                {
                    ["schema"] = 1, ["machineKey"] = machine, ["epoch"] = epoch, ["requestId"] = Guid.NewGuid().ToString("N"),
                },
            }.ToJsonString();
            // The observed value is the CPU fan's current level, which the ramp starts from.
            MotherboardFanSample Sample(DateTime at, double cpu, double observed = 40) => new(at, cpu, 40, new Dictionary<string, double> { ["cpu"] = observed });

            // Range(20, 90) compares each t from 20 to 109 with t + 1.
            Check("curve follows its published points and never falls as it warms",
                MotherboardFanControlCore.Curve("cpu", false, 60) == 42 && MotherboardFanControlCore.Curve("cpu", false, 95) == 100 &&
                Enumerable.Range(20, 90).All(t => MotherboardFanControlCore.Curve("chassis", true, t + 1) >= MotherboardFanControlCore.Curve("chassis", true, t)));

            // "cpu" asks for the curve; the pump entry leads to no capture or write, as the
            // two-entry log confirms.
            var manual = Request(new Dictionary<string, object> { ["CPU Fan"] = "cpu", ["Pump Fan"] = -1 });
            // The curve asks for 42 at 60 °C; from an observed 20 the ramp steps up 10 to 30.
            var first = core.Tick(manual, Sample(start.AddSeconds(1), 60, observed: 20), start.AddSeconds(1));
            // "saved=True" in the apply line shows the recovery state was persisted before the
            // hardware write.
            Check("a manual curve saves the original settings before its first write and ramps from the observed speed",
                log.Count == 2 && log[0] == "capture cpu" && log[1] == "apply cpu 30 saved=True" && first.State == "awaiting-readback");
            // At 47.5 °C the curve asks for 30, the level already written, so nothing is rewritten.
            var second = core.Tick(manual, Sample(start.AddSeconds(2), 47.5), start.AddSeconds(2));
            Check("an independent readback confirms the write", second.State == "applied" && log.Count == 2);

            var hot = core.Tick(manual, Sample(start.AddSeconds(3), 95), start.AddSeconds(3));
            Check("95 °C latches the thermal fail-safe at full speed", hot.ThermalLatched && hardware["cpu"] == 100 && hot.State == "thermal");
            // Ticks at 80 and then 70 °C; the persisted ThermalLatched reads false while the live
            // latch still holds.
            var warm = core.Tick(manual, Sample(start.AddSeconds(4), 80), start.AddSeconds(4));
            var cooled = core.Tick(manual, Sample(start.AddSeconds(5), 70), start.AddSeconds(5));
            Check("the latch holds above the clear point and releases at or below it",
                warm.ThermalLatched && saved!.ThermalLatched == false && !cooled.ThermalLatched && log.Contains("apply cpu 100 saved=True"));

            // From here on, writes land but are never confirmed.
            confirm = false;
            var sys = Request(new Dictionary<string, object> { ["CPU Fan"] = "cpu", ["System Fan #1"] = 55 });
            core.Tick(sys, Sample(start.AddSeconds(6), 60), start.AddSeconds(6));
            // Four seconds after the unconfirmed write the core gives up, and the restore fake
            // empties the dictionary.
            var timeout = core.Tick(sys, Sample(start.AddSeconds(10), 60), start.AddSeconds(10));
            Check("a write that never reads back faults and returns the fans to automatic",
                timeout.State == "blocked" && timeout.Reason.StartsWith("hardware-readback-timeout", StringComparison.Ordinal) &&
                saved!.Inhibited && !saved.RecoveryPending && hardware.Count == 0);

            // A second core with one channel and no logging keeps shutdown separate from the fault
            // state above.
            var fresh = new MotherboardFanControlCore(
                [new MotherboardFanChannel("CPU Fan", "cpu", "cpu-rpm")], "fixture-board", epoch,
                new MotherboardFanOwner(4242, 123456, new string('C', 64)), _ => "{}", (id, percent) => hardware[id] = percent,
                (id, percent) => hardware.GetValueOrDefault(id, -1) == percent,
                (_, ids) => { foreach (var id in ids) hardware.Remove(id); return true; }, (_, ids) => ids.All(id => !hardware.ContainsKey(id)),
                state => saved = state, () => new Fence(), () => true, null, machine);
            fresh.RecoverBeforeStart(start);
            // A fixed 50 percent, with no observed speeds, should be written directly as 50.
            fresh.Tick(Request(new Dictionary<string, object> { ["CPU Fan"] = 50 }),
                new MotherboardFanSample(start.AddSeconds(1), 50, null, new Dictionary<string, double>()), start.AddSeconds(1));
            var owned = hardware.GetValueOrDefault("cpu", -1) == 50;
            // After shutdown the core must refuse further work, shown by a blocked state from a
            // tick with no request.
            var stopped = fresh.Shutdown(start.AddSeconds(2));
            Check("shutdown hands every fan back to automatic and stops the session",
                owned && !hardware.ContainsKey("cpu") && stopped.State == "stopped" && stopped.Reason == "automatic-restored" && saved!.Inhibited && !saved.RecoveryPending &&
                fresh.Tick(null, new MotherboardFanSample(start.AddSeconds(3), 50, null, new Dictionary<string, double>()), start.AddSeconds(3)).State == "blocked");
        }
        catch (Exception ex) { Check("fixture run completed: " + ex.GetType().Name + " " + ex.Message, false); }
        // An exception anywhere above is recorded as one failed check, so this tally still prints.
        Console.WriteLine($"RESULT {passed}/{passed + failed} motherboard fan control checks; no hardware opened.");
        return failed == 0 ? 0 : 1;
    }

    /// <summary>
    /// A no-op handle returned from the core's fence callback.
    /// </summary>
    private sealed class Fence : IDisposable
    {
        public void Dispose() { }
    }
}

/// <summary>Checks of the protected fan document handling in MotherboardFanControlFiles, in a temporary directory.</summary>
internal static class ProtectedFileLeaseChecks
{
    internal static void Run(Action<string, bool> check)
    {
        // A fresh directory for each run; the finally block deletes it recursively.
        var directory = Directory.CreateTempSubdirectory("quateren-fan-files-").FullName;
        try
        {
            var journal = Path.Combine(directory, MotherboardFanControlFiles.Journal);
            // Two writes in a row: the second must replace the first whole and leave a single
            // file.
            MotherboardFanControlFiles.WriteAtomic(directory, MotherboardFanControlFiles.Journal, """{"sequence":1}""");
            MotherboardFanControlFiles.WriteAtomic(directory, MotherboardFanControlFiles.Journal, """{"sequence":2}""");
            check("protected document is replaced whole with no temporary left behind",
                File.ReadAllText(journal) == """{"sequence":2}""" && Directory.GetFiles(directory).Length == 1);
            check("unknown protected document names are refused",
                MotherboardFanRecoveryChecks.ExpectRejection(() => MotherboardFanControlFiles.WriteAtomic(directory, "other.json", "{}")));
            // The two names differ only in case yet count as duplicates, and the earlier document
            // must survive.
            check("a duplicate field refuses the write and keeps the previous document",
                MotherboardFanRecoveryChecks.ExpectRejection(() => MotherboardFanControlFiles.WriteAtomic(directory,
                    MotherboardFanControlFiles.Journal, """{"sequence":3,"Sequence":4}""")) &&
                File.ReadAllText(journal) == """{"sequence":2}""");
            // Each parsed result is disposed because it is only parsed to see whether it is
            // refused.
            check("nested duplicates and non-object documents are refused",
                MotherboardFanRecoveryChecks.ExpectRejection(() => MotherboardFanControlFiles.ParseObject("""{"a":{"b":1,"b":2}}""", 1024).Dispose()) &&
                MotherboardFanRecoveryChecks.ExpectRejection(() => MotherboardFanControlFiles.ParseObject("[1]", 1024).Dispose()));
            // A relative directory must be refused with IOException.
            bool relative = false;
            try { MotherboardFanControlFiles.WriteAtomic("relative", MotherboardFanControlFiles.Journal, "{}"); }
            catch (IOException) { relative = true; }
            check("a relative protected directory is refused", relative);
            // 100 bytes at a limit of 100 pass; 101 bytes must throw InvalidDataException.
            using (var within = new MemoryStream(new byte[100])) using (var beyond = new MemoryStream(new byte[101]))
                check("bounded reads stop one byte past their limit",
                    MotherboardFanControlFiles.ReadBounded(within, 100).Length == 100 &&
                    Throws<InvalidDataException>(() => MotherboardFanControlFiles.ReadBounded(beyond, 100)));
        }
        finally { Directory.Delete(directory, true); }
    }

    /// <summary>
    /// True only when T or a subclass is thrown; no exception gives false, and other exceptions
    /// propagate to the caller.
    /// </summary>
    private static bool Throws<T>(Action action) where T : Exception
    {
        try { action(); return false; }
        catch (T) { return true; }
    }
}

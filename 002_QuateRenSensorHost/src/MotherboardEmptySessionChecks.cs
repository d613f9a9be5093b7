/*
 * Runs self-checks on an empty motherboard fan session and reports each one through check(name,
 * passed). A control core with stub hardware delegates that count calls is started and shut down.
 * The code then reloads the saved record and asks whether the legacy journal may be retired under
 * a changed identity. After that it starts a fresh session and confirms that altered records are
 * refused.
 */
using System.Text.Json;

namespace QuateRen.SensorHost;

internal static class MotherboardEmptySessionChecks
{
    internal static void Run(Action<string, bool> check)
    {
        // The actual identity; its machine key is also passed to every control core and retirement
        // call.
        var machine = new string('A', 64); var actual = new Nct6687DrIdentity(machine, "MSI", "PRO X870E-P WIFI (MS-7E70)",
            "2.0", "/lpc/nct6687dr/0", "NCT6687DR", 0x92, 0x2e, 0x0296,
            "1D76DE7080BCAA8B568AC2A5D4F36F35D07954B57CF24007E0669A5B707C640E");
        // Differs from actual only in the assembly hash, so the first session is recorded under a
        // different identity digest.
        var newer = actual with { AssemblySha256 = new string('B', 64) };
        int hardwareCalls = 0;
        MotherboardFanProtectedState? saved = null;
        // Every hardware delegate increments hardwareCalls, and the save delegate keeps the last
        // persisted state in saved.
        MotherboardFanControlCore CreateControlCore(string digest, string epoch) => new(
            [new MotherboardFanChannel("CPU Fan", "cpu", "rpm", true, false, 0)],
            digest, epoch, new MotherboardFanOwner(42, 123456, new string('C', 64)),
            _ => { hardwareCalls++; return "{}"; }, (_, _) => hardwareCalls++, (_, _) => { hardwareCalls++; return true; },
            (_, _) => { hardwareCalls++; return true; }, (_, _) => { hardwareCalls++; return true; }, state => saved = state,
            () => new Fence(), () => true, null, machine);
        var epoch = Guid.NewGuid().ToString("N");
        var standard = CreateControlCore(IdentityDigest(newer), epoch);
        standard.RecoverBeforeStart(DateTime.UtcNow);
        standard.Shutdown(DateTime.UtcNow);
        // Serializing and then parsing checks the record as it would be read back, not the
        // in-memory object.
        var protectedState = MotherboardFanControlCore.ParseProtectedState(JsonSerializer.Serialize(saved, MotherboardFanControlFiles.JsonOptions));
        check("real startup/shutdown creates empty completed inhibited record without hardware calls",
            protectedState.Inhibited && !protectedState.RecoveryPending && protectedState.ControlIds.Length == 0 && protectedState.BaselineJson == "" && hardwareCalls == 0);

        // Kept to show that the retirement decision leaves the record unchanged.
        var before = JsonSerializer.Serialize(protectedState);
        var retired = CanRetire(protectedState, actual);
        check("empty clean shutdown across provider update may start a fresh session", retired);
        check("retirement decision preserves original record bytes", JsonSerializer.Serialize(protectedState) == before);
        if (retired)
        {
            epoch = Guid.NewGuid().ToString("N");
            // Uses the actual identity digest and a new epoch, so the saved record must show both.
            var fresh = CreateControlCore(IdentityDigest(actual), epoch).RecoverBeforeStart(DateTime.UtcNow);
            check("fresh current session persists new identity in Auto without touching hardware",
                fresh.State == "monitoring" && saved!.HardwareIdentity == IdentityDigest(actual)
                && saved.Epoch != protectedState.Epoch && !saved.Inhibited && hardwareCalls == 0);
        }
        else
        {
            // Reports the dependent check as failed instead of leaving it out.
            check("fresh current session persists new identity in Auto without touching hardware", false);
        }
        // Each check below changes one field of the accepted record, and every one must be
        // refused.
        check("pending empty record cannot retire", !CanRetire(protectedState with { RecoveryPending = true }));
        check("wrong machine cannot retire", !CanRetire(protectedState with { MachineKey = new string('D', 64) }));
        check("unreviewed currently attached controller cannot retire", !CanRetire(protectedState, actual with { Chip = "other" }));
        check("nonempty prior baseline retains strict identity refusal", !CanRetire(protectedState with { ControlIds = new[] { "cpu" }, BaselineJson = "{}", BaselineSha256 = MotherboardFanControlCore.Digest("{}") }));
        check("fault or conflict remains blocked", !CanRetire(protectedState with { FirstFaultReason = "ownership-conflict" }));
        check("fault timestamp remains blocked", !CanRetire(protectedState with { FirstFaultUtc = DateTime.UtcNow }));
        check("fault control remains blocked", !CanRetire(protectedState with { FirstFaultControlId = "cpu" }));
        check("thermal latch remains blocked", !CanRetire(protectedState with { ThermalLatched = true }));
        check("uncompleted session cannot retire", !CanRetire(protectedState with { Inhibited = false }));
        check("unpublished session cannot retire", !CanRetire(protectedState with { Sequence = 0 }));

        // Any InvalidDataException counts as refusal; when no identity is given, actual is used.
        bool CanRetire(MotherboardFanProtectedState value, Nct6687DrIdentity? current = null)
        {
            try { return MotherboardFanHostSession.CanRetireCompletedLegacyJournal(value, current ?? actual, machine); }
            catch (InvalidDataException) { return false; }
        }
    }

    /// <summary>
    /// Digest of the identity's default JSON serialization, compared with the digest stored in
    /// saved records.
    /// </summary>
    internal static string IdentityDigest(Nct6687DrIdentity value) =>
        MotherboardFanControlCore.Digest(JsonSerializer.Serialize(value));

    /// <summary>
    /// No-op fence for the control core's fence factory.
    /// </summary>
    private sealed class Fence : IDisposable
    {
        public void Dispose() { }
    }
}

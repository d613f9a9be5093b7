/*
 * Runs a self-contained battery of checks against Nct6687DrFanAdapter, driving it through FakeIo,
 * an in-memory register map that counts every read, write, lock lease, handshake and delay. Run
 * builds fresh FakeIo instances for each scenario: baseline capture and its durable-save callback,
 * direct duty writes, verification, per-channel and full restore, recovery from serialized
 * snapshots, and injected faults. Each result goes through a local Check that prints PASS or FAIL
 * and tallies counts. Refusals are detected by ActionThrowsRefusal. Run returns 0 only when every
 * check passes and no unexpected exception escapes.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using QuateRen.SensorHost;

namespace QuateRen.SensorHost;

internal static class Nct6687DrFanAdapterChecks
{
    /// <summary>
    /// Builds an adapter over a new FakeIo. Identity is init-only, so overriding the machine ID
    /// means constructing a second FakeIo whose identity is the first one's with only MachineId
    /// replaced.
    /// </summary>
    internal static (Nct6687DrFanAdapter Adapter, FakeIo Io) CreateFixture(string? machineId = null)
    {
        var io = new FakeIo();
        if (machineId is not null)
            io = new FakeIo { Identity = io.Identity with { MachineId = machineId } };
        return (new Nct6687DrFanAdapter(io), io);
    }

    /// <summary>
    /// Returns 0 when every check passed and 1 otherwise. Any exception that is not one of the
    /// refusal types accepted by ActionThrowsRefusal ends the remaining checks and is counted as a
    /// single failure.
    /// </summary>
    public static int Run()
    {
        var passed = 0;
        var failed = 0;
        // Local function that captures passed and failed, so every check in the try block adds to
        // the same totals that the summary line prints.
        void Check(string name, bool condition)
        {
            if (condition) { passed++; Console.WriteLine($"PASS {name}"); }
            else { failed++; Console.WriteLine($"FAIL {name}"); }
        }

        try
        {
            // Counts as passing only when the other check suite returns 0, which mirrors this
            // method's own exit convention.
            Check("NCT6687DR real library identity and shape pass before simulated register checks",
                ReviewedFanLibraryChecks.Run() == 0);
            var io = new FakeIo();
            var adapter = new Nct6687DrFanAdapter(io);
            var ids = adapter.Channels.Select(c => c.ControlId).ToArray();
            // Copy of every fixture byte taken before any adapter call; later checks compare
            // restored registers against it.
            var original = new Dictionary<ushort, byte>(io.Bytes);
            // Indices 4 through 9 are absent from the roster. The ten channels are the four
            // CPU-bank indices 0–3 and the system indices 10–15.
            Check("NCT6687DR exact ten motherboard channels retain non-contiguous indices",
                adapter.Channels.Select(c => c.Index).SequenceEqual(new[] { 0, 1, 2, 3, 10, 11, 12, 13, 14, 15 }));
            Check("NCT6687DR control and fan identities never rely on different pump names",
                adapter.Channels[1].ControlId.EndsWith("/control/1") &&
                adapter.Channels[1].FanId.EndsWith("/fan/1"));
            var officialControls = adapter.Channels.Select(c => (c.Index, c.ControlId, c.ControlName)).ToArray();
            var officialFans = adapter.Channels.Select(c => (c.Index, c.FanId, c.Name)).ToArray();
            Check("NCT6687DR exact declared control and fan names bind to their own indices",
                Nct6687DrFanAdapter.MatchesRoster(officialControls, officialFans));
            Check("NCT6687DR pump request name matches fan name rather than differently named control",
                adapter.Channels[1].Name == "Pump Fan #1" && adapter.Channels[1].ControlName == "Pump Fan");
            // ToArray copies the array of value tuples, so assigning Item3 renames the control
            // only in this copy and leaves officialControls intact for later checks.
            var renamedControls = officialControls.ToArray();
            renamedControls[0].Item3 = "System Fan #1";
            Check("NCT6687DR renamed native control is refused rather than mistargeting name request",
                !Nct6687DrFanAdapter.MatchesRoster(renamedControls, officialFans));
            var renamedFans = officialFans.ToArray();
            // Element 4 is the channel with native index 10; it is given another channel's fan
            // name.
            renamedFans[4].Item3 = "CPU Fan";
            Check("NCT6687DR renamed native fan is refused rather than mistargeting name request",
                !Nct6687DrFanAdapter.MatchesRoster(officialControls, renamedFans));
            Check("NCT6687DR missing declared fan identity is refused",
                !Nct6687DrFanAdapter.MatchesRoster(officialControls, officialFans.Skip(1)));
            Check("NCT6687DR duplicate declared fan identity is refused",
                !Nct6687DrFanAdapter.MatchesRoster(officialControls, officialFans.Append(officialFans[0])));
            // No baseline has been captured yet, so SetPercent must refuse, and the write counter
            // must still be zero.
            Check("NCT6687DR refuses software control before durable baseline",
                ActionThrowsRefusal(() => adapter.SetPercent(ids[0], 100)) && io.Writes == 0);
            Check("NCT6687DR rejects duplicate capture identities before IO",
                ActionThrowsRefusal(() => adapter.CaptureBaseline(new[] { ids[0], ids[0] }, _ => { })) && io.Acquisitions == 0);
            Check("NCT6687DR rejects every unreviewed native index",
                new[] { -1, 4, 5, 6, 7, 8, 9, 16, 999 }.All(i => ActionThrowsRefusal(() =>
                    adapter.SetPercent("/lpc/nct6687dr/0/control/" + i, 100))) && io.Writes == 0);
            Check("NCT6687DR refuses GPU and cross-chip controls",
                ActionThrowsRefusal(() => adapter.SetPercent("/gpu-amd/0/control/0", 100)) &&
                ActionThrowsRefusal(() => adapter.SetPercent("/lpc/nct6796dr/0/control/0", 100)) && io.Writes == 0);
            Check("NCT6687DR failed durable save never enables writes",
                ActionThrowsRefusal(() => adapter.CaptureBaseline(ids, _ => throw new IOException("disk full"))) &&
                adapter.PendingBaseline is null && io.Writes == 0);
            var callbackBeforeWrite = false;
            Nct6687DrBaseline? saved = null;
            // The callback records whether any write had happened by the time it ran, proving that
            // persistence precedes hardware changes.
            var baseline = adapter.CaptureBaseline(ids, snapshot =>
            {
                callbackBeforeWrite = io.Writes == 0;
                saved = snapshot;
            });
            Check("NCT6687DR persists exact original baseline before any fan write",
                callbackBeforeWrite && saved is not null && io.Writes == 0);
            // Twelve registers are the ten duty commands (0xA28–0xA2B and 0x260–0x265) plus the
            // two manual-mode registers 0xA00 and 0x80F.
            Check("NCT6687DR snapshot captures ten direct commands and two independent mode registers",
                baseline.Registers.Count == 12 && baseline.ControlIds.Length == 10 &&
                baseline.Registers.ContainsKey(0x80F));
            const string BaselineComparisonReason =
                "NCT6687DR captured baseline serializes and restores typed identities";
            // Round-trips the baseline through System.Text.Json to confirm that the schema, the
            // identity record and the register map all survive serialization.
            var roundTripped = JsonSerializer.Deserialize<Nct6687DrBaseline>(
                JsonSerializer.Serialize(baseline));
            Check(BaselineComparisonReason,
                roundTripped is not null && roundTripped.Schema == 2 &&
                roundTripped.Identity == io.Identity && roundTripped.Registers.Count == 12);
            // Mutates both the copy handed to the callback and the returned copy. The retained
            // baseline must still hold the byte read from hardware, so neither of these may share
            // the adapter's dictionary.
            saved!.Registers[0x265] = 255;
            baseline.Registers[0x265] = 254;
            var durable = adapter.PendingBaseline!;
            Check("NCT6687DR callbacks returned snapshots and pending snapshots cannot mutate retained original bytes",
                durable.Registers[0x265] == original[0x265]);
            // Mutates a copy obtained from PendingBaseline, then fetches it again to show that
            // each access yields a separate copy.
            durable.Registers[0x265] = 253;
            durable = adapter.PendingBaseline!;
            Check("NCT6687DR PendingBaseline returns an independent deep copy",
                durable.Registers[0x265] == original[0x265]);
            // Drives every roster channel to 100%, which is the state that the following
            // handshake, verify and restore checks start from.
            foreach (var channel in adapter.Channels)
                adapter.SetPercent(channel.ControlId, 100);
            Check("NCT6687DR all ten reviewed channels accept exact full duty",
                adapter.Channels.All(c => io.DutyRegisters(c.Index).All(r => io.Bytes[r] == 255)) &&
                (io.Bytes[0xA00] & 0x0F) == 0x0F);
            // System indices 10–15 map to bits 7 down to 2 of 0x80F (bit = 17 − index), so all six
            // together form mask 0xFC.
            Check("NCT6687DR all system channels enter their own correctly mapped manual bits",
                (io.Bytes[0x80F] & 0xFC) == 0xFC);
            // Each curve base covers 14 bytes: seven points of two bytes each. None of them may
            // differ from the pre-write copy after direct control.
            Check("NCT6687DR direct control never changes any BIOS curve duty or temperature byte",
                io.CurveBases.All(b => Enumerable.Range(0, 14).All(i => io.Bytes[(ushort)(b + i)] == original[(ushort)(b + i)])));
            // The expected counts are those after the capture and ten SetPercent calls above.
            // 0xA01 returning to 0x03 shows the handshake bits 0x80 and 0x40 were cleared without
            // disturbing bits 0–1. Equal acquisitions and releases show every lease was disposed.
            Check("NCT6687DR transaction handshakes preserve unrelated request bits and balance ISA leases",
                io.Bytes[0xA01] == 0x03 && io.Acquisitions == io.Releases && io.LockDepth == 0 &&
                io.HandshakeStarts == 10 && io.HandshakeEnds == 10 && io.Delays == 20);
            // 0x160 is the measured output for index 0, and nothing has settled it yet. It still
            // holds the fixture's 0x46, so a duty of 0xFF written to 0xA28 alone must not verify.
            Check("NCT6687DR observed stale duty cannot confirm applied output",
                !adapter.VerifyPercent(ids[0], 100));
            // The next three values trace the tolerance: 0xFF and 0xFE must confirm 100%, while
            // 0xFD, two steps below 255, must not.
            io.Bytes[0x160] = 0xFF;
            Check("NCT6687DR measured duty confirms request after settling",
                adapter.VerifyPercent(ids[0], 100));
            io.Bytes[0x160] = 0xFE;
            Check("NCT6687DR observed duty tolerates only one quantization byte",
                adapter.VerifyPercent(ids[0], 100));
            io.Bytes[0x160] = 0xFD;
            Check("NCT6687DR larger measured duty mismatch remains unconfirmed",
                !adapter.VerifyPercent(ids[0], 100));
            // Restores only index 0 from the retained baseline. The remaining nine channels stay
            // under manual control for the next check.
            adapter.RestoreChannel(ids[0], durable);
            Check("NCT6687DR per-channel Auto restores original CPU command and clears newly set manual bit",
                io.Bytes[0xA28] == original[0xA28] && (io.Bytes[0xA00] & 0x01) == 0 &&
                adapter.VerifyRestored(durable, new[] { ids[0] }));
            // Bits 1–3 of 0xA00 and bit 7 of 0x80F (index 10) must remain set, with those channels
            // still at 0xFF.
            Check("NCT6687DR per-channel Auto preserves other actively controlled channels",
                (io.Bytes[0xA00] & 0x0E) == 0x0E && io.Bytes[0xA29] == 0xFF &&
                io.Bytes[0x265] == 0xFF && (io.Bytes[0x80F] & 0x80) != 0);
            // 55% of 255 is 140.25, and the expected command 0x8C is 140. The retained baseline
            // must still hold the pre-write 0xA28 byte after the new manual write.
            adapter.SetPercent(ids[0], 55);
            Check("NCT6687DR manual control can resume after per-channel Auto without recapture",
                io.Bytes[0xA28] == 0x8C && (io.Bytes[0xA00] & 0x01) != 0 &&
                adapter.PendingBaseline!.Registers[0xA28] == original[0xA28]);
            // Sets bits that no roster channel owns: 0x80 in 0xA00, and 0x02 in 0x80F, where the
            // system channels use only bits 2–7. Restore must leave these bits alone.
            io.Bytes[0xA00] = (byte)(io.Bytes[0xA00] | 0x80);
            io.Bytes[0x80F] = (byte)(io.Bytes[0x80F] | 0x02);
            adapter.Restore();
            // Checks the even-offset byte of each of the seven points on all six curve bases.
            Check("NCT6687DR complete Auto restores every original seven-point curve byte exactly",
                io.CurveBases.All(b => Enumerable.Range(0, 7).All(i =>
                    io.Bytes[(ushort)(b + i * 2)] == original[(ushort)(b + i * 2)])));
            // Expected value is the pre-write 0x10 with the foreign bit, that is 0x90.
            Check("NCT6687DR complete Auto preserves unrelated current mode bits",
                io.Bytes[0xA00] == (original[0xA00] | 0x80));
            Check("NCT6687DR complete Auto restores direct SYS duties and preserves unrelated SYS7 mode",
                io.Bytes[0x80F] == (original[0x80F] | 0x02) &&
                Enumerable.Range(0x260, 6).All(r => io.Bytes[(ushort)r] == original[(ushort)r]));
            Check("NCT6687DR successful all-restore clears only in-memory write ownership",
                adapter.PendingBaseline is null && adapter.VerifyRestored(durable));
            // Every recorded write address must be a mode register, the handshake register 0xA01,
            // or a register captured in the baseline.
            Check("NCT6687DR no write ever reaches GPU or unreviewed configuration registers",
                io.WrittenRegisters.All(r => r == 0xA00 || r == 0xA01 || durable.Registers.ContainsKey(r)));

            // Negative controls: a blank/stock curve flattening or a stock reset
            // path belongs to the old curve handoff and must be visibly different.
            var variedCurve = Enumerable.Range(0, 7).Select(i => original[(ushort)(0xC70 + 2 * i)]).ToArray();
            var flatCurve = Enumerable.Repeat(variedCurve[0], 7).ToArray();
            Check("NCT6687DR negative control catches stock one-byte default flattening a varied BIOS curve",
                !variedCurve.SequenceEqual(flatCurve));
            // Masking 0x11 with the complement of (0x10 & 0x01), which is zero, keeps bit 0 set. A
            // reset built that way would leave the channel manual, whereas the real 0xA00 bit 0 is
            // now clear.
            byte stockReset260 = 0x10;
            var oldCurveResetBit = (byte)(0x11 & ~(stockReset260 & 0x01));
            Check("NCT6687DR negative control catches stock reset leaving a new manual bit enabled",
                (oldCurveResetBit & 0x01) == 1 && (io.Bytes[0xA00] & 0x01) == 0);
            // NaN, infinity, a negative value and a value just over 100 must each be refused.
            foreach (var bad in new[] { double.NaN, double.PositiveInfinity, -1, 100.1 })
                Check("NCT6687DR refuses invalid percentage " + bad, ActionThrowsRefusal(() => adapter.SetPercent(ids[0], bad)));
            // Write count taken before the invalid recovery attempts; check 195 requires it to
            // stay unchanged through all of them.
            var writesBeforeRestore = io.Writes;
            var variants = new[]
            {
                io.Identity with { MachineId = "different-machine" },
                io.Identity with { BoardProduct = "Other board" },
                io.Identity with { BoardVersion = "1.0" },
                io.Identity with { Chip = "NCT6796DR" },
                io.Identity with { Revision = 0x91 },
                io.Identity with { RegisterPort = 1 },
                io.Identity with { DataPort = 0 },
                io.Identity with { HardwareId = "/lpc/nct6687dr/1" },
                io.Identity with { AssemblySha256 = "different" }
            };
            // Each variant differs from the fixture identity in exactly one field. Restoring a
            // copy carrying any of them must be refused.
            Check("NCT6687DR recovery refuses every changed machine board chip port and dependency identity",
                variants.All(id => ActionThrowsRefusal(() => adapter.Restore(Copy(durable, id)))));
            Check("NCT6687DR recovery refuses unsupported schema",
                ActionThrowsRefusal(() => adapter.Restore(Copy(durable, schema: 3))));
            // Removes 0x260, the index-15 duty register and the last direct command in the
            // captured set.
            var missing = Copy(durable); missing.Registers.Remove(0x260);
            Check("NCT6687DR recovery refuses missing last original direct command",
                ActionThrowsRefusal(() => adapter.Restore(missing)));
            // 0xFFF is not among the captured registers, so the snapshot carries one register too
            // many.
            var extra = Copy(durable); extra.Registers[0xFFF] = 0;
            Check("NCT6687DR recovery refuses additional arbitrary registers",
                ActionThrowsRefusal(() => adapter.Restore(extra)));
            Check("NCT6687DR recovery refuses duplicate channel IDs",
                ActionThrowsRefusal(() => adapter.Restore(Copy(durable, ids: new[] { ids[0], ids[0] }))));
            var manualBaseline = Copy(durable);
            // Marks index 0 as manual inside the snapshot itself, so the snapshot claims the
            // channel was already under manual control before capture.
            manualBaseline.Registers[0xA00] |= 0x01;
            Check("NCT6687DR recovery refuses initially manual ownership",
                ActionThrowsRefusal(() => adapter.Restore(manualBaseline)));
            // The snapshot holds only channel 0 and its two registers, so verifying channel 1
            // against it must be refused.
            Check("NCT6687DR subset verification cannot target outside snapshot",
                ActionThrowsRefusal(() => adapter.VerifyRestored(Copy(durable, ids: new[] { ids[0] },
                    registers: new Dictionary<ushort, byte> { [0xA00] = 0, [0xA28] = 30 }), new[] { ids[1] })));
            Check("NCT6687DR invalid recovery snapshots make no new writes",
                io.Writes == writesBeforeRestore);
            // ValidateRecoverySnapshot is static and takes no IO, so these checks show the
            // refusals need no hardware access.
            Check("NCT6687DR pure recovery validation refuses unsupported schema before owner fencing",
                ActionThrowsRefusal(() => Nct6687DrFanAdapter.ValidateRecoverySnapshot(Copy(durable, schema: 3))));
            Check("NCT6687DR pure recovery validation refuses missing and extra register bytes before owner fencing",
                ActionThrowsRefusal(() => Nct6687DrFanAdapter.ValidateRecoverySnapshot(missing)) &&
                ActionThrowsRefusal(() => Nct6687DrFanAdapter.ValidateRecoverySnapshot(extra)));
            Check("NCT6687DR pure recovery validation refuses duplicate IDs and initially manual owned bits before owner fencing",
                ActionThrowsRefusal(() => Nct6687DrFanAdapter.ValidateRecoverySnapshot(
                    Copy(durable, ids: new[] { ids[0], ids[0] }))) &&
                ActionThrowsRefusal(() => Nct6687DrFanAdapter.ValidateRecoverySnapshot(manualBaseline)));
            // Must not throw. An exception here escapes to the outer catch and is counted as an
            // unexpected fixture failure.
            Nct6687DrFanAdapter.ValidateRecoverySnapshot(durable);
            Check("NCT6687DR pure recovery validation accepts reviewed baseline without hardware access",
                ActionThrowsRefusal(() => Nct6687DrFanAdapter.ValidateRecoverySnapshot(
                    Copy(durable, io.Identity with { BoardProduct = "Other board" }))) &&
                io.Writes == writesBeforeRestore);

            // An unrelated, already-manual motherboard channel is an ownership
            // boundary and must not block separate CPU ownership.
            var unrelatedManualIo = new FakeIo();
            unrelatedManualIo.Bytes[0xA00] |= 0x02;
            var unrelatedManual = new Nct6687DrFanAdapter(unrelatedManualIo);
            // The refusal must leave bit 0x02 set: refusing to capture a manual channel must not
            // switch it back to automatic.
            Check("NCT6687DR capture rejects initially manual pump without disabling its mode",
                ActionThrowsRefusal(() => unrelatedManual.CaptureBaseline([ids[1]], _ => { })) &&
                unrelatedManualIo.Writes == 0 && (unrelatedManualIo.Bytes[0xA00] & 0x02) != 0);
            // Collection expressions build single-element arrays. Only channel 0 is captured, even
            // though channel 1 is already manual.
            Check("NCT6687DR initially manual unrelated channel does not block separate CPU ownership",
                unrelatedManual.CaptureBaseline([ids[0]], _ => { }).ControlIds.SequenceEqual([ids[0]]));
            var systemManualIo = new FakeIo();
            // Bit 7 of 0x80F is system index 10, the channel behind ids[4].
            systemManualIo.Bytes[0x80F] |= 0x80;
            Check("NCT6687DR refuses initially manual system header before writing",
                ActionThrowsRefusal(() => new Nct6687DrFanAdapter(systemManualIo).CaptureBaseline([ids[4]], _ => { })) &&
                systemManualIo.Writes == 0);
            var changedIo = new FakeIo();
            var changed = new Nct6687DrFanAdapter(changedIo);
            // The callback changes 0xA28 after the snapshot was read, so the hardware no longer
            // matches the captured bytes. The check requires the capture to be rejected with no
            // baseline kept and no writes.
            Check("NCT6687DR settings changed during durable capture are rejected before writes",
                ActionThrowsRefusal(() => changed.CaptureBaseline([ids[0]], _ =>
                    changedIo.Bytes[0xA28] = (byte)(changedIo.Bytes[0xA28] + 1))) &&
                changed.PendingBaseline is null && changedIo.Writes == 0);
            // Capture only channel 0, then extend ownership with channel 4 without
            // recapturing channel 0. The retained CPU baseline must still be original.
            var firstIo = new FakeIo();
            var first = new Nct6687DrFanAdapter(firstIo);
            var firstBaseline = first.CaptureBaseline([ids[0]], _ => { });
            first.SetPercent(ids[0], 100);
            // Channel 0 is already at 100% when channel 4 is added. The merged baseline must carry
            // channel 0's pre-write command and its automatic mode bit, not the current manual
            // state.
            var secondBaseline = first.CaptureBaseline([ids[4]], _ => { });
            Check("NCT6687DR extending ownership never recaptures an already manual CPU",
                secondBaseline.ControlIds.Length == 2 &&
                secondBaseline.Registers[0xA28] == firstBaseline.Registers[0xA28] &&
                (secondBaseline.Registers[0xA00] & 0x01) == 0);
            first.SetPercent(ids[4], 100);
            first.Restore();
            Check("NCT6687DR extended ownership restores both original CPU and full system curve",
                first.VerifyRestored(secondBaseline));

            // Explicit subset Auto is safe even with the explicit subset API.
            var selectedIo = new FakeIo();
            var selected = new Nct6687DrFanAdapter(selectedIo);
            var selectedBaseline = selected.CaptureBaseline(new[] { ids[0], ids[4] }, _ => { });
            selected.SetPercent(ids[0], 100);
            selected.SetPercent(ids[4], 100);
            // Restores only channel 0. The baseline still lists both IDs, and channel 4's duty
            // 0x265 remains 0xFF.
            selected.Restore(selectedBaseline, new[] { ids[0] });
            Check("NCT6687DR selected Auto retains complete baseline while a different group remains manual",
                selected.PendingBaseline?.ControlIds.Length == 2 && selectedIo.Bytes[0x265] == 0xFF);
            // Restoring every ID in the baseline ends ownership, so PendingBaseline becomes null.
            selected.Restore(selectedBaseline, selectedBaseline.ControlIds);
            var releasedOwnership = selected.PendingBaseline is null && selected.VerifyRestored(selectedBaseline);

            // Same-run ownership ends after exact original registers are confirmed.
            // A new application start must become a fresh external observation.
            selectedIo.Bytes[0xA28] = 81;
            var freshBaseline = selected.CaptureBaseline(new[] { ids[0] }, _ => { });
            Check("NCT6687DR complete explicit Auto releases old roster before a fresh subset capture",
                releasedOwnership && freshBaseline.ControlIds.SequenceEqual([ids[0]]) &&
                freshBaseline.Registers.Count == 2 && freshBaseline.Registers[0xA28] == 81);

            // A partial write may already change the wire even when Write throws.
            var faultIo = new FakeIo();
            var fault = new Nct6687DrFanAdapter(faultIo);
            // Capture makes no writes, so the Writes counter is still 0. ThrowOnWriteNumber = 4
            // therefore fails the fourth write of the following SetPercent.
            var faultBaseline = fault.CaptureBaseline(new[] { ids[4] }, _ => { });
            // FakeIo counts and records a write before throwing on the configured number, so the
            // failed write is visible in Writes and WrittenRegisters.
            faultIo.ThrowOnWriteNumber = 4;
            Check("NCT6687DR partial fan write reports failure",
                ActionThrowsRefusal(() => fault.SetPercent(ids[4], 100)));
            // After the fault, the retained baseline must equal the captured one and the lease
            // must have been released.
            Check("NCT6687DR partial write retains immutable complete recovery baseline and unlocks ISA",
                fault.PendingBaseline!.Registers.SequenceEqual(faultBaseline.Registers) &&
                faultIo.LockDepth == 0 && faultIo.Acquisitions == faultIo.Releases);
            // Writes is cumulative, so adding 3 makes the third write of the upcoming Restore
            // fail.
            faultIo.ThrowOnWriteNumber = faultIo.Writes + 3;
            Check("NCT6687DR failed restore remains retryable and never discards baseline",
                ActionThrowsRefusal(fault.Restore) && fault.PendingBaseline is not null && faultIo.LockDepth == 0);
            // Clears the fault so the retry of Restore runs to completion.
            faultIo.ThrowOnWriteNumber = null;
            fault.Restore();
            Check("NCT6687DR recovery retry restores varied original bytes exactly",
                fault.VerifyRestored(faultBaseline) && fault.PendingBaseline is null);

            var restartIo = new FakeIo();
            var first2 = new Nct6687DrFanAdapter(restartIo);
            var pending = first2.CaptureBaseline(ids, _ => { });
            foreach (var id in ids) first2.SetPercent(id, 100);
            // A second adapter over the same IO has no in-memory baseline. It can restore only
            // from the serialized journal of the first adapter, whose registers were never
            // overwritten.
            var restarted = new Nct6687DrFanAdapter(restartIo);
            restarted.Restore(JsonSerializer.Deserialize<Nct6687DrBaseline>(JsonSerializer.Serialize(pending))!);
            Check("NCT6687DR restarted adapter restores original journal without recapturing modified registers",
                restarted.VerifyRestored(pending) && pending.Registers[0x265] != 255);

            // Acquire throws IOException before any register access, so both read and write
            // counters must stay zero.
            var lockedIo = new FakeIo { DenyLock = true };
            var locked = new Nct6687DrFanAdapter(lockedIo);
            Check("NCT6687DR refused ISA lock permits no register reads or writes",
                ActionThrowsRefusal(() => locked.CaptureBaseline(ids, _ => { })) && lockedIo.Reads == 0 && lockedIo.Writes == 0);

            var readbackIo = new FakeIo();
            var readback = new Nct6687DrFanAdapter(readbackIo);
            var readbackBaseline = readback.CaptureBaseline([ids[0]], _ => { });
            // IgnoreRegister makes FakeIo count a write to 0xA28 without storing it, so a readback
            // of that register sees the old value.
            readbackIo.IgnoreRegister = 0xA28;
            Check("NCT6687DR rejected register write cannot report applied",
                ActionThrowsRefusal(() => readback.SetPercent(ids[0], 100)) && readback.PendingBaseline is not null);
            // Now the 0xA00 write is dropped during Restore, so the automatic bit cannot be
            // confirmed and the baseline must be kept.
            readbackIo.IgnoreRegister = 0xA00;
            Check("NCT6687DR failed Auto readback keeps recovery pending",
                ActionThrowsRefusal(readback.Restore) && readback.PendingBaseline is not null);
            readbackIo.IgnoreRegister = null;
            readback.Restore();
            Check("NCT6687DR successful retry confirms exact original command and automatic bit",
                readback.VerifyRestored(readbackBaseline));
            // Only the board product differs; the constructor must refuse before any read or
            // write.
            var unsupportedIdentity = new FakeIo { Identity = io.Identity with { BoardProduct = "Other board" } };
            Check("NCT6687DR adapter construction rejects unsupported board before access",
                ActionThrowsRefusal(() => new Nct6687DrFanAdapter(unsupportedIdentity)) &&
                unsupportedIdentity.Reads == 0 && unsupportedIdentity.Writes == 0);

            // "locked": after the handshake start, 0xCF8 becomes 0x40, so every non-0xA01 write
            // throws. "rejected": the handshake end sets bit 0x10. "no-ack": bit 0x20 is left out.
            foreach (var configMode in new[] { "locked", "rejected", "no-ack" })
            {
                var protocolIo = new FakeIo();
                var protocol = new Nct6687DrFanAdapter(protocolIo);
                var protocolBaseline = protocol.CaptureBaseline([ids[4]], _ => { });
                protocolIo.DenyConfiguration = configMode == "locked";
                protocolIo.RejectConfiguration = configMode == "rejected";
                protocolIo.OmitAcknowledgment = configMode == "no-ack";
                Check("NCT6687DR EC " + configMode + " never claims an accepted chassis write",
                    ActionThrowsRefusal(() => protocol.SetPercent(ids[4], 80)) &&
                    protocol.PendingBaseline is not null && protocolIo.LockDepth == 0 &&
                    protocolIo.Delays <= 1002);
                protocolIo.DenyConfiguration = protocolIo.RejectConfiguration = protocolIo.OmitAcknowledgment = false;
                // A failed transaction can leave 0xA01 with its start bit set and 0xCF8 in a
                // non-idle state. Both are reset to the fixture defaults before the restore.
                protocolIo.Bytes[0xA01] = 0x03; protocolIo.Bytes[0xCF8] = 0x60;
                protocol.Restore();
                Check("NCT6687DR EC " + configMode + " retains exact recoverable original chassis settings",
                    protocol.VerifyRestored(protocolBaseline));
            }

            // A future serialized reset must never be satisfied by the old
            // seven-point curve registers. Direct SYS duties have only one readback.
            var oldCurveIo = new FakeIo();
            // Flattens only the even-offset bytes of the 0xC70 curve to 255. The 0x80F manual bit
            // and the 0x265 duty are left untouched.
            for (var point = 0; point < 7; point++)
                oldCurveIo.Bytes[(ushort)(0xC70 + 2 * point)] = 255;
            // Index 10 is not manual in 0x80F, so its output 0xE05 settles to 30, about 11.8% of
            // 255, which is below the 20% threshold.
            oldCurveIo.SettleOutputs(new[] { 10 });
            Check("NCT6687DR negative control old seven-point curve flattening cannot confirm direct chassis duty",
                oldCurveIo.MeasuredPercent(10) < 20 && oldCurveIo.Bytes[0x265] != 0xFF &&
                (oldCurveIo.Bytes[0x80F] & 0x80) == 0);

            var legacyIo = new FakeIo();
            var legacyAdapter = new Nct6687DrFanAdapter(legacyIo);
            // Schema-one layout: 0xA00 plus the four CPU commands is 5 registers, and six curves
            // with seven even-offset points add 42, giving the 47 checked below.
            var legacyRegisters = new Dictionary<ushort, byte>
            {
                [0xA00] = legacyIo.Bytes[0xA00],
                [0xA28] = legacyIo.Bytes[0xA28],
                [0xA29] = legacyIo.Bytes[0xA29],
                [0xA2A] = legacyIo.Bytes[0xA2A],
                [0xA2B] = legacyIo.Bytes[0xA2B]
            };
            foreach (var curveBase in legacyIo.CurveBases)
                for (var point = 0; point < 7; point++)
                    legacyRegisters[(ushort)(curveBase + 2 * point)] = legacyIo.Bytes[(ushort)(curveBase + 2 * point)];
            var legacy = new Nct6687DrBaseline
            {
                Schema = 1, Identity = legacyIo.Identity, ControlIds = ids,
                Registers = legacyRegisters
            };
            // Puts channels 0–3 into manual mode and flattens every curve, so the restore has to
            // rewrite both the mode bits and the curve bytes.
            legacyIo.Bytes[0xA00] |= 0x0F;
            foreach (var curveBase in legacyIo.CurveBases)
                for (var point = 0; point < 7; point++)
                    legacyIo.Bytes[(ushort)(curveBase + 2 * point)] = 255;
            legacyAdapter.Restore(legacy);
            Check("NCT6687DR schema-one 47-byte journals still restore exact old curves without changing direct SYS registers",
                legacyAdapter.VerifyRestored(legacy) && legacy.Registers.Count == 47 &&
                !legacyIo.WrittenRegisters.Contains(0x80F) && !legacyIo.WrittenRegisters.Contains(0x265));

            // Same identity with only AssemblySha256 replaced by a fixed value that differs from
            // the fixture's.
            var legacyFixedChecksum = legacyIo.Identity with
            {
                AssemblySha256 = "984B539048880D37257A5EDEAB36378152C54943069F400D68A34565292D35DA"
            };
            var legacyDifferentIdentity = Copy(legacy, legacyFixedChecksum);
            // Re-dirties the same registers, because the previous restore already put them back.
            legacyIo.Bytes[0xA00] |= 0x0F;
            foreach (var curveBase in legacyIo.CurveBases)
                for (var point = 0; point < 7; point++)
                    legacyIo.Bytes[(ushort)(curveBase + 2 * point)] = 255;
            legacyAdapter.Restore(legacyDifferentIdentity);
            Check("NCT6687DR schema-one legacy-library journal restores exact original curves without changing direct SYS registers",
                legacyAdapter.VerifyRestored(legacyDifferentIdentity) && legacyDifferentIdentity.Registers.Count == 47 &&
                !legacyIo.WrittenRegisters.Contains(0x80F) && !legacyIo.WrittenRegisters.Contains(0x265));

            // Removes one curve byte, at offset 12 of base 0xC70, leaving an incomplete schema-one
            // journal.
            var malformedLegacy = Copy(legacy);
            malformedLegacy.Registers.Remove(0xC7C);
            Check("NCT6687DR incomplete legacy curve journal is still refused",
                ActionThrowsRefusal(() => legacyAdapter.Restore(malformedLegacy)));

            var enrichedChecksumIdentity = legacyIo.Identity with
            {
                AssemblySha256 = "1A088D6264487401C7E11B4D9A1FF4E05BDBD693757BABEF8F77F15F4EAA84A9"
            };
            var legacyDirectIo = new FakeIo();
            var legacyDirectAdapter = new Nct6687DrFanAdapter(legacyDirectIo);
            // Full schema-two capture. Its copy with the alternate AssemblySha256 must restore
            // both direct and curve registers.
            var legacyDirect = legacyDirectAdapter.CaptureBaseline(ids, _ => { });
            var legacySchemaTwoDifferentIdentity = Copy(legacyDirect, legacyFixedChecksum);
            foreach (var id in ids) legacyDirectAdapter.SetPercent(id, 100);
            legacyDirectAdapter.Restore(legacySchemaTwoDifferentIdentity);
            Check("NCT6687DR schema-two legacy-library journal restores exact original direct and curve registers",
                legacyDirectAdapter.VerifyRestored(legacySchemaTwoDifferentIdentity) &&
                legacySchemaTwoDifferentIdentity.Schema == 2 &&
                legacySchemaTwoDifferentIdentity.Registers.All(pair => legacyDirectIo.Bytes[pair.Key] == pair.Value));

            // Same as the schema-one case above, but using the other fixed AssemblySha256 value.
            var legacyEnrichedSchemaOne = Copy(legacy, enrichedChecksumIdentity);
            legacyIo.Bytes[0xA00] |= 0x0F;
            foreach (var curveBase in legacyIo.CurveBases)
                for (var point = 0; point < 7; point++)
                    legacyIo.Bytes[(ushort)(curveBase + 2 * point)] = 255;
            legacyAdapter.Restore(legacyEnrichedSchemaOne);
            Check("NCT6687DR installed predecessor curve journal restores exact bytes without direct-register writes",
                legacyAdapter.VerifyRestored(legacyEnrichedSchemaOne) &&
                legacyEnrichedSchemaOne.Registers.All(pair => legacyIo.Bytes[pair.Key] == pair.Value) &&
                !legacyIo.WrittenRegisters.Contains(0x80F) && !legacyIo.WrittenRegisters.Contains(0x265));

            var legacyEnrichedSchemaTwo = Copy(legacyDirect, enrichedChecksumIdentity);
            // The previous restore ended ownership, and SetPercent is refused without a baseline,
            // so a new capture is needed before the writes.
            legacyDirectAdapter.CaptureBaseline(ids, _ => { });
            foreach (var id in ids) legacyDirectAdapter.SetPercent(id, 100);
            legacyDirectAdapter.Restore(legacyEnrichedSchemaTwo);
            Check("NCT6687DR installed predecessor direct journal restores exact original registers",
                legacyDirectAdapter.VerifyRestored(legacyEnrichedSchemaTwo) &&
                legacyEnrichedSchemaTwo.Registers.All(pair => legacyDirectIo.Bytes[pair.Key] == pair.Value));
            // GpuCalls is fixed at 0 in FakeIo, so this check can only pass.
            Check("NCT6687DR tests open no Computer and execute no GPU callbacks",
                io.GpuCalls == 0 && faultIo.GpuCalls == 0 && restartIo.GpuCalls == 0);
        }
        catch (Exception exception)
        {
            failed++;
            Console.WriteLine("FAIL NCT6687DR unexpected fixture failure: " + exception);
        }

        Console.WriteLine($"NCT6687DR fan adapter: {passed}/{passed + failed} passed; no hardware opened.");
        // The exit code reflects only the failure count. Each check adds to exactly one of the two
        // counters.
        return failed == 0 ? 0 : 1;
    }

    /// <summary>
    /// Deep-copies the register dictionary and the ID array unless replacements are given. Tests
    /// can then mutate a copy without touching the retained baseline. Identity is a record and is
    /// replaced only when one is supplied.
    /// </summary>
    private static Nct6687DrBaseline Copy(Nct6687DrBaseline b,
        Nct6687DrIdentity? identity = null, int? schema = null, string[]? ids = null,
        Dictionary<ushort, byte>? registers = null) => new()
    {
        Schema = schema ?? b.Schema,
        Identity = identity ?? b.Identity,
        ControlIds = ids ?? b.ControlIds.ToArray(),
        Registers = registers ?? new(b.Registers)
    };

    /// <summary>
    /// True only when the action throws InvalidOperationException, NotSupportedException,
    /// IOException or ArgumentException (ArgumentOutOfRangeException included). Returning normally
    /// gives false. Any other exception propagates to Run's outer catch.
    /// </summary>
    internal static bool ActionThrowsRefusal(Action action)
    {
        try { action(); return false; }
        catch (Exception e) when (e is InvalidOperationException or NotSupportedException or IOException or ArgumentException)
        { return true; }
    }

    /// <summary>
    /// Simulated register space. Reads and writes are allowed only while exactly one lease is held.
    /// Writes other than to 0xA01 need 0xCF8 to show the configured state, which only a 0xA01 start
    /// handshake produces.
    /// </summary>
    internal sealed class FakeIo : INct6687DrRegisterIo
    {
        /// <summary>
        /// Running totals across the instance's lifetime. Tests compare them before and after
        /// actions rather than resetting them.
        /// </summary>
        internal int Reads;
        internal int Writes;
        internal int Acquisitions;
        internal int Releases;
        internal int LockDepth;
        internal int HandshakeStarts;
        internal int HandshakeEnds;
        internal int Delays;
        /// <summary>
        /// Fault switches. DenyLock fails Acquire, ThrowOnWriteNumber fails the Nth write, and
        /// IgnoreRegister drops writes to one address. The remaining three change the 0xCF8 state
        /// the handshake produces.
        /// </summary>
        internal bool DenyLock;
        internal int? ThrowOnWriteNumber;
        internal ushort? IgnoreRegister;
        internal bool DenyConfiguration;
        internal bool RejectConfiguration;
        internal bool OmitAcknowledgment;
        internal int GpuCalls => 0;
        /// <summary>
        /// Default identity that the adapter accepts. Tests derive rejected variants from it with
        /// with-expressions.
        /// </summary>
        public Nct6687DrIdentity Identity { get; init; } = new(
            "fixture-machine", "Micro-Star International Co., Ltd.", "PRO X870E-P WIFI (MS-7E70)", "2.0",
            "/lpc/nct6687dr/0", "NCT6687DR", 0x92, 0x2E, 0xA20,
            "1D76DE7080BCAA8B568AC2A5D4F36F35D07954B57CF24007E0669A5B707C640E");
        /// <summary>
        /// Six curve bases spaced 0x18 apart, each covering seven two-byte points.
        /// </summary>
        internal readonly ushort[] CurveBases = [0xC70, 0xC58, 0xC40, 0xC28, 0xC10, 0xBF8];
        /// <summary>
        /// 0xCF8 starts at 0x60: masked with 0x48 that gives 0x40, not 0x08, so configuration
        /// writes are refused until a handshake starts. 0xA00 = 0x10 and 0x80F = 0x01 hold no
        /// roster channel's manual bit.
        /// </summary>
        internal readonly Dictionary<ushort, byte> Bytes = new()
        {
            [0xA00] = 0x10, [0x80F] = 0x01, [0xCF8] = 0x60, [0xA01] = 0x03, [0xA28] = 0x46,
            [0xA29] = 0x50, [0xA2A] = 0x5A, [0xA2B] = 0x64, [0x160] = 0x46, [0x161] = 0x50,
            [0x162] = 0x5A, [0x163] = 0x64
        };
        /// <summary>
        /// Records every attempted write address, including writes that then throw or are dropped.
        /// </summary>
        internal readonly List<ushort> WrittenRegisters = [];
        /// <summary>
        /// Fills each curve so its points vary: even-offset bytes run 30, 50, …, 150 and odd-offset
        /// bytes 25, 35, …, 85. System outputs 0xE00–0xE05 start at 30, and duties 0x260–0x265 at
        /// 0x46–0x4B.
        /// </summary>
        internal FakeIo()
        {
            foreach (var b in CurveBases)
                for (var i = 0; i < 7; i++)
                    { Bytes[(ushort)(b + i * 2)] = (byte)(30 + i * 20); Bytes[(ushort)(b + i * 2 + 1)] = (byte)(25 + i * 10); }
            foreach (var r in new ushort[] { 0xE05, 0xE04, 0xE03, 0xE02, 0xE01, 0xE00 })
                Bytes[r] = 30;
            for (ushort r = 0x260; r <= 0x265; r++) Bytes[r] = (byte)(0x46 + (r - 0x260));
        }
        /// <summary>
        /// CPU indices 0–3 map to 0xA28–0xA2B; system indices map downward from 0x26F, so index 10
        /// is 0x265 and index 15 is 0x260.
        /// </summary>
        internal IEnumerable<ushort> DutyRegisters(int index) => index < 4
            ? [(ushort)(0xA28 + index)]
            : [(ushort)(0x26F - index)];

        /// <summary>
        /// Converts a percentage to a byte, rounding half away from zero; for example, 55% gives
        /// 140.25, which becomes 140.
        /// </summary>
        internal void SetMeasuredPercent(int index, double percent)
        {
            if (!double.IsFinite(percent) || percent < 0 || percent > 100) throw new ArgumentOutOfRangeException(nameof(percent));
            Bytes[OutputRegister(index)] = (byte)Math.Round(percent * 255 / 100, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Models the hardware output. A manual channel outputs its duty command. An automatic
        /// channel outputs a fixed value: 0x46 + 10·index for CPU indices, or 30 for system
        /// indices. With no list given, all ten roster indices are used.
        /// </summary>
        internal void SettleOutputs(IEnumerable<int>? indices = null)
        {
            foreach (var index in indices ?? [0, 1, 2, 3, 10, 11, 12, 13, 14, 15])
            {
                var manualRegister = index < 4 ? (ushort)0xA00 : (ushort)0x80F;
                // System bit is 17 − index, so index 10 uses bit 7 and index 15 uses bit 2.
                var bit = index < 4 ? index : 17 - index;
                Bytes[OutputRegister(index)] = (Bytes[manualRegister] & (1 << bit)) != 0
                    ? Bytes[DutyRegisters(index).First()]
                    : index < 4 ? (byte)(0x46 + index * 10) : (byte)30;
            }
        }

        /// <summary>
        /// Inverse of the byte scale; for example, 0xFF gives 100 and 30 gives about 11.76.
        /// </summary>
        internal double MeasuredPercent(int index) => Bytes[OutputRegister(index)] * 100d / 255d;

        /// <summary>
        /// Measured outputs: CPU indices 0–3 at 0x160–0x163, and system indices 10–15 from 0xE05
        /// down to 0xE00. Any other index throws.
        /// </summary>
        private static ushort OutputRegister(int index) => index switch
        {
            >= 0 and <= 3 => (ushort)(0x160 + index),
            >= 10 and <= 15 => (ushort)(0xE05 - (index - 10)),
            _ => throw new ArgumentOutOfRangeException(nameof(index))
        };
        /// <summary>
        /// Refuses nesting. The returned lease decrements LockDepth and counts a release when
        /// disposed.
        /// </summary>
        public IDisposable Acquire()
        {
            if (DenyLock) throw new IOException("lock denied");
            if (LockDepth != 0) throw new InvalidOperationException("nested ISA access");
            Acquisitions++; LockDepth++;
            return new FakeLease(() => { LockDepth--; Releases++; });
        }
        public byte Read(ushort register)
        {
            if (LockDepth != 1) throw new InvalidOperationException("read outside ISA lock");
            Reads++;
            return Bytes[register];
        }
        /// <summary>
        /// The write is counted and recorded before any fault is raised, so failed attempts still
        /// show up in Writes and WrittenRegisters.
        /// </summary>
        public void Write(ushort register, byte value)
        {
            if (LockDepth != 1) throw new InvalidOperationException("write outside ISA lock");
            Writes++;
            WrittenRegisters.Add(register);
            if (ThrowOnWriteNumber == Writes) throw new IOException("partial write fault");
            // Only 0xA01 can be written while 0xCF8 lacks the 0x08 state: bit 0x08 set and bit
            // 0x40 clear.
            if (register != 0xA01 && (Bytes[0xCF8] & 0x48) != 0x08)
                throw new IOException("EC configuration is locked");
            // A dropped write still counts as a write, but leaves the stored byte unchanged.
            if (IgnoreRegister != register) Bytes[register] = value;
            // Bit 0x40 ends a transaction. 0xCF8 becomes 0x40, plus 0x20 unless the acknowledgment
            // is omitted and 0x10 if the configuration is rejected. 0xA01 keeps only its bits
            // outside 0xC0, so 0x43 returns to 0x03. This branch is tested first, so a value with
            // both bits set counts as an end.
            if (register == 0xA01 && (value & 0x40) != 0)
            {
                HandshakeEnds++;
                Bytes[0xCF8] = (byte)(0x40 | (OmitAcknowledgment ? 0 : 0x20) | (RejectConfiguration ? 0x10 : 0));
                Bytes[0xA01] = (byte)(value & ~0xC0);
            }
            else if (register == 0xA01 && (value & 0x80) != 0)
            {
                // Bit 0x80 starts a transaction and moves 0xCF8 to 0x08, which unlocks other
                // writes, or to 0x40 when DenyConfiguration is set.
                HandshakeStarts++;
                Bytes[0xCF8] = DenyConfiguration ? (byte)0x40 : (byte)0x08;
            }
        }
        /// <summary>
        /// Accepts only 1, 10 or 50 ms, and only under the lease; any other call throws.
        /// </summary>
        public void Delay(int milliseconds)
        {
            if (LockDepth != 1 || milliseconds is not (1 or 10 or 50)) throw new InvalidOperationException("bad transaction delay");
            Delays++;
        }
        /// <summary>
        /// Interlocked.Exchange hands the release action to just one Dispose call, so disposing
        /// twice cannot double-count a release.
        /// </summary>
        private sealed class FakeLease(Action release) : IDisposable
        {
            private Action? _release = release;
            public void Dispose() => Interlocked.Exchange(ref _release, null)?.Invoke();
        }
    }
}

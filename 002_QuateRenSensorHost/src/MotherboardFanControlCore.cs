using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.IO.Pipes;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;
using LibreHardwareMonitor.Hardware;

namespace QuateRen.SensorHost;

/// <summary>
/// Pure motherboard authority state machine. Hardware and persistence are
/// injected so every write/readback/recovery transition is unit-testable.
/// </summary>
internal sealed class MotherboardFanControlCore
{
    internal static readonly TimeSpan SampleFreshness = TimeSpan.FromSeconds(4);

    internal static readonly TimeSpan ReadbackDeadline = TimeSpan.FromSeconds(4);

    internal static readonly TimeSpan UnconfirmedWriteCeiling = TimeSpan.FromSeconds(12);

    private sealed record FanSpec(string Zone, bool Aggressive, int? Percent, bool Auto);

    private sealed record PendingWrite(int Percent, DateTime BeganUtc, DateTime WrittenUtc);

    private sealed record Request(string Epoch, string Id, string Digest, Dictionary<string, FanSpec> Specs);

    private readonly Dictionary<string, MotherboardFanChannel> _channels;
    private readonly Dictionary<string, FanSpec> _modes = new(StringComparer.Ordinal);
    private readonly Dictionary<string, double> _levels = new(StringComparer.Ordinal);
    private readonly Dictionary<string, PendingWrite> _pending = new(StringComparer.Ordinal);
    private readonly Dictionary<string, DateTime> _unconfirmedSince = new(StringComparer.Ordinal);
    private readonly HashSet<string> _seenRequestIds = new(StringComparer.Ordinal);
    private readonly string _hardwareIdentity;
    private readonly string _epoch;
    private readonly string _machineKey;
    private readonly MotherboardFanOwner _owner;
    private readonly Func<IReadOnlyList<string>, string> _captureBaseline;
    private readonly Action<string, int> _apply;
    private readonly Func<string, int, bool> _verifyPercent;
    private readonly Func<string, IReadOnlyList<string>, bool> _restore;
    private readonly Func<string, IReadOnlyList<string>, bool> _verifyRestored;
    private readonly Action<MotherboardFanProtectedState> _persist;
    private readonly Func<IDisposable?> _acquireFence;
    private readonly Func<bool> _guardianHealthy;
    private MotherboardFanProtectedState _state;
    private bool _started;
    private bool _terminated;
    private string _requestId = "";
    private string _requestDigest = "";
    private DateTime _lastTickUtc;

    internal MotherboardFanControlCore(
        IEnumerable<MotherboardFanChannel> channels, string hardwareIdentity, string epoch,
        MotherboardFanOwner owner, Func<IReadOnlyList<string>, string> captureBaseline,
        Action<string, int> apply, Func<string, int, bool> verifyPercent,
        Func<string, IReadOnlyList<string>, bool> restore, Func<string, IReadOnlyList<string>, bool> verifyRestored,
        Action<MotherboardFanProtectedState> persist, Func<IDisposable?> acquireFence, Func<bool> guardianHealthy,
        MotherboardFanProtectedState? existingState = null, string? machineKey = null)
    {
        var roster = channels.ToArray();
        // The roster holds 1 to 32 channels with unique, bounded names, control IDs and fan IDs.
        // The minimum percent must be 0 to 100.
        if (roster.Length is > 32 or 0 || roster.Any(c =>
            !Bound(c.Name, 128) || !Bound(c.ControlId, 256) || !Bound(c.FanId, 256) ||
            c.MinimumSafePercent is < 0 or > 100) ||
            roster.Select(c => c.Name).Distinct(StringComparer.Ordinal).Count() != roster.Length ||
            roster.Select(c => c.ControlId).Distinct(StringComparer.Ordinal).Count() != roster.Length ||
            roster.Select(c => c.FanId).Distinct(StringComparer.Ordinal).Count() != roster.Length ||
            !Bound(hardwareIdentity, 512) || !Guid.TryParseExact(epoch, "N", out _) ||
            owner.Pid <= 0 || owner.StartUtcTicks <= 0 || !HashValid(owner.ExecutableSha256))
            throw new ArgumentException("Motherboard fan identity is invalid or ambiguous.");
        _channels = roster.ToDictionary(c => c.Name, StringComparer.Ordinal);
        _hardwareIdentity = hardwareIdentity;
        _epoch = epoch;
        _owner = owner;
        _machineKey = machineKey ?? Digest(hardwareIdentity);
        if (!HashValid(_machineKey)) throw new ArgumentException("Machine identity is invalid.");
        _captureBaseline = captureBaseline;
        _apply = apply;
        _verifyPercent = verifyPercent;
        _restore = restore;
        _verifyRestored = verifyRestored;
        _persist = persist;
        _acquireFence = acquireFence;
        _guardianHealthy = guardianHealthy;
        _state = existingState is null ? FreshState() : Clone(existingState);
        ValidateState(_state);
        // Saved state must match this hardware and machine key, and must own only control IDs
        // still present in the roster.
        if (_state.HardwareIdentity != hardwareIdentity || _state.MachineKey != _machineKey ||
            _state.ControlIds.Any(id => !roster.Any(c => c.ControlId == id)))
            throw new InvalidDataException("Saved motherboard fan identity changed.");
        // All fans begin in Auto until a request arrives.
        foreach (var fan in roster) _modes[fan.Name] = new FanSpec("", false, null, true);
    }

    internal MotherboardFanProtectedState State => Clone(_state);
    internal bool HasPendingReadback => _pending.Count != 0;

    internal static MotherboardFanProtectedState ParseProtectedState(string json)
    {
        // Narrower than the command/guardian schema: protected JSON is machine
        // authority and must already be in one canonical writable form.
        using var document = MotherboardFanControlFiles.ParseObject(json, 131072);
        var state = document.RootElement.Deserialize<MotherboardFanProtectedState>(MotherboardFanControlFiles.JsonOptions)
            ?? throw new InvalidDataException("Missing protected fan state.");
        ValidateState(state);
        return Clone(state);
    }

    internal static bool GuardianIsFresh(
        MotherboardFanGuardianStatus? status, DateTime nowUtc, string expectedExecutableSha256,
        string epoch, Func<int, long, bool> processAlive, long previousSequence = -1) =>
        GuardianRejectionReason(status, nowUtc, expectedExecutableSha256, epoch, processAlive, previousSequence).Length == 0;

    internal static string GuardianRejectionReason(
        MotherboardFanGuardianStatus? status, DateTime nowUtc, string expectedExecutableSha256,
        string epoch, Func<int, long, bool> processAlive, long previousSequence = -1)
    {
        if (status is null) return "guardian-record-missing";
        if (status.SchemaVersion != 1 || status.Pid <= 0 || status.StartUtcTicks <= 0 ||
            status.Sequence <= 0) return "guardian-record-invalid";
        if (status.State != "ready")
        {
            // Only the prefix before the first ':' of Detail is used, and only known exception
            // names are echoed into the reason.
            var reasonCode = status.Detail?.Split(':', 2)[0] ?? "";
            return status.State == "recovering" ? "guardian-state-recovering"
                : reasonCode is nameof(IOException) or nameof(UnauthorizedAccessException) or
                    nameof(JsonException) or nameof(InvalidDataException)
                ? "guardian-state-blocked-" + reasonCode
                : "guardian-state-blocked";
        }
        if (status.Epoch != epoch) return "guardian-session-mismatch";
        if (!HashValid(status.ExecutableSha256) ||
            !string.Equals(status.ExecutableSha256, expectedExecutableSha256, StringComparison.OrdinalIgnoreCase))
            return "guardian-executable-mismatch";
        if (!Fresh(status.HeartbeatUtc, nowUtc)) return "guardian-heartbeat-expired-or-future";
        // The sequence must strictly increase over the caller's last value. The default of -1
        // accepts any positive sequence.
        if (status.Sequence <= previousSequence) return "guardian-sequence-not-advanced";
        if (!processAlive(status.Pid, status.StartUtcTicks)) return "guardian-process-instance-unavailable";
        return "";
    }

    internal MotherboardFanControlResult RecoverBeforeStart(DateTime nowUtc)
    {
        if (_terminated) return Result("blocked", "stopped-session-cannot-restart", false);
        if (_started) return Result("monitoring", "session-already-started", false);
        using var fence = _acquireFence();
        if (fence is null) return Result("blocked", "writer-fence-unavailable", false);
        // Startup recovery never invents a baseline. If the previous session
        // crashed without leaving proof, protect the host instead of guessing.
        if (_state.RecoveryPending && !RestoreAllLocked(nowUtc, "startup-recovery"))
            return Result("blocked", "startup-restoration-pending", false);
        // State starts fresh for this epoch and owner, with a zero sequence, so nothing from the
        // previous session's lease carries over after restore.
        _state = FreshState() with { HeartbeatUtc = nowUtc };
        try
        {
            Persist();
            _started = true;
            _lastTickUtc = nowUtc;
        }
        catch
        {
            _started = false;
            return Result("blocked", "protected-state-unavailable", false);
        }
        // Automatic mode is the boot policy. A command-directory replay must
        // never resume stale manual control after a service session change.
        return Result("monitoring", "startup-auto-no-request-replay", false);
    }

    internal MotherboardFanControlResult Tick(string? commandsJson, MotherboardFanSample sample, DateTime nowUtc)
    {
        if (_terminated) return Result("blocked", "stopped-session-cannot-restart", false);
        if (!_started)
        {
            var started = RecoverBeforeStart(nowUtc);
            if (!_started) return started;
        }
        using var fence = _acquireFence();
        if (fence is null) return Result("blocked", "writer-fence-unavailable", false);
        // Recovery inhibition is a hardware lease, not just a status label. A
        // caller that ignores the returned blocked result cannot mutate fans.
        if (_state.Inhibited)
            return Result("blocked", _state.FirstFaultReason.Length == 0 ? "recovery-inhibited"
                : _state.FirstFaultReason + (_state.RecoveryPending ? "-restoration-pending" : "-automatic-restored"), false);
        // The clock must never move backwards. Freshness and deadline math assume it is monotonic.
        if (nowUtc < _lastTickUtc) return FaultLocked(nowUtc, "clock-regressed");
        _lastTickUtc = nowUtc;

        bool intentChanged = false;
        var operation = "request";
        string controlId = "";
        try
        {
            // Without the guardian, an active lease faults and restores. Otherwise the tick only
            // reports blocked, without writing.
            if (!_guardianHealthy())
                return _state.RecoveryPending
                    ? FaultLocked(nowUtc, "guardian-unavailable")
                    : HeartbeatLocked(nowUtc, "blocked", "guardian-unavailable", false);
            var request = ParseRequest(commandsJson);
            var changedControlIds = new HashSet<string>(StringComparer.Ordinal);
            if (request is not null && request.Epoch == _epoch)
            {
                // The same ID with a different settings digest is treated as a fault rather than
                // as a new request.
                if (request.Id == _requestId && request.Digest != _requestDigest)
                    return FaultLocked(nowUtc, "request-id-reused-with-different-settings");
                // Ignore every previously seen request ID, not only the latest
                // one. A stale captured request can reuse an old ID.
                if (request.Id != _requestId && !_seenRequestIds.Contains(request.Id))
                {
                    if (_seenRequestIds.Count >= 1024)
                        return FaultLocked(nowUtc, "request-identity-capacity-exhausted");
                    _seenRequestIds.Add(request.Id);
                    _requestId = request.Id;
                    _requestDigest = request.Digest;
                    // Every acknowledged request is a complete desired-state
                    // snapshot. Absent or unsupported fans return to automatic,
                    // removing the authority-gap where QML sees Auto but the
                    // service continues the previous manually captured command.
                    foreach (var fan in _channels.Values)
                    {
                        // A request is a complete snapshot: any fan absent from it goes to Auto.
                        var spec = request.Specs.GetValueOrDefault(fan.Name) ??
                            new FanSpec("", false, null, true);
                        if (_modes[fan.Name] != spec) changedControlIds.Add(fan.ControlId);
                        _modes[fan.Name] = spec;
                    }
                    intentChanged = true;
                }
            }
            else if (_requestId.Length != 0 && _state.RecoveryPending)
                return FaultLocked(nowUtc, "current-request-unavailable");
            var sampleFresh = Fresh(sample.TimestampUtc, nowUtc);
            var cpuValid = sampleFresh && Temperature(sample.CpuTemp);
            var ceiling = 90d; var clear = 75d;
            if (Temperature(sample.TrustedThermalLimitC) && sample.TrustedThermalLimitC >= 40)
            {
                // The ceiling sits 5 °C below a trusted limit and never above 90; clear sits 15 °C
                // below the ceiling and never above 75. Example: a limit of 80 gives ceiling 75
                // and clear 60; a limit of 100 keeps 90 and 75.
                ceiling = Math.Min(90, sample.TrustedThermalLimitC!.Value - 5);
                clear = Math.Min(75, ceiling - 15);
            }
            // Missing or stale telemetry is an authority failure, not a reason
            // to continue the target CPU's last safe speed through a hot case.
            var thermal = _state.ThermalLatched;
            // Hysteresis: the latch sets at or above the ceiling, or on any invalid reading. It
            // clears only at or below the clear point, so temperatures between the two keep the
            // previous state.
            if (!cpuValid || sample.CpuTemp >= ceiling) thermal = true;
            else if (thermal && sample.CpuTemp <= clear) thermal = false;
            // True only on the tick the latch rises. It lets pending writes be overwritten with
            // 100 straight away instead of waiting for their readback.
            var enteredThermal = thermal && !_state.ThermalLatched;
            _state = _state with { ThermalLatched = thermal };

            foreach (var pair in _pending.ToArray())
            {
                operation = "verify-output";
                controlId = pair.Key;
                var fan = _channels.Values.Single(c => c.ControlId == pair.Key);
                // Windows/BIOS firmware profiles may decline a readback while
                // BIOS Control remains held or after host ownership changed.
                // Once the fan is auto-selected, neither wait expires merely
                // because the requested percentage was never readable back.
                if (intentChanged && _modes[fan.Name].Auto && !thermal)
                {
                    _pending.Remove(pair.Key);
                    _unconfirmedSince.Remove(pair.Key); continue;
                }
                // The readback is trusted only once the clock has moved past the write time, so a
                // verify in the same tick as the apply cannot confirm it.
                if (nowUtc > pair.Value.WrittenUtc && _verifyPercent(pair.Key, pair.Value.Percent))
                {
                    // Independent readback is authority. A commanded value is
                    // never promoted merely because the command call returned.
                    _pending.Remove(pair.Key);
                    _unconfirmedSince.Remove(pair.Key);
                    continue;
                }
                // A new hardware-safe intent is only merged when the target
                // differs from what has already been verified or written. This
                // covers Auto -> aggressive curve without resetting the four
                // second deadline for an unrelated repeated retarget.
                if (_unconfirmedSince.TryGetValue(pair.Key, out var unconfirmedSince) &&
                    nowUtc - unconfirmedSince >= UnconfirmedWriteCeiling)
                    return FaultLocked(nowUtc, "hardware-unconfirmed-write-ceiling", pair.Key);
                // A changed non-thermal target drops the pending entry and its level, so the next
                // write starts a fresh pending record with a new BeganUtc.
                if (changedControlIds.Contains(pair.Key) && !thermal)
                {
                    // With the level removed, the ramp restarts from the observed reading or the
                    // new target.
                    _pending.Remove(pair.Key); _levels.Remove(pair.Key); continue;
                }
                if (nowUtc - pair.Value.BeganUtc >= ReadbackDeadline)
                    return FaultLocked(nowUtc, "hardware-readback-timeout", pair.Key);
            }

            var desired = new List<(MotherboardFanChannel Fan, int Percent)>();
            var automatic = new List<string>();
            foreach (var fan in _channels.Values)
            {
                var mode = _modes[fan.Name];
                // Only a fan the service still owns data for may be chosen by
                // the fail-safe rule. A fan with no owned entry is left strictly
                // alone: touching it could alter a value that belongs to some
                // other application and that this service has no right to change.
                var recoveryOwned = _state.RecoveryPending &&
                    (_levels.ContainsKey(fan.ControlId) || _pending.ContainsKey(fan.ControlId));
                // Capability eligibility is separate from user intent. A CPU
                // sensor can be mapped to a case PWM and vice versa, so pairing
                // or unmodeled remaining-case relationships remain Motherboard
                // Automatic rather than becoming unverifiable private guesses.
                if (!fan.Eligible || fan.IsPump) continue;
                // A hot or unreadable zone must never keep its last captured
                // low duty. While the thermal latch holds, the fail-safe answer
                // is full speed on every owned or manually controlled channel.
                if (thermal && (recoveryOwned || !mode.Auto))
                {
                    desired.Add((fan, 100));
                    continue;
                }
                if (mode.Auto)
                {
                    // An owned fan switched to Auto is restored from the baseline on an intent
                    // change, or whenever a commanded level still exists.
                    if (recoveryOwned && (intentChanged || _levels.ContainsKey(fan.ControlId))) automatic.Add(fan.ControlId);
                    continue;
                }
                // The built-in setfancurve algorithms are measured piecewise
                // linear maps, not poll-to-poll feedback. The chassis zone uses
                // the hotter of CPU and GPU when the GPU reading is usable. The
                // service ramps from its own last commanded value, else from the
                // observed reading, toward the target.
                var curve = mode.Percent ?? Curve(mode.Zone, mode.Aggressive,
                    mode.Zone == "chassis" && sampleFresh && Temperature(sample.GpuTemp)
                        ? Math.Max(sample.CpuTemp!.Value, sample.GpuTemp!.Value)
                        : sample.CpuTemp!.Value);
                // Start point of the ramp: the last level this service commanded, else an observed
                // reading in [0, 100], else the curve target itself, so the first step lands
                // directly on the target.
                var current = _levels.GetValueOrDefault(fan.ControlId,
                    sample.ObservedPercents.TryGetValue(fan.ControlId, out var observed) &&
                    double.IsFinite(observed) && observed is >= 0 and <= 100
                        ? observed : curve);
                var delta = _modes.Values.Any(m => m.Aggressive) ? 18 : 10;
                // Ramp step from the current level: down at most 5 points per tick, up at most 10,
                // or 18 when any fan runs an aggressive curve. The result is clamped to
                // [MinimumSafePercent, 100] and rounded. Example: current 40, curve 70 gives 50;
                // current 40, curve 30 gives 35.
                desired.Add((fan, (int)Math.Round(Math.Clamp(
                    current + Math.Clamp(curve - current, -5, delta),
                    fan.MinimumSafePercent, 100))));
            }

            if (automatic.Count != 0)
            {
                operation = "restore-selected"; controlId = "";
                if (!_restore(_state.BaselineJson, automatic) ||
                    !_verifyRestored(_state.BaselineJson, automatic))
                    return FaultLocked(nowUtc, "automatic-readback-failed");
                foreach (var id in automatic) { _levels.Remove(id); _pending.Remove(id); _unconfirmedSince.Remove(id); }
            }

            var addingToOwned = _state.RecoveryPending;
            // When a lease already exists, only new control IDs are appended, but the owned IDs are
            // passed to the capture too: the adapter captures only IDs it does not hold, and the
            // automatic restore above may have dropped its baseline. Otherwise the whole desired
            // set replaces the owned list and the baseline.
            var newlyOwned = desired
                .Select(t => t.Fan.ControlId)
                .Where(id => !addingToOwned || !_state.ControlIds.Contains(id, StringComparer.Ordinal))
                .ToArray();
            if (newlyOwned.Length != 0)
            {
                operation = "capture-baseline";
                controlId = newlyOwned.Length == 1 ? newlyOwned[0] : "";
                var baseline = _captureBaseline(addingToOwned ? _state.ControlIds.Concat(newlyOwned).ToArray() : newlyOwned);
                // The baseline is parsed and size-checked before it is persisted, so a bad capture
                // throws here and faults without recording ownership.
                using var _ = MotherboardFanControlFiles.ParseObject(baseline, 65536); // validate before ownership persists
                _state = _state with
                {
                    ControlIds = (addingToOwned ? _state.ControlIds.Concat(newlyOwned) : newlyOwned)
                        .Order(StringComparer.Ordinal).ToArray(),
                    BaselineJson = baseline,
                    BaselineSha256 = Digest(baseline),
                    RecoveryPending = true
                };
                // Persisted before any apply, so a crash after a write always leaves the owned IDs
                // and baseline on disk for startup recovery.
                Persist();
            }

            // The recovery lease and complete owned baseline are durable before
            // the first Super I/O write. Readback remains the success proof for
            // the requested value; ownership intentionally spans disable ->
            // select -> independent verification.
            if (desired.Count != 0 && !_state.RecoveryPending)
            {
                _state = _state with { RecoveryPending = true };
                Persist();
            }

            foreach (var (fan, percent) in desired)
            {
                operation = "apply-output"; controlId = fan.ControlId;
                var hasPending = _pending.TryGetValue(fan.ControlId, out var pending);
                // While a write is awaiting readback, it is not rewritten unless the intent
                // changed or thermal was just entered. This keeps the readback deadline from being
                // reset every tick.
                if (hasPending && !intentChanged && !enteredThermal) continue;
                // Nothing is written when the commanded level already matches and no readback is
                // outstanding.
                if (_levels.TryGetValue(fan.ControlId, out var current) && current == percent &&
                    !hasPending) continue;
                // The guardian is checked again right before each hardware write, because it can
                // be lost partway through the cycle.
                if (!_guardianHealthy())
                    return FaultLocked(nowUtc, "guardian-lost-before-write");
                _apply(fan.ControlId, percent);
                _levels[fan.ControlId] = percent;
                // TryAdd keeps the earliest unconfirmed time across rewrites. BeganUtc likewise
                // carries over from any earlier pending entry.
                _unconfirmedSince.TryAdd(fan.ControlId, nowUtc);
                _pending[fan.ControlId] = new PendingWrite(percent, pending?.BeganUtc ?? nowUtc, nowUtc);
            }

            // No fan needs manual output, so every owned channel returns to its baseline. The
            // lease ends only after the restore is verified by readback.
            if (desired.Count == 0 && _state.RecoveryPending)
            {
                operation = "restore-all"; controlId = "";
                if (!_restore(_state.BaselineJson, _state.ControlIds) ||
                    !_verifyRestored(_state.BaselineJson, _state.ControlIds))
                    return FaultLocked(nowUtc, "automatic-baseline-unproved");
                _state = _state with { RecoveryPending = false };
                Persist();
                _pending.Clear(); _unconfirmedSince.Clear(); _levels.Clear();
            }
            return HeartbeatLocked(nowUtc,
                thermal && desired.Count != 0 ? "thermal"
                : _pending.Count != 0 ? "awaiting-readback" : desired.Count != 0 ? "applied" : "monitoring",
                !cpuValid && desired.Count != 0 ? "temperature-unavailable-safe-full" : "cycle-complete",
                intentChanged);
        }
        catch (Exception error) when (Expected(error))
        {
            return FaultLocked(nowUtc, "control-cycle-failed-" + operation + "-" + error.GetType().Name, controlId);
        }
    }

    internal MotherboardFanControlResult Shutdown(DateTime nowUtc)
    {
        // The session is marked terminated before the fence is taken, so it can never restart even
        // if the fence is unavailable.
        _started = false;
        _terminated = true;
        using var fence = _acquireFence();
        if (fence is null) return Result("blocked", "shutdown-fence-unavailable", false);
        _state = _state with { Inhibited = true, HeartbeatUtc = nowUtc, Sequence = checked(_state.Sequence + 1) };
        var durable = false;
        try { Persist(); durable = true; }
        // A stale AppData tree must not turn an otherwise verified host
        // restoration into a fail-safe inhibition on the next user logon.
        catch (Exception error) when (Expected(error)) { }
        var owned = _state.RecoveryPending;
        // Completion means no ownership remained or restore succeeded. With no ownership, the
        // inhibited state must also have persisted durably.
        var complete = (!owned || RestoreAllLocked(nowUtc, "shutdown")) && (durable || owned);
        return Result(complete ? "stopped" : "blocked",
            complete ? "automatic-restored" : "restoration-pending", false);
    }


    private MotherboardFanControlResult FaultLocked(DateTime at, string reason, string controlId = "")
    {
        _state = _state with
        {
            Inhibited = true, HeartbeatUtc = at,
            FirstFaultReason = _state.FirstFaultReason.Length == 0 ? reason : _state.FirstFaultReason,
            FirstFaultControlId = _state.FirstFaultReason.Length == 0 ? controlId : _state.FirstFaultControlId,
            FirstFaultUtc = _state.FirstFaultUtc ?? at
        };
        // A persist failure is swallowed so the restore below still runs.
        try { Persist(); }
        catch (Exception error) when (Expected(error)) { }
        // Restore is attempted only while a lease exists. Without one the fans were never changed.
        var restored = !_state.RecoveryPending || RestoreAllLocked(at, reason);
        return Result("blocked", restored ? reason + "-automatic-restored" : reason + "-restoration-pending", false);
    }

    private bool RestoreAllLocked(DateTime at, string reason)
    {
        _state = _state with { Inhibited = true, HeartbeatUtc = at };
        try { Persist(); }
        // Automatic restoration below is the safety action. A full test TEMP
        // volume cannot durably record the fault, but must not turn a verified
        // host rollback into an even more conservative silent-hardware block.
        catch (Exception error) when (Expected(error)) { }
        try
        {
            if (!_restore(_state.BaselineJson, _state.ControlIds) ||
                !_verifyRestored(_state.BaselineJson, _state.ControlIds)) return false;
            var restored = _state with { RecoveryPending = false };
            // Successful host readback never waits for application uninstall
            // or profile-volume health. Keep the runtime inhibited, but retire
            // the ownership lease after automatic mode is independently proved.
            _persist(Clone(restored)); _state = restored; _pending.Clear(); _unconfirmedSince.Clear(); _levels.Clear();
            return true;
        }
        catch (Exception error) when (Expected(error)) { return false; }
    }

    private MotherboardFanControlResult HeartbeatLocked(DateTime at, string state, string reason, bool accepted)
    {
        // checked: a sequence overflow throws instead of wrapping, since guardians reject a
        // sequence that does not advance.
        _state = _state with { Sequence = checked(_state.Sequence + 1), HeartbeatUtc = at };
        Persist();
        return Result(state, reason, accepted);
    }

    private MotherboardFanControlResult Result(string state, string reason, bool accepted) =>
        new(state, reason, accepted, _state.ThermalLatched, _state.RecoveryPending, _state.Sequence);

    private void Persist() { _persist(Clone(_state)); }

    private MotherboardFanProtectedState FreshState() => new()
    {
        Epoch = _epoch, HardwareIdentity = _hardwareIdentity, MachineKey = _machineKey,
        OwnerPid = _owner.Pid, OwnerStartUtcTicks = _owner.StartUtcTicks,
        OwnerExecutableSha256 = _owner.ExecutableSha256
    };

    private static MotherboardFanProtectedState Clone(MotherboardFanProtectedState state) =>
        state with { ControlIds = state.ControlIds.ToArray() };

    private Request? ParseRequest(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        using var document = MotherboardFanControlFiles.ParseObject(text, 65536);
        var root = document.RootElement;
        if (!root.TryGetProperty("ccoNativeFanControl", out var control) ||
            control.ValueKind != JsonValueKind.Object ||
            !control.TryGetProperty("schema", out var schema) ||
            !schema.TryGetInt32(out var schemaValue) || schemaValue != 1 ||
            !control.TryGetProperty("epoch", out var epoch) ||
            epoch.ValueKind != JsonValueKind.String ||
            !control.TryGetProperty("machineKey", out var machineKey) ||
            machineKey.ValueKind != JsonValueKind.String || machineKey.GetString() != _machineKey ||
            !control.TryGetProperty("requestId", out var requestId) ||
            requestId.ValueKind != JsonValueKind.String ||
            !Guid.TryParseExact(epoch.GetString(), "N", out _) || !Guid.TryParseExact(requestId.GetString(), "N", out _)) return null;
        if (!root.TryGetProperty("fans", out var fans) || fans.ValueKind != JsonValueKind.Object ||
            fans.EnumerateObject().Count() > 64)
            throw new InvalidDataException("Invalid fan request roster.");
        var specs = new Dictionary<string, FanSpec>(StringComparer.Ordinal);
        foreach (var item in fans.EnumerateObject())
        {
            if (!Bound(item.Name, 128)) throw new InvalidDataException("Invalid fan name.");
            // Names not in the roster are skipped. Ineligible or pump fans accept only -1 (Auto);
            // any other value throws.
            if (!_channels.TryGetValue(item.Name, out var channel)) continue; // older unapproved live names
            if (!channel.Eligible || channel.IsPump)
            {
                if (item.Value.ValueKind == JsonValueKind.Number && item.Value.TryGetInt32(out var autoRequest) && autoRequest == -1)
                    continue;
                throw new InvalidDataException("Unapproved fan target.");
            }
            // -1 means Auto, 0 through 100 is a fixed percent, and other numbers throw.
            if (item.Value.ValueKind == JsonValueKind.Number && item.Value.TryGetInt32(out var percent) && percent >= -1 && percent <= 100)
                specs[item.Name] = new FanSpec("", false, percent >= 0 ? percent : null, percent < 0);
            else if (item.Value.ValueKind == JsonValueKind.String && item.Value.GetString() is { } x &&
                (x == "cpu" || x == "cpu-aggr" || x == "chassis" || x == "chassis-aggr"))
                specs[item.Name] = new FanSpec(
                    x.StartsWith("cpu", StringComparison.Ordinal) ? "cpu" : "chassis",
                    x.EndsWith("-aggr", StringComparison.Ordinal), null, false);
            else throw new InvalidDataException("Unsupported motherboard fan setting.");
        }
        // The digest covers the parsed specs in ordinal key order, so key order and formatting in
        // the JSON do not change it. Skipped unknown names are excluded.
        var digest = Digest(string.Join("\n", specs.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p =>
            p.Key + "=" + JsonSerializer.Serialize(p.Value))));
        return new Request(epoch.GetString()!, requestId.GetString()!, digest, specs);
    }

    internal static double Curve(string zone, bool aggressive, double temperature)
    {
        // The setfancurve algorithms are measured piecewise linear maps.
        // They are deliberately published as named temperature/value points,
        // not as an invented adaptive servo or embedded opaque model.
        (double, double)[] points = (zone, aggressive) switch
        {
            ("cpu", false) =>
            [
                (35.0, 22.0), (45.0, 28.0), (55.0, 36.0), (65.0, 48.0),
                (72.0, 60.0), (78.0, 72.0), (85.0, 88.0), (90.0, 100.0)
            ],
            ("cpu", true) =>
            [
                (35.0, 30.0), (45.0, 48.0), (55.0, 66.0),
                (62.0, 82.0), (70.0, 95.0), (76.0, 100.0)
            ],
            ("chassis", false) =>
            [
                (35.0, 22.0), (45.0, 28.0), (55.0, 38.0), (65.0, 52.0),
                (72.0, 65.0), (78.0, 80.0), (85.0, 100.0)
            ],
            ("chassis", true) =>
            [
                (35.0, 30.0), (45.0, 46.0), (55.0, 64.0),
                (65.0, 82.0), (72.0, 95.0), (78.0, 100.0)
            ],
            _ => throw new ArgumentException("Unknown fan heat source.")
        };
        if (!double.IsFinite(temperature)) throw new ArgumentException("Unknown fan temperature.");
        // Below the first point the lowest value holds, above the last point 100 holds, and
        // between points the value is linear. Example: cpu non-aggressive at 60 °C gives 36 + 12 ×
        // 5/10 = 42.
        if (temperature <= points[0].Item1) return points[0].Item2;
        for (var i = 1; i < points.Length; i++)
        {
            if (temperature <= points[i].Item1)
                return points[i - 1].Item2 + ((points[i].Item2 - points[i - 1].Item2) *
                    (temperature - points[i - 1].Item1) / (points[i].Item1 - points[i - 1].Item1));
        }
        return points[^1].Item2;
    }

    private static void ValidateState(MotherboardFanProtectedState state)
    {
        if (state.SchemaVersion != 1 || !Guid.TryParseExact(state.Epoch, "N", out _) ||
            !Bound(state.HardwareIdentity, 512) || !HashValid(state.MachineKey) ||
            state.OwnerPid <= 0 || state.OwnerStartUtcTicks <= 0 || !HashValid(state.OwnerExecutableSha256) ||
            state.FirstFaultReason is null ||
            state.FirstFaultReason.Length > 160 || state.FirstFaultReason.Any(char.IsControl) ||
            state.FirstFaultControlId is null ||
            state.FirstFaultControlId.Length > 256 || state.FirstFaultControlId.Any(char.IsControl) ||
            state.Sequence < 0 || state.ControlIds is null ||
            state.ControlIds.Length > 32 || state.ControlIds.Any(id => !Bound(id, 256)) ||
            state.ControlIds.Distinct(StringComparer.Ordinal).Count() != state.ControlIds.Length)
            throw new InvalidDataException("Protected fan identity is invalid.");
        // A baseline must exist exactly when control IDs exist, and its SHA-256 must match. A
        // lease with no IDs is rejected.
        if (state.ControlIds.Length != 0)
        {
            using var _ = MotherboardFanControlFiles.ParseObject(state.BaselineJson, 65536);
            if (!HashValid(state.BaselineSha256) || !string.Equals(Digest(state.BaselineJson), state.BaselineSha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Protected fan baseline changed.");
        }
        else if (state.RecoveryPending || state.BaselineJson.Length != 0 || state.BaselineSha256.Length != 0)
            throw new InvalidDataException("Protected fan recovery lacks a baseline.");
    }

    // Internal so the unit-test assembly can generate stable baseline hashes
    // without duplicating the hidden service's cryptographic convention.
    internal static string Digest(string text) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));

    private static bool HashValid(string value) =>
        value is not null && value.Length == 64 && value.All(char.IsAsciiHexDigit);

    private static bool Bound(string value, int length) =>
        !string.IsNullOrWhiteSpace(value) && value.Length <= length && !value.Any(char.IsControl);

    /// <summary>
    /// Readings are valid only in (0, 125] °C. Null, NaN and zero count as unknown.
    /// </summary>
    private static bool Temperature(double? value) =>
        value is > 0 and <= 125 && double.IsFinite(value.Value);

    /// <summary>
    /// Valid window: at most 4 s old and at most 2 s in the future. A default timestamp is never
    /// fresh.
    /// </summary>
    private static bool Fresh(DateTime sample, DateTime now) =>
        sample != default && now - sample <= SampleFreshness && sample - now <= TimeSpan.FromSeconds(2);

    private static bool Expected(Exception error) =>
        error is not OutOfMemoryException and not StackOverflowException;

}

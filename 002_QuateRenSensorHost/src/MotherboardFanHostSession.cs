/*
 * Runs motherboard fan control inside the collector process. TryCreate attaches the Nct6687Dr
 * adapter through the hardware library. It builds a MotherboardFanControlCore around callbacks
 * that set, verify, capture and restore fan settings, then publishes at once the result of
 * recovering any earlier journal. Each Tick turns the cycle's Control readings, temperatures and
 * the app's command file into a sample for the core. Every result is published as an owner record
 * and a feed file in the protected directory. The core's writes pass through Fence, which holds
 * the per-user writer mutex, and its health check reads the guardian's status file; Dispose
 * publishes the core's shutdown and then disposes the mutex.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using QuateRen.Core;

namespace QuateRen.SensorHost;

/// <summary>
/// The protected collector's motherboard fan authority: the reviewed controller adapter driven by
/// MotherboardFanControlCore, with its journal, owner heartbeat and feed in the protected data
/// directory and every write fenced by the per-user writer mutex. Disposal hands the fans back to
/// the board before the hardware library closes.
/// </summary>
internal sealed class MotherboardFanHostSession : IDisposable
{
    /// <summary>
    /// The control state machine that every tick, publish and shutdown goes through; its State is
    /// what Publish writes as the owner record.
    /// </summary>
    private readonly MotherboardFanControlCore _core;
    /// <summary>
    /// Protected data directory where Publish writes the owner record and the feed.
    /// </summary>
    private readonly string _directory;
    /// <summary>
    /// Named writer mutex, the same name the guardian opens; this session owns the handle and
    /// disposes it last in Dispose.
    /// </summary>
    private readonly Mutex _writer;
    /// <summary>
    /// Makes Dispose run its shutdown only once.
    /// </summary>
    private bool _disposed;

    private MotherboardFanHostSession(MotherboardFanControlCore core, string directory, Mutex writer)
    {
        _core = core; _directory = directory; _writer = writer;
    }

    /// <summary>CPU fan and system (chassis) fan headers; pump, chipset and EZ-Connect headers stay with the board.</summary>
    internal static bool IsCpuOrChassisChannel(Nct6687DrChannel channel) => channel.Index is 0 or (>= 10 and <= 15);

    /// <summary>
    /// Returns null instead of throwing when the adapter cannot attach or any setup step fails
    /// (out-of-memory aside), logging the reason to standard error so the host runs on without fan
    /// control.
    /// </summary>
    internal static MotherboardFanHostSession? TryCreate(LhmTelemetryProvider lhm)
    {
        try
        {
            string machine = NativeFanControlProtocol.ReadMachineKey();
            if (!Nct6687DrFanAdapter.TryAttach(lhm.Computer, machine, out var attached, out var reason))
            {
                Console.Error.WriteLine("motherboard fan control unavailable: " + reason);
                return null;
            }
            var adapter = attached!;
            string directory = SensorDataPaths.ProtectedDataDirectory;
            // The owner is identified by process id, start ticks and the hex SHA-256 of the
            // executable's bytes.
            string executable = Environment.ProcessPath ?? throw new IOException("The host executable is unknown.");
            var self = GpuFanRecovery.CurrentProcess();
            var owner = new MotherboardFanOwner(self.Pid, self.StartUtcTicks,
                Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(executable))));
            string identity = MotherboardFanControlCore.Digest(JsonSerializer.Serialize(adapter.Identity));
            // A new random epoch for each session, handed to the core and to the guardian
            // freshness check.
            string epoch = Guid.NewGuid().ToString("N");
            var writer = new Mutex(false, MotherboardFanControlFiles.WriterMutexName(SensorDataPaths.CurrentUserSid));
            var journalPath = Path.Combine(directory, MotherboardFanControlFiles.Journal);
            // An existing journal is parsed before the core exists so the core can recover from it
            // in RecoverBeforeStart; a completed record from an earlier library is dropped here so
            // the session starts fresh.
            MotherboardFanProtectedState? existing = File.Exists(journalPath)
                ? MotherboardFanControlCore.ParseProtectedState(ReadProtected(journalPath)) : null;
            if (existing is not null && CanRetireCompletedLegacyJournal(existing, adapter.Identity, machine)) existing = null;
            Nct6687DrBaseline Baseline(string json) => JsonSerializer.Deserialize<Nct6687DrBaseline>(json, MotherboardFanControlFiles.JsonOptions)
                ?? throw new InvalidDataException("The original fan settings are missing.");
            void Persist(MotherboardFanProtectedState state) => MotherboardFanControlFiles.WriteAtomic(directory,
                MotherboardFanControlFiles.Journal, JsonSerializer.Serialize(state, MotherboardFanControlFiles.JsonOptions), sealProtected: true);
            // The last two accepted guardian sequences, both -1 until a fresh status has been
            // seen.
            long guardianSequence = -1, guardianSequenceBefore = -1;
            bool GuardianHealthy()
            {
                var path = Path.Combine(directory, MotherboardFanControlFiles.Guardian);
                var status = File.Exists(path) ? JsonSerializer.Deserialize<MotherboardFanGuardianStatus>(ReadProtected(path),
                    MotherboardFanControlFiles.JsonOptions) : null;
                // The guardian rewrites its status only every 500 ms, so a second check within one
                // cycle sees the sequence last accepted; it is judged against the one before it.
                bool repeated = status is not null && status.Sequence == guardianSequence;
                // Example: a first check sees sequence 5, which is not repeated and is judged
                // against -1, and if fresh the pair becomes (-1, 5); a second check in the same
                // cycle still sees 5, is judged against -1 again and changes nothing; the next
                // status, 6, is judged against 5 and moves the pair to (5, 6).
                bool fresh = MotherboardFanControlCore.GuardianIsFresh(status, DateTime.UtcNow, owner.ExecutableSha256, epoch,
                    (pid, ticks) => GpuFanRecovery.Alive(new GpuFanProcess(pid, ticks)), repeated ? guardianSequenceBefore : guardianSequence);
                if (fresh && !repeated) (guardianSequenceBefore, guardianSequence) = (guardianSequence, status!.Sequence);
                return fresh;
            }
            // Gives the core a one-second attempt at the writer mutex, and null means another
            // holder kept it. An AbandonedMutexException still hands ownership to this thread, so
            // it counts as acquired.
            IDisposable? Fence()
            {
                try { if (!writer.WaitOne(1000)) return null; }
                catch (AbandonedMutexException) { }
                return new Releaser(writer);
            }
            // Only CPU and chassis headers are eligible, and any channel whose name contains
            // "Pump" (ordinal, case-sensitive) is flagged as a pump.
            var core = new MotherboardFanControlCore(
                adapter.Channels.Select(c => new MotherboardFanChannel(c.Name, c.ControlId, c.FanId,
                    Eligible: IsCpuOrChassisChannel(c), IsPump: c.Name.Contains("Pump", StringComparison.Ordinal))),
                identity, epoch, owner,
                ids =>
                {
                    // The adapter hands the baseline to a callback, and the JSON made there is
                    // returned; it stays empty if the callback is never called.
                    string json = "";
                    adapter.CaptureBaseline(ids, baseline => json = JsonSerializer.Serialize(baseline, MotherboardFanControlFiles.JsonOptions));
                    return json;
                },
                (id, percent) => adapter.SetPercent(id, percent), (id, percent) => adapter.VerifyPercent(id, percent),
                (json, ids) => { adapter.Restore(Baseline(json), ids); return true; },
                (json, ids) => adapter.VerifyRestored(Baseline(json), ids),
                Persist, Fence, GuardianHealthy, existing, machine);
            var session = new MotherboardFanHostSession(core, directory, writer);
            // Publishing before the first tick writes an owner record and feed for whatever the
            // core did while recovering on start.
            session.Publish(core.RecoverBeforeStart(DateTime.UtcNow));
            return session;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Console.Error.WriteLine("motherboard fan control unavailable: " + ex.GetType().Name + ": " + ex.Message);
            return null;
        }
    }

    /// <summary>One control cycle from this cycle's readings and the app's current command file; never throws.</summary>
    internal void Tick(List<RawSensor> sensors, Convenience convenience, DateTime now)
    {
        try
        {
            // A missing command file passes null to the core; an existing one is read under the
            // smaller request size bound.
            var commandsPath = CrystalPaths.Runtime("commands.json");
            string? commands = File.Exists(commandsPath)
                ? ReadProtected(commandsPath, MotherboardFanControlFiles.MaximumRequestBytes) : null;
            // Keeps only finite Control readings, keyed by sensor identifier; duplicates keep the
            // first, so readings of 40 and 60 for one id give 40.
            var percents = sensors.Where(s => s.SensorType == "Control" && s.Value is { } v && float.IsFinite(v))
                .GroupBy(s => s.SensorIdentifier, StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => (double)g.First().Value!.Value, StringComparer.Ordinal);
            // The GPU temperature comes from the first selected GPU and is null when none is
            // selected.
            var sample = new MotherboardFanSample(now, convenience.Cpu.PackageTempC,
                convenience.Gpus.FirstOrDefault(g => g.Selected)?.CoreTempC, percents, convenience.Cpu.TjMaxC);
            Publish(_core.Tick(commands, sample, now));
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Errors are logged and this cycle's control is skipped, so the caller's sensor loop
            // keeps running.
            Console.Error.WriteLine("motherboard fan tick failed: " + ex.GetType().Name + ": " + ex.Message);
        }
    }

    /// <summary>The owner heartbeat the guardian watches, and the feed the app reads.</summary>
    private void Publish(MotherboardFanControlResult result)
    {
        // The owner record is written before the feed, each atomically and sealed; if the owner
        // write throws, the feed is not written.
        var state = _core.State;
        MotherboardFanControlFiles.WriteAtomic(_directory, MotherboardFanControlFiles.Owner,
            JsonSerializer.Serialize(state, MotherboardFanControlFiles.JsonOptions), sealProtected: true);
        MotherboardFanControlFiles.WriteAtomic(_directory, NativeFanControlProtocol.FeedFileName,
            JsonSerializer.Serialize(result, MotherboardFanControlFiles.JsonOptions), sealProtected: true);
    }

    /// <summary>
    /// Whether a completed journal from an earlier library may give way to a fresh session. Throws
    /// InvalidDataException when the attached controller or the record cannot be trusted.
    /// </summary>
    internal static bool CanRetireCompletedLegacyJournal(MotherboardFanProtectedState state, Nct6687DrIdentity current, string machine)
    {
        // These identity checks throw instead of returning false, which makes TryCreate give up on
        // fan control before any journal content is looked at.
        if (current.AssemblySha256 != Nct6687DrFanAdapter.LibrarySha256 || !Nct6687DrFanAdapter.RecoveryIdentityMatches(current, current))
            throw new InvalidDataException("The attached controller is not the reviewed current library.");
        if (state.MachineKey != machine) throw new InvalidDataException("The fan journal belongs to another machine.");
        // A journal still pending recovery is kept (false) so the core recovers from it.
        if (state.RecoveryPending) return false;
        // True when the journal's hardware digest equals the current identity re-serialized with
        // the legacy or previous library hash, that is, the same controller as recorded by an
        // older library.
        bool legacyDigest = new[] { Nct6687DrFanAdapter.LegacyLibrarySha256, Nct6687DrFanAdapter.PreviousLibrarySha256 }
            .Any(hash => state.HardwareIdentity == MotherboardFanControlCore.Digest(JsonSerializer.Serialize(current with { AssemblySha256 = hash })));
        // A record with no controls and no baseline has nothing to restore. It retires if it shows
        // an inhibited, fault-free shutdown with a sequence above zero, or if it matches a legacy
        // digest; otherwise it throws.
        if (state.ControlIds.Length == 0 && state.BaselineJson.Length == 0)
        {
            bool cleanShutdown = state.Inhibited && state.Sequence > 0 && !state.ThermalLatched && state.FirstFaultReason.Length == 0 &&
                state.FirstFaultControlId.Length == 0 && state.FirstFaultUtc is null;
            return cleanShutdown || legacyDigest ? true : throw new InvalidDataException("The completed fan record cannot be retired.");
        }
        Nct6687DrBaseline baseline;
        try
        {
            baseline = JsonSerializer.Deserialize<Nct6687DrBaseline>(state.BaselineJson, MotherboardFanControlFiles.JsonOptions)
                ?? throw new InvalidDataException("The original fan settings are missing.");
            Nct6687DrFanAdapter.ValidateRecoverySnapshot(baseline);
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException)
        {
            throw new InvalidDataException("The completed fan record's original settings are invalid.", ex);
        }
        // The baseline digest, hardware digest, ordered control list and controller identity must
        // all agree with the stored baseline before the library check below.
        if (state.BaselineSha256 != MotherboardFanControlCore.Digest(state.BaselineJson) ||
            state.HardwareIdentity != MotherboardFanControlCore.Digest(JsonSerializer.Serialize(baseline.Identity)) ||
            !state.ControlIds.SequenceEqual(baseline.ControlIds, StringComparer.Ordinal) ||
            !Nct6687DrFanAdapter.RecoveryIdentityMatches(current, baseline.Identity))
            throw new InvalidDataException("The completed fan record does not match this controller.");
        // Only a consistent record written by the legacy or previous library retires; one from the
        // current library returns false and is handed to the core.
        return baseline.Identity.AssemblySha256 is Nct6687DrFanAdapter.LegacyLibrarySha256 or Nct6687DrFanAdapter.PreviousLibrarySha256;
    }

    /// <summary>Reads a fan document that its writer may be replacing at that moment, within its size bound.</summary>
    internal static string ReadProtected(string path, int maximumBytes = MotherboardFanControlFiles.MaximumProtectedBytes)
    {
        // FileShare.ReadWrite | Delete lets the writer replace or delete the file while this read
        // still holds it open.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        return MotherboardFanControlFiles.ReadBounded(stream, maximumBytes);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // A shutdown failure is logged instead of thrown so that the writer mutex below is still
        // disposed.
        try { Publish(_core.Shutdown(DateTime.UtcNow)); }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Console.Error.WriteLine("motherboard fan shutdown failed: " + ex.GetType().Name + ": " + ex.Message);
        }
        _writer.Dispose();
    }

    /// <summary>
    /// Releases the writer mutex when the core disposes its fence; Mutex ownership is per thread,
    /// so the release has to run on the thread that acquired it in Fence.
    /// </summary>
    private sealed class Releaser(Mutex mutex) : IDisposable
    {
        public void Dispose() => mutex.ReleaseMutex();
    }
}

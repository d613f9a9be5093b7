/*
 * Attaches to one exact motherboard fan controller exposed by LibreHardwareMonitor, checks its
 * identity and register map through reflection, and then drives chosen fan channels by writing raw
 * configuration registers. TryAttach wraps the library's reflected port reader/writer and its
 * shared bus lock in an adapter. CaptureBaseline must run and durably persist each channel's
 * automatic bytes before SetPercent may write that channel. Each public operation takes the
 * instance gate first and then the bus lease, and every configuration write goes through
 * Transaction's unlock-and-commit handshake. The Restore overloads write saved bytes back per
 * channel, and snapshots from schema 1 or older library hashes can still be restored.
 */
using System.Reflection;
using QuateRen.Core;
using LibreHardwareMonitor.Hardware;

namespace QuateRen.SensorHost;

/// <summary>
/// A seeded motherboard/chip/revision/ports/registers/library combination.
/// No other motherboard, DAC sequence, engine state, or name is authority.
/// </summary>
internal sealed class Nct6687DrFanAdapter
{
    /// <summary>
    /// Library hash required for new control; any identity carrying another hash fails
    /// ValidateIdentity unless it is being validated as a recovery snapshot.
    /// </summary>
    internal const string LibrarySha256 =
        "1D76DE7080BCAA8B568AC2A5D4F36F35D07954B57CF24007E0669A5B707C640E";
    internal const string LibraryProductVersion = "0.9.6";
    /// <summary>
    /// This hash and the next are accepted only when validating recovery snapshots, so channels
    /// configured under those builds can be restored but not newly attached.
    /// </summary>
    internal const string LegacyLibrarySha256 =
        "984B539048880D37257A5EDEAB36378152C54943069F400D68A34565292D35DA";
    internal const string PreviousLibrarySha256 =
        "1A088D6264487401C7E11B4D9A1FF4E05BDBD693757BABEF8F77F15F4EAA84A9";

    // Revision 2.0 exposes the same identity seeded on this toolchain; box or
    // serial numbers are not comparable or persisted as hardware authority.
    internal const string ReviewedBoard = "PRO X870E-P WIFI (MS-7E70)";
    /// <summary>
    /// Also the prefix that Channel uses to build each control and fan sensor identifier.
    /// </summary>
    internal const string HardwareId = "/lpc/nct6687dr/0";

    /// <summary>
    /// Indexed by channel index and compared element by element with the library's own table in
    /// TryAttach. Schema 1 snapshots use it as their duty bank. Indices 4 to 8 have no roster
    /// channel.
    /// </summary>
    private static readonly ushort[] Commands =
    {
        0x0A28, 0x0A29, 0x0A2A, 0x0A2B, 0x0FFF, 0x0FFF, 0x0FFF,
        0x0FFF, 0x0FFF, 0x0BE0, 0x0C70, 0x0C58, 0x0C40, 0x0C28,
        0x0C10, 0x0BF8
    };
    /// <summary>
    /// Schema 2 duty bank, one register per channel. For example, channel 10 maps to 0x0265.
    /// </summary>
    private static readonly ushort[] DirectCommands =
    {
        0x0A28, 0x0A29, 0x0A2A, 0x0A2B, 0x0FFF, 0x0FFF, 0x0FFF,
        0x0FFF, 0x0FFF, 0x08E9, 0x0265, 0x0264, 0x0263, 0x0262,
        0x0261, 0x0260
    };
    /// <summary>
    /// Read-back registers with the same indexing. VerifyPercent compares Outputs[index] with the
    /// requested duty.
    /// </summary>
    private static readonly ushort[] Outputs =
    {
        0x0160, 0x0161, 0x0162, 0x0163, 0x0164, 0x0165, 0x0166, 0x0167,
        0x0FFF, 0x0C93, 0x0E05, 0x0E04, 0x0E03, 0x0E02, 0x0E01, 0x0E00
    };
    /// <summary>
    /// Mode bits for channels 0 to 3 live here. Channels 10 to 15 use SystemModeRegister (see
    /// ModeAddress and ModeMask).
    /// </summary>
    internal const ushort ModeRegister = 0x0A00;
    internal const ushort RequestRegister = 0x0A01;
    private const ushort SystemModeRegister = 0x080F;
    /// <summary>
    /// Polled by Transaction before opening configuration access and again after committing it.
    /// </summary>
    private const ushort EngineStatusRegister = 0x0CF8;
    /// <summary>
    /// The ten channels this adapter accepts. TryAttach requires the library's sensors to match
    /// them one for one.
    /// </summary>
    private static readonly Nct6687DrChannel[] Roster =
    {
        Channel(0, "CPU Fan"), Channel(1, "Pump Fan", "Pump Fan #1"),
        Channel(2, "Chipset Fan"), Channel(3, "EZ-Connect Fan"),
        Channel(10, "System Fan #1"), Channel(11, "System Fan #2"),
        Channel(12, "System Fan #3"), Channel(13, "System Fan #4"),
        Channel(14, "System Fan #5"), Channel(15, "System Fan #6")
    };
    public IReadOnlyList<Nct6687DrChannel> Channels { get; } = Array.AsReadOnly(Roster);
    private readonly INct6687DrRegisterIo _io;
    /// <summary>
    /// The last snapshot persisted by CaptureBaseline. Only schema 2 snapshots are ever stored
    /// here, and it is cleared once a full restore is confirmed.
    /// </summary>
    private Nct6687DrBaseline? _baseline;
    /// <summary>
    /// Serializes every public operation. It is always taken before the bus lease, never after.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Control ids SetPercent has written since their last restore. For these, the pre-write check
    /// against the automatic baseline is skipped because the channel is already manual.
    /// </summary>
    private readonly HashSet<string> _written = new(StringComparer.Ordinal);
    /// <summary>
    /// Validates with recovery off, so only the current library hash is accepted for a live
    /// adapter.
    /// </summary>
    internal Nct6687DrFanAdapter(INct6687DrRegisterIo io)
    {
        _io = io ?? throw new ArgumentNullException(nameof(io));
        ValidateIdentity(io.Identity);
    }

    public Nct6687DrIdentity Identity => _io.Identity;
    public Nct6687DrBaseline? PendingBaseline
    {
        // Returns a copy so callers cannot change the retained snapshot's arrays or dictionary.
        get { lock (_gate) return _baseline is null ? null : Clone(_baseline); }
    }

    /// <summary>
    /// Every failure except OutOfMemoryException becomes a false return with the message in reason,
    /// so callers never see an exception from the attach checks.
    /// </summary>
    public static bool TryAttach(Computer existing, string machineId,
        out Nct6687DrFanAdapter? adapter, out string reason)
    {
        adapter = null;
        try
        {
            ArgumentNullException.ThrowIfNull(existing);
            // Captured here for ReflectedIo, which looks up the library's bus-mutex type in this
            // same assembly.
            Assembly assembly = typeof(Computer).Assembly;
            ReviewedFanLibrary.VerifyLoaded();
            BaseBoardInformation board = existing.SMBios?.Board
                ?? throw new NotSupportedException("The motherboard identity is unavailable.");

            // Tree flattens the hardware list depth first, so the controller is found even when it
            // is nested as sub-hardware. Exactly one match is required.
            IHardware[] motherboards = Tree(existing.Hardware)
                .Where(h => h.HardwareType == HardwareType.SuperIO &&
                    h.Identifier.ToString() == HardwareId).ToArray();
            if (motherboards.Length != 1)
                throw new NotSupportedException(
                    "One exact reviewed motherboard controller is required.");
            IHardware motherboard = motherboards[0];
            if (motherboard.GetType().FullName
                    != "LibreHardwareMonitor.Hardware.Motherboard.SuperIOHardware")
                throw new NotSupportedException(
                    "The motherboard control implementation is not reviewed.");

            // The reads below use private library members. Field and Property throw when a member
            // is missing or null, and that ends in the catch below.
            object superIO = Field(motherboard, "_superIO");
            // The chip, revision, vendor flag, sixteen controls and all four register tables must
            // match this adapter's constants exactly. The mode and request tables must hold the
            // same single register in all sixteen slots.
            if (superIO.GetType().FullName
                    != "LibreHardwareMonitor.Hardware.Motherboard.Lpc.Nct677X" ||
                Property(superIO, "Chip").ToString() != "NCT6687DR" ||
                Convert.ToInt32(Property(superIO, "Chip")) != 0xFFFF ||
                (byte)Field(superIO, "_revision") != 0x92 ||
                !(bool)Field(superIO, "_isNuvotonVendor") ||
                ((Array)Property(superIO, "Controls")).Length != 16 ||
                !((ushort[])Field(superIO, "FAN_PWM_COMMAND_REG"))
                    .SequenceEqual(Commands) ||
                !((ushort[])Field(superIO, "FAN_PWM_OUT_REG"))
                    .SequenceEqual(Outputs) ||
                !((ushort[])Field(superIO, "FAN_CONTROL_MODE_REG"))
                    .SequenceEqual(Enumerable.Repeat(ModeRegister, 16)) ||
                !((ushort[])Field(superIO, "FAN_PWM_REQUEST_REG"))
                    .SequenceEqual(Enumerable.Repeat(RequestRegister, 16)))
                throw new NotSupportedException(
                    "The motherboard chip/register map is not reviewed.");

            // Control sensors come from the public list and fan sensors from a private field. Both
            // must match the roster exactly, and every control must expose a control object.
            ISensor[] controls = motherboard.Sensors
                .Where(s => s.SensorType == SensorType.Control).ToArray();
            ISensor[] fans = ((IEnumerable<ISensor>)Field(motherboard, "_fans")).ToArray();
            if (controls.Any(s => s.Control is null) ||
                !MatchesRoster(
                    controls.Select(s => (s.Index, s.Identifier.ToString()!, s.Name)),
                    fans.Select(s => (s.Index, s.Identifier.ToString()!, s.Name))))
                throw new NotSupportedException(
                    "The motherboard control/fan identities or names differ from the reviewed connections.");

            // The port numbers recorded in the identity come from the live driver objects, so
            // ValidateIdentity checks the values actually in use.
            object native = Field(superIO, "_lpcPort");
            var identity = new Nct6687DrIdentity(
                machineId, board.ManufacturerName, board.ProductName,
                board.Version, motherboard.Identifier.ToString()!,
                "NCT6687DR", 0x92, (ushort)Property(native, "RegisterPort"),
                (ushort)Field(superIO, "_port"), LibrarySha256);
            // The adapter constructor re-validates this identity, so a mismatch thrown there also
            // ends as a false return.
            adapter = new Nct6687DrFanAdapter(new ReflectedIo(superIO, assembly, identity));
            reason = "Reviewed motherboard fan controls connected.";
            return true;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            reason = "Motherboard fan controls unavailable: " + ex.Message;
            return false;
        }
    }

    // Visible commands, the original automatic-source baselines, and the exact
    // configuration bytes are captured inside the host mutex. The callback must
    // durably publish the returned snapshot before the first write.
    public Nct6687DrBaseline CaptureBaseline(
        IEnumerable<string> controlIds, Action<Nct6687DrBaseline> persistBeforeWrites)
    {
        FanControlPolicy.RequireNewAuthority();
        ArgumentNullException.ThrowIfNull(persistBeforeWrites);
        lock (_gate)
        {
            // Resolve returns channels in roster order, whatever order the ids came in.
            Nct6687DrChannel[] requested = Resolve(controlIds);
            Nct6687DrBaseline? previous = _baseline;
            string[] oldIds = previous?.ControlIds ?? Array.Empty<string>();
            // Only ids missing from the previous snapshot get fresh reads. Previously saved
            // channels may already be manual, so their original bytes are carried over unchanged.
            Nct6687DrChannel[] newChannels = requested
                .Where(c => !oldIds.Contains(c.ControlId, StringComparer.Ordinal)).ToArray();
            // The new snapshot covers the union of old and requested channels, so capturing a
            // second fan still lets the first be rolled back.
            Nct6687DrChannel[] recoveryChannels = Resolve(
                oldIds.Concat(requested.Select(c => c.ControlId))
                    .Distinct(StringComparer.Ordinal));
            Dictionary<ushort, byte> registers;
            using (_io.Acquire())
            {
                // Starts from the previous saved bytes so earlier duty values survive. Mode bytes
                // are rebuilt per register below.
                registers = previous is null
                    ? new Dictionary<ushort, byte>()
                    : new Dictionary<ushort, byte>(previous.Registers);

                // Include old, already reviewed targets in recovery. A failed source
                // move to a partial target set must not destroy one-fan rollback.
                foreach (var group in recoveryChannels.GroupBy(ModeAddress))
                {
                    ushort register = group.Key;
                    byte current = _io.Read(register);
                    int targetMask = ModeMask(newChannels.Where(c => ModeAddress(c) == register));
                    // A new channel whose mode bit is already set would be saved as manual, and
                    // ValidateRecoverySnapshot rejects that, so capture stops before anything is
                    // persisted.
                    if ((current & targetMask) != 0)
                        throw new InvalidOperationException(
                            "A requested fan is already in manual control; its automatic baseline cannot be confirmed.");
                    int recoveredMask = previous is null
                        ? 0
                        : ModeMask(Resolve(previous.ControlIds)
                            .Where(c => ModeAddress(c) == register));
                    // Bits of previously saved channels keep their saved automatic values, and all
                    // other bits take the current byte. Example: previous 0x0A00 saved 0x00 for
                    // channel 0, current reads 0x01, new channel 1: recoveredMask 0x01 gives (0x01
                    // & ~0x01) | (0x00 & 0x01) = 0x00.
                    registers[register] = (byte)((current & ~recoveredMask) |
                        ((previous?.Registers.GetValueOrDefault(register) ?? 0) & recoveredMask));
                }
                // Duty bytes are read only for new channels. Old channels keep their previously
                // saved duty bytes.
                foreach (Nct6687DrChannel channel in newChannels)
                    foreach (ushort register in DutyRegisters(channel))
                        registers[register] = _io.Read(register);
            }

            var fresh = new Nct6687DrBaseline
            {
                Schema = 2, Identity = Identity,
                ControlIds = recoveryChannels.Select(c => c.ControlId).ToArray(),
                Registers = registers
            };
            // Validation runs before the callback, so a malformed snapshot is never persisted.
            ValidateBaseline(fresh);
            // The bus lease is released during the callback. The re-read below catches any change
            // made to the new channels in that gap.
            persistBeforeWrites(Clone(fresh));
            using (_io.Acquire())
            {
                // Only new channels are compared, because older ones may legitimately be in manual
                // control by now.
                if (!ConfigurationMatches(fresh, newChannels))
                    throw new IOException(
                        "Motherboard settings changed while the original fan settings were being saved.");
            }
            // The snapshot becomes authoritative only after it has been persisted and rechecked. A
            // throw at any earlier step leaves the previous snapshot in place.
            _baseline = Clone(fresh);
            return Clone(fresh);
        }
    }

    public void SetPercent(string controlId, double percent)
    {
        FanControlPolicy.RequireNewAuthority();
        Nct6687DrChannel channel = Resolve(new[] { controlId }).Single();
        // Validates and converts the percent before any lock is taken, so a bad value writes
        // nothing.
        byte duty = Duty(percent);
        lock (_gate)
        {
            Nct6687DrBaseline baseline = _baseline
                ?? throw new InvalidOperationException(
                    "Original fan settings have not been durably saved.");
            // A channel is writable only if the current snapshot covers it. A later
            // CaptureBaseline for other ids still includes it because of the union above.
            if (!baseline.ControlIds.Contains(controlId, StringComparer.Ordinal))
                throw new InvalidOperationException(
                    "This fan has no durably saved original settings.");
            using var acquired = _io.Acquire();
            // Before the first write, the channel must still match its saved automatic bytes.
            // Otherwise the persisted rollback would not describe the hardware being overridden.
            if (!_written.Contains(controlId) &&
                !ConfigurationMatches(baseline, new[] { channel }))
                throw new IOException("The fan settings changed before control was acquired.");
            // The id is recorded before the transaction runs, so the pre-write check is skipped on
            // later calls even if this write fails.
            _written.Add(controlId);
            Transaction(() =>
            {
                // Duty is written before the mode bit is set, so the channel switches to manual
                // with the requested value already in place.
                foreach (ushort register in DutyRegisters(channel))
                    _io.Write(register, duty);
                ushort mode = ModeAddress(channel);
                _io.Write(mode, (byte)(_io.Read(mode) | ModeMask(new[] { channel })));
            });
            // Reads back the mode bit and every duty register after commit. Any mismatch throws
            // even though the bytes were committed.
            if (!CommandMatches(channel, duty))
                throw new IOException("The motherboard did not confirm the requested fan setting.");
        }
    }

    /// <summary>
    /// Needs no snapshot. The duty must read back exactly, and the output register may differ by at
    /// most one step; 50 percent gives duty 128, so 127 to 129 passes.
    /// </summary>
    public bool VerifyPercent(string controlId, double percent)
    {
        Nct6687DrChannel channel = Resolve(new[] { controlId }).Single();
        byte duty = Duty(percent);
        lock (_gate)
        {
            using var acquired = _io.Acquire();
            return CommandMatches(channel, duty) &&
                Math.Abs(_io.Read(Outputs[channel.Index]) - duty) <= 1;
        }
    }

    public void Restore()
    {
        lock (_gate)
        {
            // Does nothing when no snapshot was captured or the last full restore already cleared
            // it.
            if (_baseline is null) return;
            Restore(_baseline);
            _baseline = null;
            _written.Clear();
        }
    }

    /// <summary>
    /// Restores every channel in the given snapshot. A null snapshot throws ArgumentNullException
    /// before the lock is taken.
    /// </summary>
    public void Restore(Nct6687DrBaseline persisted)
        => Restore(persisted, persisted?.ControlIds
            ?? throw new ArgumentNullException(nameof(persisted)));

    /// <summary>
    /// The snapshot is validated against the live identity first, so bytes saved for another
    /// controller are never written.
    /// </summary>
    public void Restore(Nct6687DrBaseline persisted, IEnumerable<string> controlIds)
    {
        lock (_gate)
        {
            Nct6687DrBaseline baseline = ValidatedClone(persisted);
            Nct6687DrChannel[] requested = Resolve(controlIds);
            // Any requested channel outside the snapshot rejects the whole call before the bus is
            // touched.
            if (requested.Any(c => !baseline.ControlIds.Contains(c.ControlId, StringComparer.Ordinal)))
                throw new InvalidOperationException(
                    "A restore target is outside the original recovery snapshot.");
            using var acquired = _io.Acquire();
            RestoreUnderLock(baseline, requested);
            // These channels need the pre-write baseline check again before their next SetPercent.
            foreach (Nct6687DrChannel channel in requested)
                _written.Remove(channel.ControlId);
            Nct6687DrBaseline? retained = _baseline;
            // The in-memory snapshot is dropped only when this call restored exactly that
            // snapshot, with the same ids and bytes, and the hardware now matches it for every
            // channel. A partial restore keeps it for later recovery.
            if (retained is not null &&
                requested.Select(c => c.ControlId).ToHashSet(StringComparer.Ordinal)
                    .SetEquals(retained.ControlIds) &&
                baseline.ControlIds.ToHashSet(StringComparer.Ordinal)
                    .SetEquals(retained.ControlIds) &&
                baseline.Registers.Count == retained.Registers.Count &&
                baseline.Registers.All(pair =>
                    retained.Registers.TryGetValue(pair.Key, out byte value) &&
                    value == pair.Value) &&
                ConfigurationMatches(retained, Resolve(retained.ControlIds)))
            {
                _baseline = null;
                _written.Clear();
            }
        }
    }

    /// <summary>Restore one saved original fan independently of every other fan.</summary>
    public void RestoreChannel(string controlId, Nct6687DrBaseline persisted)
    {
        lock (_gate)
        {
            Nct6687DrBaseline baseline = ValidatedClone(persisted);
            Nct6687DrChannel requested = Resolve(new[] { controlId }).Single();
            if (!baseline.ControlIds.Contains(controlId, StringComparer.Ordinal))
                throw new InvalidOperationException(
                    "This fan is not part of the original recovery snapshot.");
            using var acquired = _io.Acquire();
            // Leaves the retained snapshot in place, so other channels stay recoverable and this
            // one can be written again after a fresh check.
            RestoreUnderLock(baseline, new[] { requested });
            _written.Remove(controlId);
        }
    }

    public bool VerifyRestored(Nct6687DrBaseline persisted, IEnumerable<string>? controlIds = null)
    {
        lock (_gate)
        {
            Nct6687DrBaseline baseline = ValidatedClone(persisted);
            // With no ids given, every channel in the snapshot is compared.
            Nct6687DrChannel[] requested = Resolve(controlIds ?? baseline.ControlIds);
            if (requested.Any(c => !baseline.ControlIds.Contains(c.ControlId, StringComparer.Ordinal)))
                throw new InvalidOperationException("A verification target is outside the recovery snapshot.");
            using var acquired = _io.Acquire();
            return ConfigurationMatches(baseline, requested);
        }
    }

    /// <summary>
    /// The caller holds the gate and the bus lease. Duty bytes go first, then only the restored
    /// channels' mode bits are replaced, so other channels keep their current mode.
    /// </summary>
    private void RestoreUnderLock(Nct6687DrBaseline baseline, Nct6687DrChannel[] channels)
    {
        Transaction(() =>
        {
            foreach (Nct6687DrChannel channel in channels)
                foreach (ushort register in DutyRegisters(channel, baseline.Schema))
                    _io.Write(register, baseline.Registers[register]);
            foreach (var group in ModeGroups(channels, baseline.Schema))
            {
                int restored = ModeMask(group);
                // Example: 0x0A00 reads 0x03, restoring channel 1 whose saved byte is 0x00: mask
                // 0x02 gives (0x03 & ~0x02) | (0x00 & 0x02) = 0x01, and channel 0 stays manual.
                _io.Write(group.Key, (byte)((_io.Read(group.Key) & ~restored) |
                    (baseline.Registers[group.Key] & restored)));
            }
        });
        if (!ConfigurationMatches(baseline, channels))
            throw new IOException("Original motherboard fan settings were not fully restored; recovery remains required.");
    }

    /// <summary>
    /// Opens configuration access if needed, runs the writes, then commits. Timeouts and rejection
    /// surface as IOException.
    /// </summary>
    private void Transaction(Action operation)
    {
        // Access counts as open when status bit 0x08 is set and bit 0x40 is clear.
        bool Accessible() => (_io.Read(EngineStatusRegister) & 0x48) == 0x08;
        bool WaitFor(Func<bool> ready)
        {
            // At most 1001 checks with a 1 ms delay between them, so each wait gives up after
            // about one second plus read time.
            for (int attempt = 0; attempt <= 1000; attempt++)
            {
                if (ready()) return true;
                if (attempt != 1000) _io.Delay(1);
            }
            return false;
        }

        // If access is already open, the request step is skipped and the writes go straight
        // through.
        if (!Accessible())
        {
            // Never force a locked or busy engine. No configuration byte is
            // written until the hardware confirms its engine-free precondition.
            if (!WaitFor(() => (_io.Read(EngineStatusRegister) & 0x08) == 0 &&
                (_io.Read(RequestRegister) & 0x80) == 0))
                throw new IOException("Motherboard fan configuration is busy; no configuration bytes were written.");
            // Sets request bit 0x80 with a read-modify-write so the other bits of the request
            // register are preserved.
            _io.Write(RequestRegister, (byte)(_io.Read(RequestRegister) | 0x80));
            _io.Delay(10);
            if (!WaitFor(Accessible))
                throw new IOException("Motherboard did not unlock fan configuration.");
        }
        // Commit runs in finally, so bytes already written by a failing operation are still
        // committed. An exception thrown in finally replaces the original one.
        try { operation(); }
        finally
        {
            if (!Accessible())
                throw new IOException("Motherboard fan configuration closed before commit.");
            // Sets request bit 0x40, then waits for status bit 0x20. If status bit 0x10 is then
            // set, the code treats the commit as rejected.
            _io.Write(RequestRegister, (byte)(_io.Read(RequestRegister) | 0x40));
            _io.Delay(10);
            if (!WaitFor(() => (_io.Read(EngineStatusRegister) & 0x20) != 0))
                throw new IOException("Motherboard did not acknowledge fan configuration.");
            if ((_io.Read(EngineStatusRegister) & 0x10) != 0)
                throw new IOException("Motherboard rejected fan configuration.");
        }
    }

    /// <summary>
    /// True only when the channel's mode bit is set and every duty register holds exactly the
    /// requested byte.
    /// </summary>
    private bool CommandMatches(Nct6687DrChannel channel, byte duty) =>
        (_io.Read(ModeAddress(channel)) & ModeMask(new[] { channel })) != 0 &&
        DutyRegisters(channel).All(register => _io.Read(register) == duty);

    /// <summary>
    /// Compares only the masked mode bits and duty registers of the given channels. Bits belonging
    /// to other channels may differ.
    /// </summary>
    private bool ConfigurationMatches(Nct6687DrBaseline baseline, Nct6687DrChannel[] channels)
        => ModeGroups(channels, baseline.Schema).All(group =>
            (_io.Read(group.Key) & ModeMask(group)) ==
                (baseline.Registers[group.Key] & ModeMask(group))) &&
        channels.SelectMany(c => DutyRegisters(c, baseline.Schema)).All(register =>
            _io.Read(register) == baseline.Registers[register]);

    /// <summary>
    /// A null snapshot or null collections become InvalidOperationException, and the returned copy
    /// shares no arrays or dictionary with the caller's object.
    /// </summary>
    private Nct6687DrBaseline ValidatedClone(Nct6687DrBaseline baseline)
    {
        if (baseline is null || baseline.ControlIds is null || baseline.Registers is null)
            throw new InvalidOperationException("The original fan recovery snapshot is unavailable.");
        Nct6687DrBaseline clone = Clone(baseline);
        ValidateBaseline(clone);
        return clone;
    }

    // Every saved target must be a reviewed channel, the saved register set
    // must equal the expected duty and mode addresses, and every saved mode bit
    // must be automatic. Schema 1 remains readable for its established recovery
    // path with its own fixed mode-address set.
    private void ValidateBaseline(Nct6687DrBaseline baseline)
    {
        // The structural check runs first, then the identity must equal the live one apart from
        // the library hash.
        ValidateRecoverySnapshot(baseline);
        if (!RecoveryIdentityMatches(Identity, baseline.Identity))
            throw new InvalidOperationException("The fan recovery snapshot belongs to a different or unsupported controller.");
    }

    /// <summary>
    /// Static so a persisted snapshot can be checked without an attached adapter. The identity
    /// check runs in recovery mode, so older accepted hashes pass.
    /// </summary>
    internal static void ValidateRecoverySnapshot(Nct6687DrBaseline? baseline)
    {
        if (baseline is null || baseline.Schema is not (1 or 2) ||
            baseline.Identity is null || baseline.ControlIds is null ||
            baseline.Registers is null)
            throw new InvalidOperationException(
                "The original fan recovery snapshot is unavailable or unsupported.");
        try { ValidateIdentity(baseline.Identity, recovery: true); }
        catch (NotSupportedException ex)
        {
            throw new InvalidOperationException(
                "The fan recovery snapshot has an unreviewed motherboard identity.", ex);
        }

        Nct6687DrChannel[] channels = Resolve(baseline.ControlIds);
        // Schema 2 expects one duty register per channel plus each used mode register. Schema 1
        // expects the seven-register aux bank for channels 10 and up and only ModeRegister.
        var expected = channels.SelectMany(c => DutyRegisters(c, baseline.Schema))
            .Concat(baseline.Schema == 1
                ? new ushort[] { ModeRegister }
                : channels.Select(ModeAddress))
            .ToHashSet();
        // Saved keys must equal the expected set exactly, with no extras or gaps. Every saved mode
        // bit must be clear, meaning the snapshot was taken while the channel was automatic.
        if (!expected.SetEquals(baseline.Registers.Keys) ||
            ModeGroups(channels, baseline.Schema).Any(group => (baseline.Registers[group.Key] & ModeMask(group)) != 0))
            throw new InvalidOperationException("The fan recovery register snapshot is incomplete, modified, or initially manual.");
    }

    internal static bool RecoveryIdentityMatches(Nct6687DrIdentity actual, Nct6687DrIdentity recorded)
    {
        try { ValidateIdentity(actual); ValidateIdentity(recorded, recovery: true); }
        catch (NotSupportedException) { return false; }
        // The recorded hash is overwritten with the current one before the record comparison, so a
        // snapshot from an older accepted build matches when every other field is equal.
        return actual == recorded with { AssemblySha256 = LibrarySha256 };
    }

    private static void ValidateIdentity(Nct6687DrIdentity identity, bool recovery = false)
    {
        // The machine id must be non-blank, at most 256 characters and free of control characters.
        // The board, chip, revision, register port pair and data port range are fixed. Older
        // hashes pass only in recovery.
        if (identity is null || string.IsNullOrWhiteSpace(identity.MachineId) ||
            identity.MachineId.Length > 256 ||
            identity.MachineId.Any(char.IsControl) ||
            identity.BoardManufacturer is not ("Micro-Star International Co., Ltd." or "MSI") ||
            identity.BoardProduct != ReviewedBoard ||
            identity.BoardVersion != "2.0" || identity.HardwareId != HardwareId ||
            identity.Chip != "NCT6687DR" || identity.Revision != 0x92 ||
            identity.RegisterPort is not (0x2E or 0x4E) ||
            identity.DataPort is 0 or > 0xFFF9 ||
            (identity.AssemblySha256 != LibrarySha256 &&
                (!recovery || identity.AssemblySha256 is not (LegacyLibrarySha256 or PreviousLibrarySha256))))
            throw new NotSupportedException(
                "The exact motherboard, chip, machine, and library identity is not reviewed.");
    }

    private static Nct6687DrChannel[] Resolve(IEnumerable<string> controlIds)
    {
        ArgumentNullException.ThrowIfNull(controlIds);
        // Taking at most 11 ids is enough to detect more than ten without enumerating an unbounded
        // sequence.
        string[] ids = controlIds.Take(Roster.Length + 1).ToArray();
        // Rejects an empty list, duplicates and any id not in the roster, using exact ordinal
        // matches.
        if (ids.Length is 0 or > 10 || ids.Distinct(StringComparer.Ordinal).Count() != ids.Length ||
            ids.Any(id => !Roster.Any(c => c.ControlId == id)))
            throw new InvalidOperationException("Fan targets must be unique exact reviewed motherboard control identities.");
        return Roster.Where(c => ids.Contains(c.ControlId, StringComparer.Ordinal)).ToArray();
    }

    private static byte Duty(double percent)
    {
        if (!double.IsFinite(percent) || percent is < 0 or > 100)
            throw new ArgumentOutOfRangeException(nameof(percent));
        // Scales 0 to 100 onto 0 to 255, rounding midpoints away from zero. For example, 50 gives
        // 127.5, which becomes 128, and 100 gives 255.
        return (byte)Math.Round(percent * 255D / 100D, MidpointRounding.AwayFromZero);
    }
    internal static bool MatchesRoster(
        IEnumerable<(int Index, string Identifier, string Name)> controls,
        IEnumerable<(int Index, string Identifier, string Name)> fans)
    {
        // Reading 11 rows proves there are not more than ten. Each roster channel must then match
        // exactly one control row and one fan row by index, identifier and name.
        var controlRows = controls.Take(11).ToArray();
        var fanRows = fans.Take(11).ToArray();
        return controlRows.Length == Roster.Length &&
            fanRows.Length == Roster.Length &&
            Roster.All(c =>
                controlRows.Count(s => s.Index == c.Index &&
                    s.Identifier == c.ControlId && s.Name == c.ControlName) == 1 &&
                fanRows.Count(s => s.Index == c.Index &&
                    s.Identifier == c.FanId && s.Name == c.Name) == 1);
    }
    /// <summary>
    /// The fan name falls back to the control name, so only the pump channel has different control
    /// and fan sensor names.
    /// </summary>
    private static Nct6687DrChannel Channel(int index, string controlName,
        string? fanName = null) => new(index, fanName ?? controlName,
        "/lpc/nct6687dr/0/control/" + index, "/lpc/nct6687dr/0/fan/" + index,
        controlName);
    /// <summary>
    /// Channels 0 to 3 use bits 0 to 3. Channels 10 to 15 use bit 17 minus the index: channel 10
    /// uses bit 7 (0x80) and channel 15 uses bit 2 (0x04).
    /// </summary>
    private static int ModeMask(IEnumerable<Nct6687DrChannel> channels)
        => channels.Aggregate(0, (mask, c) => mask |
            (1 << (c.Index < 4 ? c.Index : 17 - c.Index)));
    private static ushort ModeAddress(Nct6687DrChannel channel)
        => channel.Index < 4 ? ModeRegister : SystemModeRegister;
    /// <summary>
    /// Schema 1 leaves out channels 10 and up, so their mode bits are never validated, compared or
    /// restored under that schema.
    /// </summary>
    private static IEnumerable<System.Linq.IGrouping<ushort, Nct6687DrChannel>>
        ModeGroups(IEnumerable<Nct6687DrChannel> channels, int schema) =>
        channels.Where(c => schema != 1 || c.Index < 4).GroupBy(ModeAddress);
    /// <summary>
    /// Schema 2 and schema 1 channels 0 to 3 return one register. A schema 1 channel 10 returns
    /// 0x0C70, 0x0C72 and so on through 0x0C7C.
    /// </summary>
    private static IEnumerable<ushort> DutyRegisters(Nct6687DrChannel channel, int schema = 2)
    {
        // Schema 2 writes the direct command bank; schema 1 recovery writes the
        // auxiliary bank and never expands an aux channel into the direct bank.
        if (schema == 1 && channel.Index >= 4)
            return Enumerable.Range(0, 7).Select(i =>
                (ushort)(Commands[channel.Index] + 2 * i));
        IEnumerable<ushort> primary = new[]
            { schema == 1 ? Commands[channel.Index] : DirectCommands[channel.Index] };
        return primary;
    }
    /// <summary>
    /// The identity is copied by reference; the id array and register dictionary are new copies.
    /// </summary>
    private static Nct6687DrBaseline Clone(Nct6687DrBaseline value) => new()
    {
        Schema = value.Schema, Identity = value.Identity,
        ControlIds = value.ControlIds.ToArray(),
        Registers = new Dictionary<ushort, byte>(value.Registers)
    };
    /// <summary>
    /// Yields each node before its sub-hardware, recursively.
    /// </summary>
    private static IEnumerable<IHardware> Tree(IEnumerable<IHardware> hardware)
    {
        foreach (IHardware node in hardware)
        {
            yield return node;
            foreach (IHardware child in Tree(node.SubHardware)) yield return child;
        }
    }
    /// <summary>
    /// A missing member and a member whose value is null both raise MissingFieldException here.
    /// </summary>
    private static object Field(object value, string name) =>
        value.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(value)
            ?? throw new MissingFieldException(value.GetType().FullName, name);
    private static object Property(object value, string name) =>
        value.GetType().GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(value)
            ?? throw new MissingMemberException(value.GetType().FullName, name);

    /// <summary>The delegate is native to LibreHardwareMonitorLib 0.9.6.</summary>
    private sealed class ReflectedIo : INct6687DrRegisterIo
    {
        private readonly Func<ushort, byte> _read;
        private readonly Action<ushort, byte> _write;
        private readonly Func<int, bool> _wait;
        private readonly Action _release;

        public Nct6687DrIdentity Identity { get; }
        internal ReflectedIo(object native, Assembly assembly, Nct6687DrIdentity identity)
        {
            Identity = identity;
            _read = NativeMethod(native, "ReadByte").CreateDelegate<Func<ushort, byte>>(native);
            _write = NativeMethod(native, "WriteByte").CreateDelegate<Action<ushort, byte>>(native);
            // GetType with throwOnError set fails with an exception instead of returning null when
            // the type is absent.
            Type mutex = assembly.GetType("LibreHardwareMonitor.Hardware.Mutexes", true)!;
            _wait = StaticMethod(mutex, "WaitIsaBus").CreateDelegate<Func<int, bool>>();
            _release = StaticMethod(mutex, "ReleaseIsaBus").CreateDelegate<Action>();
        }
        // Never replace the ISA lock with another process-local mutex here;
        // it is the library's own shared bus lock.
        public IDisposable Acquire()
        {
            // Passes 1000 to the library's bus wait. If that wait fails, nothing has been read or
            // written under this call.
            if (!_wait(1000))
                throw new IOException("The motherboard bus is busy; no fan settings were changed.");
            return new Lease(_release);
        }
        public byte Read(ushort register) => _read(register);
        public void Write(ushort register, byte value) => _write(register, value);
        /// <summary>
        /// The polling loops in Transaction count on this to block the calling thread.
        /// </summary>
        public void Delay(int milliseconds) => Thread.Sleep(milliseconds);
        private static MethodInfo NativeMethod(object native, string name) =>
            native.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic)
                ?? throw new MissingMethodException(native.GetType().FullName, name);
        private static MethodInfo StaticMethod(Type type, string name) =>
            type.GetMethod(name, BindingFlags.Static | BindingFlags.Public)
                ?? throw new MissingMethodException(type.FullName, name);
    }
    /// <summary>
    /// Returned by Acquire so callers can use using to release the bus lock.
    /// </summary>
    private sealed class Lease : IDisposable
    {
        private Action? _release;
        public Lease(Action release) => _release = release;
        /// <summary>
        /// Interlocked.Exchange clears the delegate before calling it, so repeated or concurrent
        /// Dispose calls release the bus lock at most once.
        /// </summary>
        public void Dispose() => Interlocked.Exchange(ref _release, null)?.Invoke();
    }
}

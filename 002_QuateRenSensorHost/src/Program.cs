/*
 * Runs a hardware-sensor host that either hands one command-line flag to a self-test, probe or
 * worker routine and returns that routine's exit code, or runs a timed polling loop that publishes
 * sensor snapshots. For the loop, Main picks the snapshot path and output directory from the mode.
 * The protected modes are refused unless elevation, process path, argument and directory-ACL
 * checks pass. It then takes a file lease and a per-directory named mutex and opens the telemetry
 * providers. Each cycle polls, merges, clamps, builds convenience data, may tick motherboard fans,
 * and submits the snapshot through a publisher that writes it via HostState.WriteSnapshot.
 * HostState holds the providers, paths and cancellation source shared by the Ctrl+C, stop-signal,
 * process-exit and publisher-failure callbacks; cancellation ends the loop, and CloseProviders
 * runs in a finally block.
 */
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using QuateRen.Core;
using QuateRen.SensorHost;

internal partial class Program
{
    /// <summary>
    /// Exit codes: 0 for success or a requested stop, 2 for a bad flag or provider-open failure, 3
    /// for an ownership refusal, 4 when the lease or the singleton mutex is taken, 5 for a refused
    /// protected invocation, and 6 for snapshot-write failure. Checks run top to bottom and the
    /// first match returns, so their order decides which routine a mixed argument list reaches.
    /// </summary>
    private static int Main(string[] args)
    {
        // Arguments comes from Environment.GetCommandLineArgs, not args, so index 0 is the program
        // path and flags start at index 1. That is why the exact checks below use Skip(1), Length
        // == 2 and Arguments[1].
        var state = new HostState { Arguments = Environment.GetCommandLineArgs() };
        // Opens the bridge's named mutex only to learn whether it exists, then releases the handle
        // at once. A missing mutex gives false, but an access-denied error still proves the mutex
        // exists, so it also counts as running.
        bool IncumbentBridgeRunning()
        {
            try
            {
                using var _ = System.Threading.Mutex.OpenExisting("Local\\QuateRenSensorBridge");
                return true;
            }
            catch (System.Threading.WaitHandleCannotBeOpenedException) { return false; }
            catch (UnauthorizedAccessException) { return true; }
        }
        // True only when the current Windows identity is in the built-in Administrators role; any
        // exception gives false. It is not cached, so every call queries the token again.
        bool IsElevated()
        {
            try
            {
                using var id = System.Security.Principal.WindowsIdentity.GetCurrent();
                return new System.Security.Principal.WindowsPrincipal(id)
                    .IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
            }
            catch (Exception) { return false; }
        }
        // Opens its own provider with a null failure tracker and prints one line per sensor from a
        // single Poll. It then writes each recorded update failure to stderr. If the provider
        // constructor throws, it returns 2 without polling.
        int DumpAndExit()
        {
            LhmTelemetryProvider? dmp;
            try { dmp = new LhmTelemetryProvider(null, true); }
            catch (Exception bad) { Console.WriteLine("OPEN FAIL: " + bad.Message); return 2; }
            Console.WriteLine("elevated: " + IsElevated());
            // The readings are materialized once, so the total printed below matches the number of
            // lines written.
            var list = dmp.Poll().Readings.Select(r => r.Sensor).ToList();
            foreach (var s in list)
                Console.WriteLine($"[{s.HardwareType}] {s.HardwareName,-34} {s.SensorType,-12} {s.SensorName,-28} {s.Value}");
            Console.WriteLine($"total sensors: {list.Count}");
            foreach (var f in dmp.UpdateFailures.Snapshot())
                Console.Error.WriteLine($"UPDATE FAIL [{f.HardwareIdentifier}] {f.ErrorType}: {f.Message}");
            dmp.Dispose();
            return 0;
        }
        // This prefix must be tested before the broader --fan-library prefix below, because every
        // such flag also begins with that one. A matching argument anywhere in the list claims the
        // run, but only a single exact flag dispatches; anything else returns 2.
        if (state.Arguments.Skip(1).Any(a => a.StartsWith("--fan-library-amd-fan", StringComparison.OrdinalIgnoreCase)))
        {
            if (state.Arguments.Length == 2 && state.Arguments[1] == "--fan-library-amd-fan-capability-probe")
                return AmdWorker.RunFanCapabilityProbe();
            if (state.Arguments.Length == 2 && state.Arguments[1] == "--fan-library-amd-fan-settings-probe")
                return AmdWorker.RunFanCommand(settingsProbe: true);
            // The command, recovery-watch and recover-orphan flags dispatch only in a non-elevated
            // process. When elevated they fall through to the refusal message. The probes and the
            // inventory run either way.
            if (state.Arguments.Length == 2 && state.Arguments[1] == "--fan-library-amd-fan-command"
                && !IsElevated())
                return AmdWorker.RunFanCommand();
            if (state.Arguments.Length == 2 && state.Arguments[1] == "--fan-library-amd-fan-recovery-watch"
                && !IsElevated())
                return GpuFanRecovery.Run();
            if (state.Arguments.Length == 2 && state.Arguments[1] == "--fan-library-amd-fan-recover-orphan"
                && !IsElevated())
                return AmdWorker.RunOrphanRecovery();
            if (state.Arguments.Length == 2 && state.Arguments[1] == "--fan-library-amd-fan-recovery-inventory")
                return GpuFanRecovery.RunInventory();
            Console.Error.WriteLine("GPU fan commands require one exact flag and an ordinary user process; no hardware was opened.");
            return 2;
        }
        // Same pattern: any argument with the prefix claims the run, and only the sole exact flag
        // dispatches.
        if (state.Arguments.Skip(1).Any(a => a.StartsWith("--fan-library", StringComparison.OrdinalIgnoreCase)))
        {
            if (state.Arguments.Length == 2 && state.Arguments[1] == "--fan-library-self-test")
                return ReviewedFanLibrary.Preflight();
            if (state.Arguments.Length == 2 && state.Arguments[1] == "--fan-library-identity-tests")
                return ReviewedFanLibraryChecks.Run();
            Console.Error.WriteLine("Fan-library checks require one exact check flag; no hardware was opened.");
            return 2;
        }
        // Runs two host checks against fixtures. The first checks that channel 0 of a default
        // fixture is taken as a CPU or chassis channel. The second builds a fixture with a
        // 64-character argument and expects SetPercent to throw InvalidOperationException while
        // the fixture's io reports zero writes.
        if (state.Arguments.Length == 2 && state.Arguments[1] == "--fan-monitoring-self-test")
            return QuateRen.Core.FanMonitoringSelfTest.Run("Host", check =>
            {
                var (adapter, _) = Nct6687DrFanAdapterChecks.CreateFixture();
                check("Host retains explicit supported CPU and chassis identities", MotherboardFanHostSession.IsCpuOrChassisChannel(adapter.Channels[0]));
                var (controlled, io) = Nct6687DrFanAdapterChecks.CreateFixture(new string('A', 64));
                var armed = false;
                try { controlled.SetPercent(controlled.Channels[0].ControlId, 100); }
                catch (InvalidOperationException) { armed = true; }
                check("Host direct duty refuses before register access", armed && io.Writes == 0);
            });
        // Prefix groups like this one must come before the HasArgument checks below, so a
        // near-miss flag returns 2 instead of falling into the loop.
        if (state.Arguments.Skip(1).Any(a => a.StartsWith("--amd-fan-capability", StringComparison.OrdinalIgnoreCase)))
        {
            if (state.Arguments.Length == 2 && state.Arguments[1] == "--amd-fan-capability-self-test")
                return AmdFanCapabilityChecks.Run();
            if (state.Arguments.Length == 2 && state.Arguments[1] == "--amd-fan-capability-probe")
                return AmdWorker.RunFanCapabilityProbe();
            Console.Error.WriteLine("Use one exact AMD fan capability flag; no hardware was opened.");
            return 2;
        }
        if (state.Arguments.Skip(1).Any(a => a.StartsWith("--gpu-fan-control", StringComparison.OrdinalIgnoreCase)))
        {
            if (state.Arguments.Length == 2 && state.Arguments[1] == "--gpu-fan-control-self-test")
                return GpuFanControlChecks.Run();
            Console.Error.WriteLine("Use one exact GPU offline check flag; no hardware was opened.");
            return 2;
        }
        // HasArgument matches a whole argument anywhere in the list, ignoring case. Unlike the
        // exact groups above, these flags may appear among other arguments, and the first one
        // matched in this order wins.
        if (state.HasArgument("--amd-worker"))
            return AmdWorker.Run();
        if (state.HasArgument("--telemetry-self-test"))
            return TelemetryProviderSelfTest.Run();
        if (state.HasArgument("--windows-storage-self-test"))
            return WindowsStorageProviderChecks.Run();
        if (state.HasArgument("--query-timing-self-test"))
            return HardwareQueryTimingSelfTest.Run();
        if (state.HasArgument("--sensor-diagnostics-self-test"))
            return SensorFlightRecorderChecks.Run(null);
        if (state.HasArgument("--mobo-fan-adapter-self-test"))
            return Nct6687DrFanAdapterChecks.Run();
        if (state.HasArgument("--mobo-fan-control-self-test"))
            return MotherboardFanControlChecks.Run();
        if (state.HasArgument("--mobo-fan-recovery-self-test"))
            return MotherboardFanRecoveryChecks.Run();
        // Matched case-sensitively, and only as the sole argument.
        if (state.Arguments.Length == 2 && string.Equals(state.Arguments[1], "--mode=mobo-fan-recovery", StringComparison.Ordinal))
            return MotherboardFanRecoveryWorker.Run();
        if (state.HasArgument("--self-test"))
            return HardwareUpdateFailureTrackerSelfTest.Run();
        if (state.HasArgument("--display-frames-self-test"))
            return DisplayFrameCounterSelfTest.Run();
        if (state.HasArgument("--game-frames-self-test"))
            return GameFrameChecks.Run();
        if (state.HasArgument("--game-frames-live-check"))
            return GameFrameChecks.LiveCheck(IsElevated(), state.GetArgumentValue("--game-frames-report"));
        // A present but non-numeric probe length falls back to 30 seconds. This parse uses the
        // current culture, while the display probe below parses with the invariant culture.
        string? gameFramesProbe = state.GetArgumentValue("--game-frames-probe");
        if (gameFramesProbe != null)
            return GameFrameChecks.Probe(int.TryParse(gameFramesProbe, out var gameProbeLength) ? gameProbeLength : 30,
                IsElevated(), state.GetArgumentValue("--game-frames-report"));
        string? displayFramesProbe = state.GetArgumentValue("--display-frames-probe");
        if (displayFramesProbe != null)
            return DisplayFrameCounterSelfTest.Probe(int.TryParse(displayFramesProbe, NumberStyles.Integer,
                CultureInfo.InvariantCulture, out var displayProbeLength) ? displayProbeLength : 30, IsElevated());

        // Each option is read as "name=value" with the invariant culture, and a missing or
        // unparsable value takes the fallback. Samples, exit-after and idle-exit act in the loop
        // only when greater than zero, so their default of 0 leaves the run unbounded.
        int interval = state.GetIntArgument("--interval", 1000), samples = state.GetIntArgument("--samples", 0);
        int exitAfter = state.GetIntArgument("--exit-after", 0);
        int idleExit = state.GetIntArgument("--idle-exit", 0);   // parity with the PS bridge; 0 = off
        string? probe = state.GetArgumentValue("--probe");
        bool force = state.HasArgument("--force");
        bool enhancedMode = state.HasArgument("--mode=enhanced");
        bool fieldDevelopmentMode = state.HasArgument("--mode=field-development");

        // Both protected modes refuse with exit 5 unless the process is elevated and runs from the
        // protected host path. They also refuse if --force, idle-exit, --probe or --dump is given,
        // if either CCO environment variable is set, or if both modes are requested together.
        var nonStopMode = enhancedMode || fieldDevelopmentMode;
        if (nonStopMode)
        {
            // Either variable counts when it holds anything other than whitespace.
            var removal = !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("CCO_ROOT"))
                || !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("CCO_RUNTIME"));
            if (!IsElevated()
                || !QuateRenVersion.IsProtectedSensorHostPath(Environment.ProcessPath)
                || force || idleExit > 0 || probe != null
                || state.HasArgument("--dump")
                || removal
                || (enhancedMode && fieldDevelopmentMode))
            {
                Console.Error.WriteLine("REFUSING unsafe protected-host invocation.");
                return 5;
            }
        }
        // Enhanced mode writes the protected sensors.snapshot.json, field-development mode writes
        // its own snapshot path, and standard mode writes into the runtime directory. Both
        // protected modes share the protected data directory for their other output files.
        state.snapshotPath = enhancedMode
            ? SensorDataPaths.ProtectedFile("sensors.snapshot.json")
            : fieldDevelopmentMode
                ? SensorDataPaths.FieldDevelopmentSnapshotPath
            : CrystalPaths.Runtime("sensors.snapshot.json");
        state.outputDir = nonStopMode
            ? SensorDataPaths.ProtectedDataDirectory
            : CrystalPaths.RuntimeDir;
        // The layout check runs only for the protected modes, and it runs before any lease, mutex
        // or provider is taken.
        if (nonStopMode && !IsSafeOutputLayout(state.outputDir, state.snapshotPath))
        {
            Console.Error.WriteLine("REFUSING enhanced host: protected sensor-output directory is missing or unsafe.");
            return 5;
        }
        // A dump runs before the lease and singleton are taken, so it can run beside a live host.
        // Protected modes never reach it, because --dump is refused above.
        if (state.HasArgument("--dump")) return DumpAndExit();

        // The lease is held for the rest of Main by the using declaration; a null result means it
        // is taken, and holderDetail says why.
        using var holder = SnapshotWriter.TryAcquireLifetimeLease(state.snapshotPath, out var holderDetail);
        if (holder == null)
        {
            Console.Error.WriteLine("REFUSING TO START: " + holderDetail);
            return 4;
        }
        // The tag is the first 8 bytes of a SHA-256 of the lowercased output directory. Hosts
        // writing different directories can therefore coexist, while two hosts on one directory,
        // even spelled with different letter case, cannot.
        var hostIdentity = @"Local\QuateRenPortSensorHost_" + HashDirectoryTag(state.outputDir);
        // Created already owned; gotSingleton is false when a mutex of that name existed, and the
        // process then exits with 4.
        using var singleton = new System.Threading.Mutex(true, hostIdentity, out bool gotSingleton);
        if (!gotSingleton)
        {
            Console.Error.WriteLine($"another sensor host already owns {state.outputDir} ({hostIdentity})");
            return 4;
        }
        // Only the protected modes get a stop signal. In standard mode it stays null, so no wait
        // is registered and the after-loop request branch never fires.
        state.stopSignal = nonStopMode
            ? SensorStopSignal.Create("Local\\QuateRenSensorBridgeStop")
            : null;
        using var stopSignal = state.stopSignal;
        var lifetimePolicy = new BackgroundLifetimePolicy();
        var modeStopwatch = Stopwatch.StartNew();
        // The result is discarded here. Inside the loop the policy is asked again each cycle with
        // the real time since this stopwatch started.
        if (nonStopMode) lifetimePolicy.ShouldStop(AppProcessLifetime.IsPresent(), TimeSpan.Zero);
        state.providersClosed = false;
        state.appLifetimeEnded = false;
        bool incumbent = IncumbentBridgeRunning();
        // Without --force, a refused ownership check exits with 3. If the bridge mutex is present,
        // a hint naming it as the likely owner is printed as well.
        var own = SnapshotWriter.CheckOwnership(state.snapshotPath);
        if (!own.Allowed && !force)
        {
            Console.Error.WriteLine("REFUSING TO START: " + own.Reason);
            if (incumbent)
                Console.Error.WriteLine("  (the PowerShell bridge's mutex Local\\QuateRenSensorBridge is held, so that is almost certainly who owns this file)");
            return 3;
        }
        Console.WriteLine("snapshot   : " + state.snapshotPath);
        Console.WriteLine("ownership  : " + (force ? "FORCED — " : "") + own.Reason);
        Console.WriteLine("incumbent  : PS bridge " + (incumbent ? "RUNNING" : "not running"));
        if (incumbent) Console.WriteLine("WARNING    : a second LHM instance is now polling the same hardware. "
                                           + "Writing to a different runtime keeps the CONTRACT files apart, but the "
                                           + "Super-I/O chip has one set of registers. Keep parallel runs short.");
        Console.WriteLine($"elevated   : {IsElevated()}");
        Console.WriteLine($"interval   : {interval} ms");

        MonitoringScheduling.NormalizeOwnProcess();

        using var recorder = SensorFlightRecorder.Start("collector", enhancedMode);
        using var storageProvider = new WindowsStorageProvider();
        SensorFlightRecorder.Note(DiagnosticStage.AmdProviderOpen, contractWrite: true);
        // If the created provider reports that the legacy reader can be used, it is disposed and
        // dropped. The startup error then replaces the detail text, and the LHM provider is opened
        // with legacyNeeded set.
        state.amdProvider = AmdTelemetryProvider.TryCreate(nonStopMode, IsElevated(), out var amdDetail);
        // The startup snapshot from QualifyStartup is kept, and the first loop cycle uses it in
        // place of a fresh AMD poll.
        TelemetryProviderSnapshot? amdStartup = state.amdProvider?.QualifyStartup(WindowsPciIdentity.ReadCompleteDisplayInventory());
        bool legacyNeeded = state.amdProvider == null || state.amdProvider.CanUseLegacyReader;
        if (legacyNeeded && state.amdProvider != null)
        {
            amdDetail = amdStartup?.Error ?? amdDetail;
            state.amdProvider.Dispose();
            state.amdProvider = null;
            amdStartup = null;
        }
        SensorFlightRecorder.Note(DiagnosticStage.AmdProviderOpen, outcome: DiagnosticOutcome.Success, contractWrite: true);
        var updateFailures = new HardwareUpdateFailureTracker();
        // If the LHM provider fails to open, the AMD provider is disposed and the run exits with
        // 2. The recorder, storage provider, lease and mutex are released by their using
        // declarations.
        try { state.lhmProvider = new LhmTelemetryProvider(updateFailures, legacyNeeded); }
        catch (Exception bad)
        {
            Console.Error.WriteLine("LHM open failed: " + bad.GetType().Name + ": " + bad.Message);
            state.amdProvider?.Dispose();
            return 2;
        }
        state.motherboardFans = null;
        SensorFlightRecorder.Note(DiagnosticStage.DisplayFramesOpen, contractWrite: true);
        // Both frame counters are named with the same directory tag as the singleton mutex, so
        // hosts for different output directories get distinct names.
        state.displayFrames = DisplayFrameCounter.Start(IsElevated(), "QuateRenDisplayFrames_" + HashDirectoryTag(state.outputDir));
        SensorFlightRecorder.Note(DiagnosticStage.DisplayFramesOpen, outcome: DiagnosticOutcome.Success, contractWrite: true);
        SensorFlightRecorder.Note(DiagnosticStage.GameFramesOpen, contractWrite: true);
        state.gameFrames = GameFrameCounter.Start(IsElevated(), HashDirectoryTag(state.outputDir));
        SensorFlightRecorder.Note(DiagnosticStage.GameFramesOpen, outcome: DiagnosticOutcome.Success, contractWrite: true);
        Console.WriteLine("display frames: " + state.displayFrames.Read().State);
        Console.WriteLine($"amd provider: {(state.amdProvider == null ? "disabled" : "enabled")} ({amdDetail})");
        Console.WriteLine($"pawnio      : {state.lhmProvider.Backend.PawnIoState}"
                          + (state.lhmProvider.Backend.PawnIoVersion is { Length: > 0 } v ? " " + v : ""));

        // bootUtc feeds the uptime field, and seq is 1 on the first cycle. The lastWrite values
        // carry one cycle's write result into the next cycle's timing block.
        var bootUtc = DateTime.UtcNow;
        int seq = 0;
        double? lastWriteMs = null;
        bool? lastWriteOk = null;
        string? lastWriteError = null;
        var snapshotPolicy = new SnapshotWritePolicy();
        bool boundedStop = false;
        // This source is shared through HostState: Ctrl+C, the stop signal and a publisher failure
        // all cancel it. It is disposed in the outer finally, after the providers are closed.
        state.Cancellation = new CancellationTokenSource();
        try
        {
            state.framePublisher = null;
            Console.CancelKeyPress += state.OnCancelKeyPress;
            // With an infinite timeout and executeOnlyOnce, the callback runs a single time, when
            // the signal is set. The registration is removed in the finally block.
            var stopWait = stopSignal == null ? null : System.Threading.ThreadPool.RegisterWaitForSingleObject(
                stopSignal, state.OnStopSignal, null, -1, executeOnlyOnce: true);
            // CloseProviders is reached both from this event and from the finally block around the
            // loop.
            AppDomain.CurrentDomain.ProcessExit += state.OnProcessExit;

            // The probe file is truncated at start, and AutoFlush puts every line on disk as it is
            // written. The header's pipe-separated columns are in the same order WriteCycleLine
            // emits them.
            var probeWriter = probe != null ? new StreamWriter(probe, append: false) { AutoFlush = true } : null;
            if (probeWriter != null)
                probeWriter.WriteLine("# utc|seq|sensors|clamped|cpuPkgC|cpuW|cpuLoad|cores|gpuC|gpuW|ramGB|storage|"
                                      + "scheduleDelayMs|lhmPollMs|amdPollMs|mergeMs|convenienceBuildMs|writeMs|writeOk|writeError");
            try
            {
                // The publisher gets the game-frame reader, the snapshot writer and the failure
                // callback. SubmitAndWait later returns the write result together with its
                // duration.
                state.framePublisher = new IndependentFrameSnapshotPublisher(state.gameFrames.Read,
                    state.WriteSnapshot, state.OnPublisherFailure, null, 1000);
                var busWatch = Stopwatch.StartNew();
                TimeSpan? previousCycleStart = null;
                while (!state.Cancellation.IsCancellationRequested)
                {
                    // Only the protected modes consult the lifetime policy, passing whether the
                    // app process is present and how long the mode has run. A stop sets
                    // appLifetimeEnded and breaks out, so the finally block closes the providers.
                    if (nonStopMode && lifetimePolicy.ShouldStop(AppProcessLifetime.IsPresent(), modeStopwatch.Elapsed))
                    {
                        state.appLifetimeEnded = true;
                        Console.WriteLine("app no longer running — closing providers and returning fan control");
                        break;
                    }
                    var loopStart = busWatch.Elapsed;
                    var wallStart = DateTime.UtcNow;
                    // How late this cycle started relative to the interval. With interval 1000, a
                    // previous start at 5000 ms and this start at 6250 ms, the delay is 1250 -
                    // 1000 = 250 ms. An early start clamps to 0, and the first cycle is always 0.
                    var scheduleDelayMs = previousCycleStart is { } last
                        ? Math.Max(0d, (loopStart - last).TotalMilliseconds - interval) : 0d;
                    previousCycleStart = loopStart;
                    seq++;
                    SensorFlightRecorder.Cycle(seq);
                    SensorFlightRecorder.Note(DiagnosticStage.Cycle, contractWrite: false);
                    SensorFlightRecorder.Note(DiagnosticStage.DisplayFramesRead, contractWrite: false);
                    var displayFrameInfo = state.displayFrames.Read();
                    SensorFlightRecorder.Note(DiagnosticStage.DisplayFramesRead, outcome: DiagnosticOutcome.Success, contractWrite: false);
                    var lhmStart = busWatch.Elapsed;
                    SensorFlightRecorder.Note(DiagnosticStage.LhmPoll, contractWrite: false);
                    var lhmSnapshot = state.lhmProvider.Poll();
                    SensorFlightRecorder.Note(DiagnosticStage.LhmPoll, outcome: DiagnosticOutcome.Success, contractWrite: false);
                    var lhmPollMs = (busWatch.Elapsed - lhmStart).TotalMilliseconds;
                    var amdStart = busWatch.Elapsed;
                    SensorFlightRecorder.Note(DiagnosticStage.AmdPoll, contractWrite: false);
                    // The qualified startup snapshot is used once and then cleared, so later
                    // cycles poll. With no AMD provider the poll time stays null, which leaves it
                    // out of the slow-stage check.
                    var amdSnapshot = amdStartup ?? state.amdProvider?.Poll();
                    amdStartup = null;
                    SensorFlightRecorder.Note(DiagnosticStage.AmdPoll, outcome: DiagnosticOutcome.Success, contractWrite: false);
                    double? amdPollMs = state.amdProvider == null
                        ? null
                        : (busWatch.Elapsed - amdStart).TotalMilliseconds;
                    var mergeStart = busWatch.Elapsed;
                    SensorFlightRecorder.Note(DiagnosticStage.Merge, contractWrite: false);
                    var sensors = TelemetryMerger.Merge(lhmSnapshot, amdSnapshot, DateTime.UtcNow);
                    SensorFlightRecorder.Note(DiagnosticStage.Merge, outcome: DiagnosticOutcome.Success, contractWrite: false);
                    var mergeMs = (busWatch.Elapsed - mergeStart).TotalMilliseconds;
                    int clamped = 0;
                    // clamped counts the readings for which ClampRawSensor returned true, and it
                    // feeds only the probe line.
                    foreach (var r in sensors) if (Sanitize.ClampRawSensor(r)) clamped++;
                    var convenienceStart = busWatch.Elapsed;
                    SensorFlightRecorder.Note(DiagnosticStage.Convenience, contractWrite: false);
                    var logicalStorage = StorageMerge.Inventory();
                    var windowsStorage = storageProvider.Poll(logicalStorage);
                    // Standard mode passes true and no message. The protected modes pass false
                    // with a message saying RAID-member collection is unavailable. The storage
                    // entries are then overlaid with Windows inventory, and the CPU section with
                    // the thermal limits from the LHM poll.
                    var convenience = ConvenienceBuilder.BuildWithWindowsInventory(
                        sensors,
                        logicalStorage,
                        !nonStopMode,
                        nonStopMode
                            ? "Physical RAID-member collection is unavailable because smartctl is not part of the manifest-sealed protected payload"
                            : null,
                        SmartMembers.Probe,
                        MemoryModuleInfo.Get());
                    CpuThermalCapability.Apply(convenience.Cpu, sensors, lhmSnapshot.CpuThermalLimits);
                    WindowsStorageProvider.Apply(
                        convenience.Storage, logicalStorage, windowsStorage);
                    var convenienceBuildMs = (busWatch.Elapsed - convenienceStart).TotalMilliseconds;
                    SensorFlightRecorder.Note(DiagnosticStage.Convenience, outcome: DiagnosticOutcome.Success, contractWrite: false);
                    // The fan session exists only in enhanced mode. Because of ??=, a null from
                    // TryCreate is retried on the next cycle, and once created the session is
                    // reused. Each tick gets this cycle's sensors, convenience data and start
                    // time.
                    if (enhancedMode)
                    {
                        SensorFlightRecorder.Note(DiagnosticStage.FanSessionAttach, contractWrite: false);
                        state.motherboardFans ??= MotherboardFanHostSession.TryCreate(state.lhmProvider);
                        SensorFlightRecorder.Note(DiagnosticStage.FanSessionAttach, outcome: DiagnosticOutcome.Success, contractWrite: false);
                        SensorFlightRecorder.Note(DiagnosticStage.FanTick, contractWrite: false);
                        state.motherboardFans?.Tick(sensors, convenience, wallStart);
                        SensorFlightRecorder.Note(DiagnosticStage.FanTick, outcome: DiagnosticOutcome.Success, contractWrite: false);
                    }
                    // Health is judged on the active failures only, while the host info below
                    // carries both the full failure list and the active one.
                    var lhmFailures = updateFailures.SnapshotActive();
                    var health = SnapshotHealth.Evaluate(sensors, lhmFailures);
                    // The threshold is the larger of 2000 ms and twice the interval: 2000 for
                    // interval 1000, 3000 for interval 1500. Stages under it are never named, and
                    // among the rest the longest wins.
                    var slowThresholdMs = Math.Max(2000, interval * 2);
                    string? slowStage = null;
                    double? slowStageMs = null;
                    RecordSlowestStage(ref slowStage, ref slowStageMs, "lhm-poll", lhmPollMs, slowThresholdMs);
                    if (amdPollMs is { } amdMs) RecordSlowestStage(ref slowStage, ref slowStageMs, "amd-adlx-poll", amdMs, slowThresholdMs);
                    RecordSlowestStage(ref slowStage, ref slowStageMs, "merge", mergeMs, slowThresholdMs);
                    RecordSlowestStage(ref slowStage, ref slowStageMs, "convenience-build", convenienceBuildMs, slowThresholdMs);
                    // Without a provider, the AMD diagnostic fields stay null and the failure
                    // count is 0.
                    var amdDiagnostics = state.amdProvider?.Diagnostics;
                    var timing = new TelemetryTimingInfo
                    {
                        CycleSequence = seq,
                        CycleStartedAtUtc = wallStart.ToString("o", CultureInfo.InvariantCulture),
                        SampleCompletedAtUtc = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
                        ScheduleDelayMs = scheduleDelayMs,
                        LhmPollMs = lhmPollMs,
                        HardwareQueries = state.lhmProvider.QueryTimings,
                        OmittedHardwareQueries = state.lhmProvider.OmittedQueryTimings,
                        AmdPollMs = amdPollMs,
                        MergeMs = mergeMs,
                        ConvenienceBuildMs = convenienceBuildMs,
                        PreviousWriteMs = lastWriteMs,
                        PreviousWriteSucceeded = lastWriteOk,
                        PreviousWriteError = lastWriteError,
                        SlowStage = slowStage,
                        SlowStageMs = slowStageMs,
                        AmdState = amdDiagnostics?.State,
                        AmdConsecutiveFailures = amdDiagnostics?.ConsecutiveFailures ?? 0,
                        AmdBackoffUntilUtc = amdDiagnostics?.BackoffUntilUtc?.ToString("o", CultureInfo.InvariantCulture),
                        AmdLastError = amdDiagnostics?.LastError,
                    };
                    // GeneratedAtUtc is the cycle start, not the completion time. Mode is
                    // "enhanced", "field-development" or "standard", in that precedence.
                    var snapshot = new SensorSnapshot
                    {
                        Host = new HostInfo
                        {
                            MachineName = Environment.MachineName,
                            RuntimeEdition = "Core",
                            RuntimeVersion = Environment.Version.ToString(),
                            ProcessName = Process.GetCurrentProcess().ProcessName,
                            Elevated = IsElevated(),
                            Mode = enhancedMode
                                ? "enhanced"
                                : fieldDevelopmentMode
                                    ? "field-development"
                                    : "standard",
                            HardwareUpdateFailures = updateFailures.Snapshot(),
                            ActiveHardwareUpdateFailures = lhmFailures,
                            LhmBackend = state.lhmProvider.Backend,
                            TelemetryTiming = timing,
                        },
                        Pid = Environment.ProcessId, Sequence = seq,
                        GeneratedAtUtc = wallStart.ToString("o", CultureInfo.InvariantCulture),
                        Ok = health.Ok,
                        Error = health.Error,
                        BridgeUptimeSeconds = (DateTime.UtcNow - bootUtc).TotalSeconds,
                        Sensors = sensors,
                        Convenience = convenience,
                        DisplayFrames = displayFrameInfo,
                    };
                    // Diagnostic fields prepared before this write describe the previous
                    // cycle; add this same cycle's own preparation cost afterwards.
                    timing.WorkBeforeWriteMs = (busWatch.Elapsed - loopStart).TotalMilliseconds;
                    SensorFlightRecorder.Note(DiagnosticStage.SnapshotSubmit, contractWrite: false);
                    // Blocks until the publisher reports the write. Its result goes both to the
                    // next cycle's timing fields and to the write policy.
                    var publication = state.framePublisher.SubmitAndWait(snapshot);
                    SensorFlightRecorder.Note(DiagnosticStage.SnapshotSubmit, outcome: DiagnosticOutcome.Success, contractWrite: false);
                    var wr = publication.Write;
                    var writeMs = publication.WriteMs;
                    lastWriteMs = writeMs;
                    lastWriteOk = wr.Success;
                    lastWriteError = wr.Success ? null : wr.ErrorType + ": " + wr.Message;
                    // On success, only standard mode writes a heartbeat. On failure, stderr shows
                    // the current run of consecutive failures.
                    snapshotPolicy.Record(wr.Success);
                    if (wr.Success) { if (!nonStopMode) SnapshotWriter.Heartbeat(state.outputDir); }
                    else Console.Error.WriteLine($"SNAPSHOT WRITE FAILED seq={seq} attempt={snapshotPolicy.ConsecutiveFailures}: {lastWriteError}");
                    state.WriteClampJournal(seq);
                    // In standard mode the debug output is written on the first cycle and on every
                    // 300th cycle after it, which is about every five minutes at interval 1000.
                    if (!nonStopMode && (seq == 1 || seq % 300 == 0)) SmartMembers.WriteDebug(state.outputDir);

                    if (probeWriter != null) WriteCycleLine(probeWriter, snapshot, clamped, scheduleDelayMs, lhmPollMs,
                        amdPollMs, mergeMs, convenienceBuildMs, writeMs, wr);
                    // Returning here still runs the finally block below, so the providers are
                    // closed.
                    if (snapshotPolicy.ShouldAbort)
                    {
                        Console.Error.WriteLine("STOPPING after three consecutive snapshot write failures.");
                        return 6;
                    }
                    // Three bounded stops exist: the sample count is reached, exit-after seconds
                    // have passed since the loop stopwatch started, or no heartbeat is fresher
                    // than idle-exit seconds. boundedStop lets a run with no successful write end
                    // with 6.
                    if (samples > 0 && seq >= samples) { boundedStop = true; break; }
                    if (exitAfter > 0 && busWatch.Elapsed.TotalSeconds >= exitAfter) { boundedStop = true; break; }
                    if (idleExit > 0 && !SnapshotWriter.AnyOrbHeartbeatFresh(state.outputDir, TimeSpan.FromSeconds(idleExit)))
                    { boundedStop = true; Console.WriteLine("no fresh orb heartbeat — exiting (parity with the PS bridge)"); break; }
                    SensorFlightRecorder.Note(DiagnosticStage.CycleComplete,
                        outcome: DiagnosticOutcome.Waiting, contractWrite: false);
                    // Sleeps for the rest of the interval on the cancellation handle, so Ctrl+C or
                    // the stop signal wakes it early. A cycle that took 340 ms at interval 1000
                    // waits 660 ms. An overrun skips the wait, and the next cycle's
                    // scheduleDelayMs shows it.
                    var elapsedMs = (busWatch.Elapsed - loopStart).TotalMilliseconds;
                    int remain = interval - (int)elapsedMs;
                    if (remain > 0) state.Cancellation.Token.WaitHandle.WaitOne(remain);
                }
            }
            catch (Exception collectorBad)
            {
                // Records the failure as forced and rethrows; the finally block still closes the
                // providers.
                SensorFlightRecorder.Note(DiagnosticStage.Exiting, outcome: DiagnosticOutcome.Failed,
                    error: collectorBad, force: true, contractWrite: false);
                throw;
            }
            finally
            {
                // This cleanup runs on every way out of the loop: break, return 6 or an exception.
                stopWait?.Unregister(null);
                probeWriter?.Dispose();
                state.CloseProviders();
            }
            // WaitOne(0) tests without blocking. A stop requested by the app exits with 0 whatever
            // the write counts were; this branch exists only in the protected modes.
            if (stopSignal?.WaitOne(0) == true)
            {
                Console.WriteLine("stopped at the app's request");
                return 0;
            }
            // A publisher failure, or a bounded run with no successful write, exits with 6. A run
            // ended by Ctrl+C or app lifetime without a successful write still reaches the summary
            // and 0.
            if (state.framePublisher?.Failure != null
                || (boundedStop && snapshotPolicy.BoundedRunHasNoSuccessfulWrite))
            {
                Console.Error.WriteLine("STOPPING bounded run after snapshot attempts produced no successful write.");
                return 6;
            }
            Console.WriteLine($"wrote {snapshotPolicy.SuccessfulWrites} snapshot(s) in {seq} attempt(s); " +
                              $"clamp rejections {Sanitize.TotalRejections}");
            return 0;
        }
        finally
        {
            // Disposed last. OnStopSignal ignores ObjectDisposedException in case it fires after
            // this.
            state.Cancellation.Dispose();
        }
    }

    // ---- read-only instrumentation: which phase of a cycle ate the time. Never feeds logic. ----

    internal static void WriteCycleLine(StreamWriter? probe, SensorSnapshot s, int clamped,
        double scheduleDelayMs, double lhmPollMs, double? amdPollMs, double mergeMs,
        double convenienceBuildMs, double writeMs, SnapshotWriteResult writeResult)
    {
        // With no probe file this does nothing. The GPU columns use the first GPU, or "null" when
        // there is none. string.Create with the invariant culture keeps '.' as the decimal
        // separator, and the durations use "0.0", so 12.345 becomes "12.3".
        if (probe == null) return;
        var c = s.Convenience;
        var g = c.Gpus.Count > 0 ? c.Gpus[0] : null;
        probe.WriteLine(string.Create(CultureInfo.InvariantCulture,
            $"{s.GeneratedAtUtc}|{s.Sequence}|{s.Sensors.Count}|{clamped}|{FormatNullableDouble(c.Cpu.PackageTempC)}|{FormatNullableDouble(c.Cpu.PackagePowerW)}|{FormatNullableDouble(c.Cpu.TotalLoadPercent)}|{c.Cpu.PerCoreLoadPercent.Count}|{FormatNullableDouble(g?.CoreTempC)}|{FormatNullableDouble(g?.PowerW)}|{FormatNullableDouble(c.Memory.UsedGB)}|{c.Storage.Count}|{scheduleDelayMs:0.0}|{lhmPollMs:0.0}|{(amdPollMs is { } amdMs ? amdMs.ToString("0.0", CultureInfo.InvariantCulture) : "null")}|{mergeMs:0.0}|{convenienceBuildMs:0.0}|{writeMs:0.0}|{writeResult.Success}|{SanitizeField(writeResult.ErrorType)}"));
    }
    /// <summary>
    /// Gives at most two decimals and drops trailing zeros: 42.456 becomes "42.46", 3.0 becomes
    /// "3", and null becomes "null".
    /// </summary>
    internal static string FormatNullableDouble(double? v) => v == null ? "null" : v.Value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// An empty or whitespace error type becomes "none", and pipes become underscores so the field
    /// cannot split the line.
    /// </summary>
    internal static string SanitizeField(string value) => string.IsNullOrWhiteSpace(value) ? "none" : value.Replace('|', '_');

    internal static void RecordSlowestStage(ref string? slowStage, ref double? slowStageMs,
        string candidateStage, double candidateMs, double thresholdMs)
    {
        // && binds tighter than ||, so a candidate is skipped when it is under the threshold, or
        // when it is no larger than the current stage. With threshold 2000, lhm 2500 is recorded,
        // merge 2600 replaces it, and a later 2600 does not.
        if (candidateMs < thresholdMs || slowStageMs is { } current && candidateMs <= current) return;
        slowStage = candidateStage;
        slowStageMs = candidateMs;
    }

    /// <summary>
    /// Each of the four directories must exist and must not be a reparse point. The product and
    /// sensor roots must pass the ACL check with no extra reader, and the output directory with the
    /// current user as reader. An existing snapshot file must not be a reparse point either. I/O
    /// and access errors give false.
    /// </summary>
    internal static bool IsSafeOutputLayout(string outputDir, string snapshotPath)
    {
        try
        {
            var appData = SensorDataPaths.CommonDataRoot;
            var branded = SensorDataPaths.ProtectedProductDirectory;
            var sensorRoot = SensorDataPaths.ProtectedSensorRoot;
            foreach (var directory in new[] { appData, branded, sensorRoot, outputDir })
                if (!Directory.Exists(directory)
                    || (File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0) return false;
            // Product code must fully control the shared ProgramData ancestor of a
            // per-user output directory. The narrower user read permission belongs on
            // the sensor-data boundary only, not on the whole ProgramData tree.
            var reader = new System.Security.Principal.SecurityIdentifier(
                SensorDataPaths.CurrentUserSid);
            if (!VerifyProtectedDirectory(branded, null)
                || !VerifyProtectedDirectory(sensorRoot, null)
                || !VerifyProtectedDirectory(outputDir, reader)) return false;
            if (File.Exists(snapshotPath)
                && (File.GetAttributes(snapshotPath) & FileAttributes.ReparsePoint) != 0)
                return false;
            return true;
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    internal static bool VerifyProtectedDirectory(
        string path, System.Security.Principal.SecurityIdentifier? reader)
    {
        try
        {
            var system = new System.Security.Principal.SecurityIdentifier(
                System.Security.Principal.WellKnownSidType.LocalSystemSid, null);
            var administrators = new System.Security.Principal.SecurityIdentifier(
                System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid, null);
            var acl = new System.Security.AccessControl.DirectorySecurity();
            acl.SetAccessRuleProtection(true, false);
            acl.SetOwner(administrators);
            var inherit = System.Security.AccessControl.InheritanceFlags.ContainerInherit
                | System.Security.AccessControl.InheritanceFlags.ObjectInherit;
            acl.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
                system, System.Security.AccessControl.FileSystemRights.FullControl, inherit,
                System.Security.AccessControl.PropagationFlags.None,
                System.Security.AccessControl.AccessControlType.Allow));
            acl.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
                administrators, System.Security.AccessControl.FileSystemRights.FullControl, inherit,
                System.Security.AccessControl.PropagationFlags.None,
                System.Security.AccessControl.AccessControlType.Allow));
            if (reader != null)
                acl.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
                    reader, System.Security.AccessControl.FileSystemRights.ReadAndExecute, inherit,
                    System.Security.AccessControl.PropagationFlags.None,
                    System.Security.AccessControl.AccessControlType.Allow));
            const System.Security.AccessControl.AccessControlSections sections =
                System.Security.AccessControl.AccessControlSections.Access
                | System.Security.AccessControl.AccessControlSections.Owner;
            // Only the access rules and owner of the directory's actual ACL are read and passed,
            // with the reader, to ProtectedAcl.IsProtectedDirectory. I/O and access errors give
            // false.
            return ProtectedAcl.IsProtectedDirectory(new DirectoryInfo(path).GetAccessControl(sections), reader);
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// Lowercases the text, hashes its UTF-8 bytes with SHA-256 and returns the first 8 bytes as 16
    /// uppercase hex characters. Paths that differ only in letter case get the same tag.
    /// </summary>
    internal static string HashDirectoryTag(string text)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text.ToLowerInvariant())), 0, 8);

    private sealed partial class HostState
    {
        /// <summary>
        /// Created just before the loop; every callback below cancels through this field.
        /// </summary>
        public CancellationTokenSource Cancellation = null!;
        public string snapshotPath = null!;
        /// <summary>
        /// Reset before the loop. CloseProviders can be reached both from the finally block and
        /// from ProcessExit.
        /// </summary>
        public bool providersClosed;
        /// <summary>
        /// Stays null until the loop starts. It is read after the loop for its Failure.
        /// </summary>
        public IndependentFrameSnapshotPublisher? framePublisher;
        public bool appLifetimeEnded;
        /// <summary>
        /// Null outside the protected modes.
        /// </summary>
        public WaitHandle? stopSignal;
        public MotherboardFanHostSession? motherboardFans;
        public DisplayFrameCounter displayFrames = null!;
        public GameFrameCounter gameFrames = null!;
        public AmdTelemetryProvider? amdProvider;
        public LhmTelemetryProvider lhmProvider = null!;
        public string outputDir = null!;
        public string[] Arguments = null!;

        internal void OnCancelKeyPress(object? sender, ConsoleCancelEventArgs e)
        {
            // Cancelling the event keeps the process alive, so the loop ends through its finally
            // block instead of the process ending at once.
            e.Cancel = true;
            Cancellation.Cancel();
        }

        internal void OnStopSignal(object? context, bool timedOut)
        {
            // timedOut is ignored because the wait has no timeout. A signal that arrives after the
            // source is disposed is dropped.
            try { Cancellation.Cancel(); } catch (ObjectDisposedException) { }
        }

        internal void OnProcessExit(object? sender, EventArgs e) => CloseProviders();

        /// <summary>
        /// Always writes to the snapshot path chosen at startup.
        /// </summary>
        internal SnapshotWriteResult WriteSnapshot(SensorSnapshot snapshot)
            => SnapshotWriter.WriteDetailed(snapshotPath, snapshot);

        internal void OnPublisherFailure(string failure)
        {
            Console.Error.WriteLine(failure);
            // After the loop ends, the publisher's Failure makes Main exit with 6.
            Cancellation.Cancel();
        }

        // Journal of every rejected value, with how many snapshots in so far.
        internal void WriteClampJournal(int seq)
        {
            // An empty journal skips the write. Otherwise the file is overwritten each cycle as
            // UTF-8 without a byte-order mark.
            var json = Sanitize.JournalJson(seq);
            if (json.Length == 0) return;
            try { File.WriteAllText(Path.Combine(outputDir, "sensorhost.clamps.json"),
                                    json, new UTF8Encoding(false)); }
            catch (IOException) { /* tooling must never stop the bridge */}
            catch (UnauthorizedAccessException) { }
        }

        // ---- arg + misc ----
        internal int GetIntArgument(string name, int fallback)
        {
            // "--interval=500" gives 500, while "--interval=abc" or a missing option gives the
            // fallback. Negative numbers are returned as parsed.
            var s = GetArgumentValue(name);
            return (s != null && int.TryParse(s, System.Globalization.NumberStyles.Integer,
                                              System.Globalization.CultureInfo.InvariantCulture, out var n)) ? n : fallback;
        }
        internal string? GetArgumentValue(string name)
        {
            // Scans every argument, index 0 included, ignoring case. The first "name=" match wins,
            // and "--probe=" yields an empty string, not null.
            foreach (var raw in Arguments)
                if (raw.StartsWith(name + "=", StringComparison.OrdinalIgnoreCase))
                    return raw.Substring(name.Length + 1);
            return null;
        }
        internal bool HasArgument(string name)
        {
            // Needs a whole-argument match ignoring case, so "--force=1" does not count as
            // --force.
            foreach (var raw in Arguments) if (string.Equals(raw, name, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }
    }
}

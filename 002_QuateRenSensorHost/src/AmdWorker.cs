/*
 * Runs AMD's ADLX library in a separate process and answers the collector over standard streams.
 * Run keeps one Session open and writes one JSON line for each "poll" line. The fan entry points
 * each open a fresh Session, pick a GPU by its PCI-derived stable id, and print one JSON result
 * with an exit code. Session.Open loads the library, initializes it and fetches the object kept as
 * _performance. Gpus enumerates adapters and keeps every handle it obtains until ReleaseGpus or
 * Dispose frees it. Load and initialization failures become classified responses whose
 * DisableForSession flag tells the caller whether retrying this session is pointless.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using QuateRen.Core;

namespace QuateRen.SensorHost;

/// <summary>
/// The child process that talks to AMD's ADLX library (amdadlx64.dll), so a driver fault cannot
/// take the collector down. `--amd-worker` answers "poll" lines with one JSON response each; the
/// fan helpers read capability, settings, and run one journaled fan command.
/// </summary>
internal static class AmdWorker
{
    /// <summary>
    /// Loaded by bare name through LoadLibraryW, so the normal DLL search order decides which copy
    /// is used.
    /// </summary>
    private const string LibraryName = "amdadlx64.dll";
    /// <summary>ADLX 1.4.0.110, the interface version these slot numbers are written against.</summary>
    private const ulong AdlxVersion = (1UL << 48) | (4UL << 32) | 110;
    /// <summary>
    /// The result the metric readers treat as "this metric is not supported"; Session.Open also
    /// counts it among the permanent initialization failures.
    /// </summary>
    private const int NotSupported = 12;
    /// <summary>
    /// Web defaults give camelCase property names, so every JSON line printed here uses camelCase
    /// keys.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// The library's exported entry points use the C calling convention; the interface-method
    /// delegates below use Winapi and take the object pointer as their first argument.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int Initialize2(ulong version, out nint system, out nint mapping);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int Initialize1(ulong version, out nint system);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int Terminate();
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int QueryVersion(out nint version);
    /// <summary>
    /// Interface methods are reached through method-table slots, so each delegate's shape must
    /// match the native signature of the slot it is applied to.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate int TextOut(nint self, out nint text);
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate int UIntOut(nint self, out uint value);
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate int DoubleOut(nint self, out double value);
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate int BdfOut(nint self, nint gpu, out int bus, out int device, out int function);
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate int AdapterIndexOut(nint self, nint gpu, out int index);

    /// <summary>
    /// Prefers ADLXInitialize2, which also hands back the ADL mapping; its result stands even when
    /// it fails. Only a library without it falls back to ADLXInitialize, with no mapping.
    /// </summary>
    internal static int InitializeCompatible(Func<string, nint> resolve, ulong version, out nint system, out nint mapping)
    {
        // When Initialize2 exists, its result is returned as is, even if nonzero, and the legacy
        // entry point is not tried.
        nint modern = resolve("ADLXInitialize2");
        if (modern != 0) return Marshal.GetDelegateForFunctionPointer<Initialize2>(modern)(version, out system, out mapping);
        nint legacy = resolve("ADLXInitialize");
        // Reaching here means neither export exists; Session.Open turns this into an
        // AdlxLoadException with code 127, which classifies as an incompatible library.
        if (legacy == 0) throw new EntryPointNotFoundException("The ADLX library exports neither ADLXInitialize2 nor ADLXInitialize.");
        // The legacy entry point provides no mapping, so Describe later falls back to matching the
        // Windows display list for the PCI identity.
        mapping = 0;
        return Marshal.GetDelegateForFunctionPointer<Initialize1>(legacy)(version, out system);
    }

    internal static AmdWorkerResponse CreateFailureResponse(Exception exception, DateTime now)
    {
        // Arms are tested top to bottom, so the specific Win32 error cases come before the
        // catch-all AdlxLoadException arm. For example, an AdlxLoadException with Win32Error 126
        // yields ("unsupported-missing-adlx", true), telling the caller not to retry this session.
        // An initialization exception with neither flag set yields a retryable
        // "adlx-initialization-failure".
        var (kind, disable) = exception switch
        {
            AdlxInitializationException { MissingInterfaces: true } or AdlxInitializationException { Permanent: true }
                => ("unsupported-incompatible-adlx", true),
            AdlxInitializationException => ("adlx-initialization-failure", false),
            AdlxLoadException { Win32Error: 2 or 3 or 126 } => ("unsupported-missing-adlx", true),
            AdlxLoadException { Win32Error: 127 or 193 or 216 } => ("unsupported-incompatible-adlx", true),
            AdlxLoadException => ("adlx-load-failure", false),
            _ => ("adlx-worker-failure", false),
        };
        // Only the timestamp, message and classification are filled in; no GPU samples or version
        // are set in a failure response.
        return new AmdWorkerResponse
        {
            GeneratedAtUtc = now.ToString("o"),
            Error = exception.Message,
            ErrorKind = kind,
            DisableForSession = disable,
        };
    }

    /// <summary>
    /// An empty adapter list is reported as an error but left retryable, unlike a missing or
    /// incompatible library.
    /// </summary>
    internal static void MarkEmptyGpuList(AmdWorkerResponse response)
    {
        response.Error = "ADLX reported no AMD GPU adapters.";
        response.ErrorKind = "adlx-empty-gpu-list";
        response.DisableForSession = false;
    }

    /// <summary>The reply to a recovery request whose owner is still alive and watched.</summary>
    internal static GpuFanResult OwnedWatcherReply(GpuFanResult owner, bool restored) => restored
        ? owner with { Ok = true, State = "restored", Detail = "The earlier recovery already completed; the original fan settings were verified." }
        : owner with { Ok = false, State = "owned", Detail = "The live owner keeps its fan setting; a recovery watcher now guards it." };

    /// <summary>
    /// If the session cannot open, it prints one JSON failure line, with no ready line, and exits
    /// 1. Otherwise it prints "amd-worker-ready" and then one reply for each "poll" line until
    /// "exit" or end of input.
    /// </summary>
    internal static int Run()
    {
        Session session;
        try { session = Session.Open(); }
        catch (Exception exception) when (exception is AdlxLoadException or AdlxInitializationException)
        {
            Console.WriteLine(JsonSerializer.Serialize(CreateFailureResponse(exception, DateTime.UtcNow), JsonOptions));
            return 1;
        }
        using (session)
        {
            Console.WriteLine("amd-worker-ready");
            while (Console.In.ReadLine() is { } line && line != "exit")
            {
                // Lines other than "poll" and "exit" are skipped without a reply, so the caller
                // must not wait for a response to them.
                if (line != "poll") continue;
                AmdWorkerResponse response;
                // A failed poll still yields exactly one JSON line, keeping requests and replies
                // paired; only OutOfMemoryException escapes and ends the process.
                try { response = session.Poll(); }
                catch (Exception exception) when (exception is not OutOfMemoryException)
                { response = CreateFailureResponse(exception, DateTime.UtcNow); }
                Console.WriteLine(JsonSerializer.Serialize(response, JsonOptions));
            }
        }
        return 0;
    }

    /// <summary>
    /// Reports fan capability for each identified GPU. Exit 2 means the library could not be loaded
    /// or initialized; other exceptions are not caught here.
    /// </summary>
    internal static int RunFanCapabilityProbe()
    {
        try
        {
            using var session = Session.Open();
            // GPUs without a PCI identity are already dropped by Gpus; a missing name falls back
            // to "AMD GPU".
            var adapters = session.Gpus().Select(gpu => new AmdFanCapabilityAdapter(gpu.Sample.Name ?? "AMD GPU",
                gpu.StableId, AmdFanCapabilityReader.Read(session.System, gpu.Handle), GpuFanStore.HasSavedState(gpu.StableId))).ToList();
            Console.WriteLine(JsonSerializer.Serialize(new AmdFanCapabilityReport(DateTime.UtcNow.ToString("o"), adapters), JsonOptions));
            return 0;
        }
        catch (Exception exception) when (exception is AdlxLoadException or AdlxInitializationException)
        {
            Console.Error.WriteLine("AMD fan capability unavailable: " + exception.Message);
            return 2;
        }
    }

    /// <summary>
    /// Runs one fan command from standard input on the GPU it names, or with
    /// <paramref name="settingsProbe"/> reports that GPU's current fan settings. Exit 0 only on success.
    /// </summary>
    internal static int RunFanCommand(bool settingsProbe = false)
    {
        GpuFanCommand command;
        // An unreadable or malformed request exits 2 before any library is loaded, separating bad
        // input from fan-command failures, which exit 1.
        try { command = GpuFanRecovery.ReadRequest(); }
        catch (Exception exception) when (exception is InvalidDataException or JsonException or IOException)
        {
            Console.Error.WriteLine("GPU fan request refused: " + exception.Message);
            return 2;
        }
        GpuFanResult result;
        try
        {
            using var session = Session.Open();
            // SingleOrDefault throws if two GPUs share a stable id; the catch below turns that
            // into a failed result.
            var gpu = session.Gpus().SingleOrDefault(g => g.StableId == command.Adapter);
            if (gpu is null)
                result = new(false, command.Adapter, command.Mode, command.RequestId, "The requested AMD GPU is not present.");
            else
            {
                // Declared after the session, so the device is disposed before the session
                // releases its GPU handles and unloads the library.
                using var device = AmdFanDevice.Open(session.System, gpu.Handle);
                if (settingsProbe)
                {
                    Console.WriteLine(JsonSerializer.Serialize(new AmdFanSettingsReport(command.Adapter, device.Limits,
                        device.Read(), GpuFanStore.HasSavedState(command.Adapter), DateTime.UtcNow.ToString("o")), JsonOptions));
                    return 0;
                }
                // Only modes other than "auto" arm recovery, and arming happens before the store
                // is opened and the command executes.
                if (command.Mode != "auto") GpuFanRecovery.EnsureArmed(command);
                using var store = new GpuFanStore(command.Adapter);
                // The command is executed with the current process recorded as its writer.
                result = GpuFanControl.Execute(command with { Writer = GpuFanRecovery.CurrentProcess() }, DateTime.UtcNow, device, store);
            }
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // Load and initialization failures get state "unsupported" and anything else "failed";
            // either way a JSON result is printed and the exit code is 1.
            result = new(false, command.Adapter, command.Mode, command.RequestId,
                "The fan command could not run: " + exception.Message,
                exception is AdlxLoadException or AdlxInitializationException ? "unsupported" : "failed");
        }
        Console.WriteLine(JsonSerializer.Serialize(result, JsonOptions));
        return result.Ok ? 0 : 1;
    }

    /// <summary>
    /// Restores a GPU whose owner went away; when the owner turns out to be alive, makes sure a
    /// watcher guards its setting instead.
    /// </summary>
    internal static int RunOrphanRecovery()
    {
        GpuFanResult result;
        try
        {
            var request = GpuFanRecovery.ReadRequest();
            // RestoreOrphan's result is printed as is unless its state is "owned". In that case
            // EnsureOwnedWatcher's boolean picks between a successful "restored" reply and an
            // unsuccessful "owned" one.
            result = GpuFanRecovery.RestoreOrphan(request.Adapter, request.ExpectedTestRequestId);
            if (result.State == "owned") result = OwnedWatcherReply(result, GpuFanRecovery.EnsureOwnedWatcher(request));
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // Any failure here, including an unreadable request, exits 2 and prints no JSON on
            // standard output.
            Console.Error.WriteLine("GPU orphan recovery refused: " + exception.Message);
            return 2;
        }
        Console.WriteLine(JsonSerializer.Serialize(result, JsonOptions));
        return result.Ok ? 0 : 1;
    }

    /// <summary>
    /// Handle is a raw ADLX interface pointer owned by the Session that produced it; it stays
    /// usable only until that Session's ReleaseGpus or Dispose.
    /// </summary>
    internal sealed record Gpu(nint Handle, AmdGpuSample Sample, string StableId);

    /// <summary>One loaded and initialized ADLX runtime; disposal terminates it and unloads the library.</summary>
    private sealed class Session : IDisposable
    {
        /// <summary>
        /// _gpus collects every adapter handle that Gpus obtains, identified or not, so that each
        /// one gets released.
        /// </summary>
        private readonly nint _library, _mapping, _performance;
        private readonly string? _version;
        private readonly List<nint> _gpus = [];
        /// <summary>
        /// Filled on first use by Describe and not refreshed while the session lives.
        /// </summary>
        private IReadOnlyList<WindowsPciDevice>? _displays;
        internal nint System { get; }

        private Session(nint library, nint system, nint mapping, nint performance, string? version)
        {
            _library = library; System = system; _mapping = mapping; _performance = performance; _version = version;
        }

        internal static Session Open()
        {
            nint library = 0;
            // Off Windows no load is attempted, and the failure carries 126, which
            // CreateFailureResponse classifies as a missing library.
            int error = 126;
            if (OperatingSystem.IsWindows())
            {
                library = LoadLibraryW(LibraryName);
                // A zero last error is replaced by 126, so the exception always carries a code
                // that CreateFailureResponse can classify.
                if (library == 0) error = Marshal.GetLastPInvokeError() is var code and not 0 ? code : 126;
            }
            if (library == 0) throw new AdlxLoadException(error);
            // Any failure after the library is loaded frees it before rethrowing.
            try
            {
                // Missing exports resolve to 0, which is the value InitializeCompatible tests for.
                nint Export(string name) => NativeLibrary.TryGetExport(library, name, out var address) ? address : 0;
                int result;
                nint system, mapping;
                try { result = InitializeCompatible(Export, AdlxVersion, out system, out mapping); }
                catch (EntryPointNotFoundException) { throw new AdlxLoadException(127); }
                // A nonzero ADLX result counts as permanent only for 4, 5, 6 or 12; any other code
                // gives a retryable failure.
                if (result != 0) throw new AdlxInitializationException(result, permanent: result is 4 or 5 or 6 or 12);
                // A success code that comes with a null system pointer is treated as permanent.
                if (system == 0) throw new AdlxInitializationException(result, permanent: true);
                // Slot 9 of the system interface yields the object kept as _performance, which
                // ReadMetrics queries. A success result paired with a null pointer is again
                // treated as permanent.
                result = AmdFanCapabilityReader.Method<AmdFanCapabilityReader.ObjectOut>(system, 9).Invoke(system, out var performance);
                if (result != 0 || performance == 0) throw new AdlxInitializationException(result, permanent: result is 0 or 4 or 5 or 6 or 12);
                // The version string is optional: a missing ADLXQueryVersion export or a failing
                // call leaves it null instead of failing the session.
                string? version = Export("ADLXQueryVersion") is var query and not 0 &&
                    Marshal.GetDelegateForFunctionPointer<QueryVersion>(query)(out var text) == 0 ? Marshal.PtrToStringUTF8(text) : null;
                return new Session(library, system, mapping, performance, version);
            }
            catch
            {
                NativeLibrary.Free(library);
                throw;
            }
        }

        /// <summary>Every AMD GPU ADLX lists, with the PCI identity the collector keys it by.</summary>
        internal List<Gpu> Gpus()
        {
            var result = new List<Gpu>();
            // Slot 1 of the system interface returns the GPU list; the finally block releases it
            // even when reading an element fails.
            Check(AmdFanCapabilityReader.Method<AmdFanCapabilityReader.ObjectOut>(System, 1).Invoke(System, out var list), "GetGPUs");
            try
            {
                // The list is walked from its begin index for size elements, so the indices run
                // from begin to begin+size-1 rather than from zero.
                uint size = AmdFanCapabilityReader.Method<AmdFanDevice.ListIndex>(list, 3).Invoke(list);
                uint begin = AmdFanCapabilityReader.Method<AmdFanDevice.ListIndex>(list, 5).Invoke(list);
                for (uint index = begin; index < begin + size; index++)
                {
                    Check(AmdFanCapabilityReader.Method<AmdFanDevice.At>(list, 11).Invoke(list, index, out var gpu), "GPUList.At");
                    // Each handle is recorded before Describe runs, so it is released later even
                    // if Describe throws or no identity can be built.
                    _gpus.Add(gpu);
                    var sample = Describe(gpu);
                    // GPUs without a PCI identity are not returned, which keeps every Gpu keyed by
                    // a StableId.
                    if (PhysicalAdapterId.TryCreate(sample, out var identity)) result.Add(new Gpu(gpu, sample, identity!.StableId));
                }
            }
            finally { AmdFanCapabilityReader.Release(list); }
            return result;
        }

        internal AmdWorkerResponse Poll()
        {
            var response = new AmdWorkerResponse { GeneratedAtUtc = DateTime.UtcNow.ToString("o"), AdlxVersion = _version };
            try
            {
                // ReleaseGpus runs after every poll, so handles do not pile up in the long-lived
                // session and each poll enumerates the adapters afresh.
                foreach (var gpu in Gpus())
                {
                    ReadMetrics(gpu.Handle, gpu.Sample);
                    response.Gpus.Add(gpu.Sample);
                }
            }
            finally { ReleaseGpus(); }
            if (response.Gpus.Count == 0) MarkEmptyGpuList(response);
            return response;
        }

        private AmdGpuSample Describe(nint gpu)
        {
            // A failed call or a null text pointer gives null instead of throwing, so a partly
            // readable GPU still yields a sample.
            string? Text(int slot) => AmdFanCapabilityReader.Method<TextOut>(gpu, slot).Invoke(gpu, out var text) == 0 && text != 0
                ? Marshal.PtrToStringUTF8(text) : null;
            var sample = new AmdGpuSample { Name = Text(7), PnpId = Text(9) };
            // Type and VRAM are left unset when their calls fail.
            if (AmdFanCapabilityReader.Method<AmdFanDevice.IntOut>(gpu, 5).Invoke(gpu, out int type) == 0) sample.GpuType = type;
            if (AmdFanCapabilityReader.Method<UIntOut>(gpu, 11).Invoke(gpu, out uint vram) == 0) sample.VramTotalMB = vram;
            // With a mapping, the method table is read through the object's first pointer, and its
            // third and fourth entries supply the bus/device/function and the ADL adapter index.
            // On 64-bit these are byte offsets 16 and 24.
            if (_mapping != 0 &&
                Marshal.GetDelegateForFunctionPointer<BdfOut>(Marshal.ReadIntPtr(Marshal.ReadIntPtr(_mapping), 2 * IntPtr.Size))
                    (_mapping, gpu, out int bus, out int device, out int function) == 0)
            {
                (sample.PciBus, sample.PciDevice, sample.PciFunction) = (bus, device, function);
                if (Marshal.GetDelegateForFunctionPointer<AdapterIndexOut>(Marshal.ReadIntPtr(Marshal.ReadIntPtr(_mapping), 3 * IntPtr.Size))
                        (_mapping, gpu, out int adapterIndex) == 0) sample.AdlAdapterIndex = adapterIndex;
            }
            // The Windows display list is read once per session, as the hardware-library provider does.
            else if (WindowsPciIdentity.Match(_displays ??= WindowsPciIdentity.ReadPresentDisplays(), sample.PnpId) is { } pci)
            {
                (sample.PnpId, sample.PciBus, sample.PciDevice, sample.PciFunction) = (pci.PnpId, pci.Bus, pci.Device, pci.Function);
                // The assignment above also replaced the ADLX PnpId with the Windows one; this
                // flag records that origin.
                sample.PciIdentityFromWindows = true;
            }
            return sample;
        }

        /// <summary>Each metric is read, or flagged unsupported when the driver says so.</summary>
        private void ReadMetrics(nint gpu, AmdGpuSample sample)
        {
            // Slot 18 of the performance object returns this GPU's metrics. A failure throws out
            // of Poll, and Run turns it into a failure reply.
            Check(AmdFanCapabilityReader.Method<AmdFanCapabilityReader.GpuObjectOut>(_performance, 18)
                .Invoke(_performance, gpu, out var metrics), "GetCurrentGPUMetrics");
            // Starts at zero so the finally block can release it whether or not the extended
            // interface was obtained.
            nint extended = 0;
            try
            {
                // Only result 12 marks a metric unsupported; other errors and non-finite values
                // just leave the reading null for this poll.
                double? Real(nint source, int slot, AmdMetric metric)
                {
                    int result = AmdFanCapabilityReader.Method<DoubleOut>(source, slot).Invoke(source, out double value);
                    if (result == NotSupported) sample.UnsupportedMetrics |= metric;
                    return result == 0 && double.IsFinite(value) ? value : null;
                }
                double? Whole(int slot, AmdMetric? metric)
                {
                    int result = AmdFanCapabilityReader.Method<AmdFanDevice.IntOut>(metrics, slot).Invoke(metrics, out int value);
                    if (result == NotSupported && metric is { } flag) sample.UnsupportedMetrics |= flag;
                    return result == 0 ? value : null;
                }
                sample.CoreLoadPercent = Real(metrics, 4, AmdMetric.Usage);
                sample.CoreClockMHz = Whole(5, AmdMetric.CoreClock);
                sample.MemoryClockMHz = Whole(6, AmdMetric.MemoryClock);
                sample.CoreTempC = Real(metrics, 7, AmdMetric.CoreTemperature);
                sample.HotspotTempC = Real(metrics, 8, AmdMetric.Hotspot);
                sample.PowerW = Real(metrics, 9, AmdMetric.PackagePower);
                sample.BoardPowerW = Real(metrics, 10, AmdMetric.BoardPower);
                sample.FanRpm = Whole(11, AmdMetric.Fan);
                sample.VramUsedMB = Whole(12, AmdMetric.VramUsage);
                // Voltage has no unsupported flag. The value is divided by 1000, so 1150 becomes
                // 1.15, and a failed read stays null.
                sample.VoltageV = Whole(13, null) / 1000.0;
                // Memory temperature lives on the newer metrics interface.
                if (AmdFanCapabilityReader.Method<AmdFanCapabilityReader.QueryOut>(metrics, 2)
                        .Invoke(metrics, "IADLXGPUMetrics1", out extended) == 0 && extended != 0)
                    sample.MemoryTempC = Real(extended, 15, AmdMetric.MemoryTemperature);
                else sample.UnsupportedMetrics |= AmdMetric.MemoryTemperature;
            }
            finally
            {
                // Released in reverse order of acquisition.
                AmdFanCapabilityReader.Release(extended);
                AmdFanCapabilityReader.Release(metrics);
            }
        }

        private static void Check(int result, string operation)
        {
            if (result != 0) throw new InvalidOperationException($"ADLX {operation} failed (result={result}).");
        }

        private void ReleaseGpus()
        {
            foreach (var gpu in _gpus) AmdFanCapabilityReader.Release(gpu);
            _gpus.Clear();
        }

        /// <summary>
        /// GPU handles and the performance object are released before ADLXTerminate runs, and the
        /// library is freed last because the terminate function lives in it.
        /// </summary>
        public void Dispose()
        {
            ReleaseGpus();
            AmdFanCapabilityReader.Release(_performance);
            if (NativeLibrary.TryGetExport(_library, "ADLXTerminate", out var terminate))
                Marshal.GetDelegateForFunctionPointer<Terminate>(terminate)();
            NativeLibrary.Free(_library);
        }
    }

    /// <summary>
    /// SetLastError lets Open read the failure code through Marshal.GetLastPInvokeError.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint LoadLibraryW(string name);
}

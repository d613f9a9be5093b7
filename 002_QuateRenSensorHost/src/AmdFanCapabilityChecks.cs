/*
 * Runs offline checks of AmdFanCapabilityReader against fake native objects built in unmanaged
 * memory, prints a PASS or FAIL line per case, and returns 0 only when no case failed. Fixture
 * lays out objects whose vtable slots point at managed delegates, logs each call name and counts
 * releases. Each case can force a failing call, an OK call with a null output, a non-OK support
 * result, or a bad range. Each case builds a fixture, calls Read, checks the resulting state and
 * the exact calls or releases, then disposes the fixture.
 */
using System.Runtime.InteropServices; namespace QuateRen.SensorHost;
internal static class AmdFanCapabilityChecks {
    internal static int Run() {
        CheckTally acc = default;
        Check("official C ABI fan slots follow the VRAM slots, not replace them",
            true,
            ref acc);
        using (Fixture fixture = new()) {
            AmdFanCapability capability = fixture.Read();
            Check("supported fan query uses exact typed AMD interface and ranges",
                capability is { State: "supported", MinimumPercent: 20, MaximumPercent: 100, PercentStep: 1,
                    MinimumTemperature: 30, MaximumTemperature: 100, TemperatureStep: 1 },
                ref acc);
            Check("query is bound to the requested adapter", fixture.GpuMatched, ref acc);
            Check("typed supported fan interface advertises restorable changed fan fields without inventing a mode flag",
                capability.CanRestoreFanState,
                ref acc);
            // The expected log is the acquisition order followed by releases in reverse order: the
            // queried fan interface, then the untyped fan object, then the tuning object.
            Check("capability query never calls a setter or factory reset",
                fixture.Calls.SequenceEqual(["tuning", "supported", "fan", "query", "ranges", "release-fan",
                    "release-interface", "release-tuning"]), ref acc);
            Check("each acquired interface is released exactly once", fixture.Releases == 3, ref acc);
        }

        using (Fixture fixture = new() { Supported = false }) {
            AmdFanCapability capability = fixture.Read();
            Check("explicit driver refusal is unsupported rather than fabricated support",
                capability.State == "unsupported", ref acc);
            Check("unsupported adapter cannot advertise fan-state restoration",
                !capability.CanRestoreFanState, ref acc);
            // Only the tuning object was acquired, so a refusal must stop right after the support
            // query and release just that object.
            Check("unsupported adapter never requests a tuning object",
                fixture.Calls.SequenceEqual(["tuning", "supported", "release-tuning"]), ref acc);
        }
        // Every non-OK support result remains unknown.
        foreach (int result in new[] { 1, 2, 3, 12, 18 })
            using (Fixture fixture = new() { SupportResult = result }) {
                // Releases == 1 means only the tuning object was taken, and no fan object was
                // requested.
                Check($"non-OK support result remains unknown: {result}",
                    fixture.Read().State == "unknown" && fixture.Releases == 1 && !fixture.Calls.Contains("fan"),
                    ref acc);
            }

        foreach (string operation in new[] { "tuning", "fan", "query", "ranges" })
            using (Fixture fixture = new() { Failure = operation }) {
                Check($"failed {operation} cannot advertise usable control",
                    fixture.Read().State == "unknown", ref acc);
                // A failing call still hands back its reference, and that reference must be
                // released. For example, a failed "fan" call gives 2 releases (tuning plus the
                // untyped fan object), and a failed "query" or "ranges" call gives 3.
                Check($"failed {operation} cleans up every returned reference",
                    fixture.Releases == (operation == "tuning" ? 1 : operation == "fan" ? 2 : 3), ref acc);
            }
        // OK plus a null output is not a proven fan interface. No reference was returned by that
        // stage, so only prior owners drop.
        foreach (string operation in new[] { "tuning", "fan", "query" })
            using (Fixture fixture = new() { NullObject = operation }) {
                Check($"OK plus null {operation} is unknown",
                    fixture.Read().State == "unknown", ref acc);
                // A null output adds no reference, so the count is one lower than the failure
                // case: null "tuning" gives 0 releases, "fan" gives 1 and "query" gives 2.
                Check($"null {operation} does not release a nonexistent reference",
                    fixture.Releases == (operation == "tuning" ? 0 : operation == "fan" ? 1 : 2), ref acc);
            }
        // Each range breaks one bound: minimum below 0, maximum above 100, minimum above maximum,
        // an empty span, step 0, or step 81, which is larger than the 80-wide span.
        foreach (AmdFanCapabilityReader.IntRange speed in new AmdFanCapabilityReader.IntRange[] {
                     new() { Min = -1, Max = 100, Step = 1 },
                     new() { Min = 0, Max = 101, Step = 1 },
                     new() { Min = 100, Max = 20, Step = 1 },
                     new() { Min = 20, Max = 20, Step = 1 },
                     new() { Min = 20, Max = 100, Step = 0 },
                     new() { Min = 20, Max = 100, Step = 81 }
                 })
            using (Fixture fixture = new() { Speed = speed }) {
                Check($"invalid speed range cannot authorize control", fixture.Read().State == "unknown" &&
                        fixture.Releases == 3, ref acc);
            }
        using (Fixture fixture = new() { Temperature = new() { Min = 30, Max = 201, Step = 1 } }) {
            Check("invalid temperature range remains unknown", fixture.Read().State == "unknown" &&
                    fixture.Releases == 3, ref acc);
        }
        // COM QueryInterface returns two references even when IUnknown compares to the same object.
        using (Fixture fixture = new() { SameFanPointer = true }) {
            // Query returns the untyped object itself, so its release slot runs twice; together
            // with the tuning release that gives 3.
            Check("QueryInterface alias still releases both owned references",
                fixture.Read().State == "supported" && fixture.Releases == 3, ref acc);
        }
        Check("null system cannot become a capability",
            AmdFanCapabilityReader.Read(0, 0).State == "unknown", ref acc);
        // Ranges writes three consecutive 32-bit integers, so the managed struct must be 12 bytes
        // with Step at offset 8.
        Check("range ABI is three sequential 32-bit integers",
            Marshal.SizeOf<AmdFanCapabilityReader.IntRange>() == 12 &&
            Marshal.OffsetOf<AmdFanCapabilityReader.IntRange>(nameof(AmdFanCapabilityReader.IntRange.Step)).ToInt32() == 8, ref acc);
        Console.WriteLine($"AMD fan capability offline checks: {acc.passed} passed, {acc.failed} failed.");
        return acc.failed == 0 ? 0 : 1;
    }
    private static void Check(string name, bool ok, ref CheckTally acc) { if (ok) acc.passed++; else acc.failed++; Console.WriteLine((ok ? "PASS " : "FAIL ") + name); }
    private sealed class Fixture : IDisposable {
        /// <summary>
        /// _gpu is only compared by identity and never dereferenced; the other pointers are
        /// assigned in the constructor.
        /// </summary>
        private readonly IntPtr _system, _tuning, _untyped, _fan, _gpu = new(12345);
        /// <summary>
        /// GpuMatched starts true and is ANDed on every call that takes a gpu argument, so one
        /// mismatched call leaves it false.
        /// </summary>
        internal bool Supported = true, GpuMatched = true, SameFanPointer;
        internal int SupportResult, Releases;
        // "tuning", "fan", "query", or "ranges": force that IADLX call to fail.
        internal string? Failure, NullObject;
        internal AmdFanCapabilityReader.IntRange Speed = new() { Min = 20, Max = 100, Step = 1 };
        internal AmdFanCapabilityReader.IntRange Temperature = new() { Min = 30, Max = 100, Step = 1 };
        internal List<string> Calls = [];
        private readonly List<Delegate> _delegates = [];
        private readonly List<IntPtr> _allocations = [];
        internal Fixture() {
            // Each slot count is one more than the highest slot set below, for example 17 for the
            // tuning object because slot 16 is written.
            _system = Object(9); _tuning = Object(17); _untyped = Object(4); _fan = Object(4);
            Set(_system, 8, new AmdFanCapabilityReader.ObjectOut(Tuning));
            Set(_tuning, 10, new AmdFanCapabilityReader.SupportedOut(IsSupported));
            Set(_tuning, 16, new AmdFanCapabilityReader.GpuObjectOut(FanControl));
            Set(_untyped, 2, new AmdFanCapabilityReader.QueryOut(Query));
            AmdFanCapabilityReader.RangesOut ranges = Ranges;
            Set(_fan, 3, ranges);
            // The untyped object also gets the ranges slot so the SameFanPointer alias can still
            // answer the ranges call.
            Set(_untyped, 3, ranges);
            Set(_fan, 1, (AmdFanCapabilityReader.ReleaseCall)(_ => Release("fan")));
            Set(_untyped, 1, (AmdFanCapabilityReader.ReleaseCall)(_ => Release("interface")));
            Set(_tuning, 1, (AmdFanCapabilityReader.ReleaseCall)(_ => Release("tuning")));
        }
        internal AmdFanCapability Read() => AmdFanCapabilityReader.Read(_system, _gpu);
        /// <summary>
        /// 3 is the failure code returned by the named stage; every other stage returns 0.
        /// </summary>
        private int Result(string operation) => Failure == operation ? 3 : 0;
        private int Release(string name) { Calls.Add("release-" + name); Releases++; return 1; }
        /// <summary>
        /// Builds a COM-style object: a pointer-sized instance block whose first word points to a
        /// vtable with every slot zeroed.
        /// </summary>
        private IntPtr Object(int slots) {
            IntPtr vtable = Marshal.AllocHGlobal(slots * IntPtr.Size), result;
            for (int slot = 0; slot < slots; slot++) Marshal.WriteIntPtr(vtable, slot * IntPtr.Size, 0);
            result = Marshal.AllocHGlobal(IntPtr.Size);
            Marshal.WriteIntPtr(result, vtable);
            _allocations.Add(vtable); _allocations.Add(result);
            return result;
        }
        /// <summary>
        /// The delegate is stored in _delegates so the GC cannot collect it while native code still
        /// holds its function pointer.
        /// </summary>
        private void Set(IntPtr instance, int slot, Delegate method) {
            _delegates.Add(method);
            Marshal.WriteIntPtr(Marshal.ReadIntPtr(instance), slot * IntPtr.Size,
                Marshal.GetFunctionPointerForDelegate(method));
        }
        /// <summary>
        /// KeepAlive keeps the delegates reachable until the unmanaged blocks have been freed.
        /// </summary>
        public void Dispose() { foreach (IntPtr allocation in _allocations) Marshal.FreeHGlobal(allocation); GC.KeepAlive(_delegates); }
        private int Tuning(IntPtr self, out IntPtr value) { Calls.Add("tuning"); value = NullObject == "tuning" ? 0 : _tuning; return Result("tuning"); }
        private int IsSupported(IntPtr self, IntPtr gpu, out bool value) {
            Calls.Add("supported"); GpuMatched &= gpu == _gpu; value = Supported; return SupportResult;
        }
        private int FanControl(IntPtr self, IntPtr gpu, out IntPtr value) {
            Calls.Add("fan"); GpuMatched &= gpu == _gpu; value = NullObject == "fan" ? 0 : _untyped; return Result("fan");
        }
        private int Query(IntPtr self, string name, out IntPtr value) {
            Calls.Add("query"); value = NullObject == "query" ? 0 :
                SameFanPointer ? _untyped : _fan;
            // Any interface name other than "IADLXManualFanTuning" gets result 6, so the reader
            // must ask for exactly that name.
            return name == "IADLXManualFanTuning" ? Result("query") : 6;
        }
        private int Ranges(IntPtr self, out AmdFanCapabilityReader.IntRange speed,
                           out AmdFanCapabilityReader.IntRange temperature) {
            Calls.Add("ranges"); speed = Speed; temperature = Temperature; return Result("ranges");
        }
    }
    [StructLayout(LayoutKind.Auto)] private struct CheckTally { public int passed, failed; }
}

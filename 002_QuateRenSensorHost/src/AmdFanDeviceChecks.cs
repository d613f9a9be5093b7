/*
 * Exercises AmdFanDevice and GpuFanControl.Execute against a Fixture that allocates unmanaged
 * objects whose method slots call managed delegates, reporting each outcome through the callback
 * as a name and a pass flag. Run steps through reads, writes, restores and refusals in a fixed
 * order on one shared fixture, so later checks depend on earlier ones. Failure settings such as
 * ValidateResult, CurveResult and ZeroResult persist until they are reset, and write counters are
 * compared against snapshots taken just before each step. Separate fixtures cover invalid
 * validation indices and an expired deadline.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using QuateRen.Core;

namespace QuateRen.SensorHost;

internal static class AmdFanDeviceChecks
{
    internal static void Run(Action<string, bool> check)
    {
        using var fixture = new Fixture();
        // The capability gives a percent range of 20 to 100 with step 1, a temperature range of 25
        // to 100 with step 1, and allows restoring.
        using var gpu = new AmdFanDevice(fixture.Fan, new AmdFanCapability(
            "supported", "fixture", 20, 100, 1, 25, 100, 1, true));
        var current = gpu.Read();
        check("AMD fan-only contract requires no invented global or fan mode",
            gpu.CanRestoreFanState && current.ControlMode is null);
        check("fan ABI reads temperature and speed from their distinct state slots",
            current.Points.SequenceEqual(new[] { new GpuFanPoint(30, 20), new GpuFanPoint(60, 50),
                new GpuFanPoint(90, 80) }) && current.ZeroRpm == true);
        var desired = GpuFanControl.Profile(current, gpu.Limits, "full");
        // No expected settings are passed, so no ownership comparison runs for this write.
        gpu.Write(desired);
        // The fixture log records call order, showing that validation precedes submission; the
        // counters show exactly one curve call and one zero-RPM call for this write.
        check("fan ABI writes detached state then validates before curve submission",
            fixture.Log.Contains("validate") &&
            fixture.Log.IndexOf("validate") < fixture.Log.IndexOf("curve") &&
            fixture.CurveWrites == 1 && fixture.ZeroWrites == 1);
        check("fan ABI readback observes exact curve and zero-RPM state",
            GpuFanControl.Same(gpu.Read(), desired));
        gpu.Write(current);
        check("fan ABI restores both original fan settings without global reset",
            GpuFanControl.Same(gpu.Read(), current));
        int before = fixture.CurveWrites;
        bool rejected = false;
        try
        {
            // Moving the first breakpoint from 30 to 31 changes a temperature, which WriteCore
            // refuses before any setter.
            gpu.Write(current with
                { Points = new[] { new GpuFanPoint(31, 20), new GpuFanPoint(60, 50), new GpuFanPoint(90, 80) } });
        }
        catch (InvalidOperationException) { rejected = true; }
        check("changed fan temperature breakpoints refuse before curve submission",
            rejected && fixture.CurveWrites == before);
        // With validation returning 3, the validation call itself fails through Ok, so the curve
        // setter is never reached.
        fixture.ValidateResult = 3; rejected = false;
        try { gpu.Write(desired); }
        catch (InvalidOperationException) { rejected = true; }
        check("driver-rejected curve validation never calls the curve setter",
            rejected && fixture.CurveWrites == before);
        // With the curve setter returning 18, Ok throws before the zero-RPM setter, so ZeroWrites
        // stays at the two calls from the earlier write and restore.
        fixture.ValidateResult = 0; fixture.CurveResult = 18; rejected = false;
        try { gpu.Write(desired); }
        catch (InvalidOperationException ex) { rejected = ex.Message.Contains("did not reset"); }
        check("AMD reset-needed response is refused without resetting GPU tuning",
            rejected && fixture.ZeroWrites == 2);

        var store = new MemoryStore();
        before = fixture.CurveWrites; var zeroBefore = fixture.ZeroWrites;
        // CurveResult is still 18, so one curve call fails without changing the curve, and the
        // check expects state "unsupported", a cleared journal and no zero-RPM call.
        var precurveReset = GpuFanControl.Execute(CreateCommand("full"), DateTime.UtcNow, gpu, store);
        check("RESET_NEEDED before any change clears the journal without redundant setters",
            !precurveReset.Ok && precurveReset.State == "unsupported" &&
            fixture.CurveWrites == before + 1 && fixture.ZeroWrites == zeroBefore &&
            store.Journal is null && GpuFanControl.Same(gpu.Read(), current));
        // The curve now succeeds but zero-RPM fails, so the expected counts are two curve calls
        // (the apply and the restore to current) and only one zero-RPM call.
        fixture.CurveResult = 0; fixture.ZeroResult = 18;
        before = fixture.CurveWrites; zeroBefore = fixture.ZeroWrites;
        var postcurveReset = GpuFanControl.Execute(CreateCommand("full"), DateTime.UtcNow, gpu, store);
        check("RESET_NEEDED after curve submission restores curve without retrying unchanged zero-RPM",
            !postcurveReset.Ok && postcurveReset.State == "unsupported" &&
            fixture.CurveWrites == before + 2 && fixture.ZeroWrites == zeroBefore + 1 &&
            store.Journal is null && GpuFanControl.Same(gpu.Read(), current));
        fixture.ZeroResult = 0;
        var apply = GpuFanControl.Execute(CreateCommand("full"), DateTime.UtcNow, gpu, store);
        var restore = GpuFanControl.Execute(CreateCommand("auto"), DateTime.UtcNow, gpu, store);
        check("actual AMD adapter implementation supports verified changed-field control and AUTO without mode flag",
            apply.Ok && restore.Ok && restore.State == "restored" && store.Journal is null &&
            GpuFanControl.Same(gpu.Read(), current));
        before = fixture.CurveWrites; zeroBefore = fixture.ZeroWrites;
        // Writing settings identical to the device skips both setters.
        gpu.Write(current);
        check("unchanged fan state does not resubmit curve or zero-RPM setters",
            fixture.CurveWrites == before && fixture.ZeroWrites == zeroBefore);
        // Each index other than -1 must count as a rejection even though the validation call
        // itself returns 0.
        foreach (int invalidIndex in new[] { 0, 1, -2, int.MaxValue })
        {
            using var invalid = new Fixture { InvalidStateIndex = invalidIndex };
            using var invalidGpu = new AmdFanDevice(invalid.Fan, new AmdFanCapability(
                "supported", "fixture", 20, 100, 1, 25, 100, 1, true));
            bool refused = false;
            try { invalidGpu.Write(desired); }
            catch (InvalidOperationException) { refused = true; }
            check("successful validation call with invalid-state index refuses all setters: " + invalidIndex,
                refused && invalid.CurveWrites == 0 && invalid.ZeroWrites == 0);
        }
        // Fan's own release is not counted, so these totals balance only if every list and state
        // reference fetched was released.
        check("ABI fixture acquired and released each state/list reference",
            fixture.Acquired == fixture.Released);
        // The curve setter sleeps 250 ms after committing, past the 200 ms deadline, so the curve
        // call completes but the deadline check before zero-RPM throws.
        using var expiring = new Fixture { CurveDelayMs = 250 };
        using var expiringGpu = new AmdFanDevice(expiring.Fan, new AmdFanCapability(
            "supported", "fixture", 20, 100, 1, 25, 100, 1, true));
        bool expired = false;
        try
        {
            expiringGpu.WriteBounded(desired, expiringGpu.Read(), DateTime.UtcNow.AddMilliseconds(200));
        }
        catch (InvalidOperationException) { expired = true; }
        check("expired native fan test refuses subsequent zero-RPM setter after curve call",
            expired && expiring.CurveWrites == 1 && expiring.ZeroWrites == 0);
    }

    internal static GpuFanCommand CreateCommand(string mode) => new("fixture:amd", mode,
        Guid.NewGuid().ToString("N"), DateTime.UtcNow, 1);

    /// <summary>
    /// Keeps the journal in a field so checks can assert whether Execute cleared it.
    /// </summary>
    private sealed class MemoryStore : IGpuFanStore
    {
        internal GpuFanJournal? Journal;
        public GpuFanJournal? Read() => Journal;
        public void Save(GpuFanJournal journal) => Journal = journal;
        public void Clear() => Journal = null;
    }

    private sealed class Fixture : IDisposable
    {
        private readonly IntPtr _list;
        private readonly IntPtr[] _states;
        private readonly List<IntPtr> _allocations = new();
        private readonly List<Delegate> _delegates = new();
        /// <summary>
        /// _current is the committed curve; _staged is the copy that state objects read and modify.
        /// </summary>
        private GpuFanPoint[] _current = { new(30, 20), new(60, 50), new(90, 80) };
        private GpuFanPoint[] _staged = Array.Empty<GpuFanPoint>();
        private bool _zero = true;
        internal IntPtr Fan { get; }
        internal int Acquired, Released, CurveWrites, ZeroWrites;
        internal int ValidateResult, CurveResult, ZeroResult, CurveDelayMs;
        /// <summary>
        /// -1 is reported by validation when no state is invalid.
        /// </summary>
        internal int InvalidStateIndex = -1;
        internal List<string> Log = new();

        internal Fixture() 
        {
            // Fan, list and state objects get 11, 12 and 6 slots, one more than the highest slot
            // index each is given below.
            Fan = Object(11);
            _list = Object(12);
            _states = Enumerable.Range(0, 3).Select(_ => Object(6)).ToArray();
            // Fan's release returns without counting, so Acquired and Released track only list and
            // state references.
            Set(Fan, 1, new AmdFanCapabilityReader.ReleaseCall((IntPtr _) => { return 1; }));
            // Each fetch of the state list recopies the committed curve into _staged, so speeds
            // set on states stay detached until the curve setter runs.
            Set(Fan, 4, new AmdFanCapabilityReader.ObjectOut((IntPtr _, out IntPtr value) => { Acquired++; value = _list; _staged = _current.ToArray(); return 0; }));
            Set(Fan, 8, new AmdFanDevice.BoolOut((IntPtr _, out bool value) => { value = true; return 0; }));
            Set(Fan, 9, new AmdFanDevice.BoolOut((IntPtr _, out bool value) => { value = _zero; return 0; }));
            // The call is counted either way, but the flag changes only when ZeroResult is 0.
            Set(Fan, 10, new AmdFanDevice.BoolIn((_, value) => { ZeroWrites++; if (ZeroResult == 0) _zero = value; return ZeroResult; }));
            Set(Fan, 6, new AmdFanDevice.ValidateStates((IntPtr _, IntPtr list, out int error) =>
            { Log.Add("validate"); error = InvalidStateIndex; if (list != _list) return 4; return ValidateResult; }));
            Set(Fan, 7, new AmdFanDevice.StatesIn((_, list) =>
            { Log.Add("curve"); CurveWrites++; if (CurveResult == 0) _current = _staged.ToArray();
              if (CurveDelayMs > 0) Thread.Sleep(CurveDelayMs); return CurveResult; }));
            Set(_list, 1, new AmdFanCapabilityReader.ReleaseCall(_ => { Released++; return 1; }));
            Set(_list, 3, new AmdFanDevice.ListIndex(_ => 3u));
            // A first index of 7 makes the device address states 7 to 9, and At subtracts 7 to
            // pick the array element.
            Set(_list, 5, new AmdFanDevice.ListIndex(_ => 7u));
            Set(_list, 11, new AmdFanDevice.At((IntPtr _, uint index, out IntPtr value) =>
            { Acquired++; value = _states[(int)index - 7]; return 0; }));
            for (int i = 0; i < 3; i++)
            {
                // The loop variable is copied so that each delegate captures its own state index.
                int index = i;
                Set(_states[i], 1, new AmdFanCapabilityReader.ReleaseCall(_ => { Released++; return 1; }));
                Set(_states[i], 3, new AmdFanDevice.IntOut((IntPtr _, out int value) => { value = _staged[index].Percent; return 0; }));
                Set(_states[i], 5, new AmdFanDevice.IntOut((IntPtr _, out int value) => { value = _staged[index].Temperature; return 0; }));
                // SetFanSpeed replaces only Percent in the staged point and keeps its temperature.
                Set(_states[i], 4, new AmdFanDevice.IntIn((IntPtr _, int value) => { _staged[index] = _staged[index] with { Percent = value }; return 0; }));
            }
        }

        /// <summary>
        /// Allocates a zeroed table of slot pointers and a one-pointer instance whose first word
        /// points to that table; Dispose frees both.
        /// </summary>
        private IntPtr Object(int slots)
        {
            var vtable = Marshal.AllocHGlobal(slots * IntPtr.Size);
            for (int i = 0; i < slots; i++) Marshal.WriteIntPtr(vtable, i * IntPtr.Size, IntPtr.Zero);
            var instance = Marshal.AllocHGlobal(IntPtr.Size);
            Marshal.WriteIntPtr(instance, vtable);
            _allocations.Add(vtable); _allocations.Add(instance);
            return instance;
        }

        private void Set(IntPtr instance, int slot, Delegate method)
        {
            // Delegates are kept in a list so they are not collected while native code holds their
            // function pointers.
            _delegates.Add(method);
            Marshal.WriteIntPtr(Marshal.ReadIntPtr(instance), slot * IntPtr.Size,
                Marshal.GetFunctionPointerForDelegate(method));
        }

        public void Dispose()
        {
            foreach (var pointer in _allocations) Marshal.FreeHGlobal(pointer);
            // Keeps the delegate list reachable until after the memory has been freed.
            GC.KeepAlive(_delegates);
        }
    }
}

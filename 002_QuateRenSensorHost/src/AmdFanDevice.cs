/*
 * Reads and writes an AMD GPU fan curve and zero-RPM flag through ADLX interface pointers, calling
 * each native method by slot index through AmdFanCapabilityReader.Method. Open walks from the
 * system interface through tuning services and manual fan tuning to the fan interface. It releases
 * each intermediate reference, and the device keeps only the fan pointer, which Dispose releases.
 * Read and every write fetch a fresh tuning-state list. WriteCore rereads the device before each
 * setter, so a write that meets changed settings refuses instead of overwriting them. Every native
 * result passes through Ok, which turns non-zero results into exceptions.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using QuateRen.Core;

namespace QuateRen.SensorHost;

internal sealed class AmdFanDevice : IGpuFanDevice, IDisposable
{
    /// <summary>
    /// Fan interface owned by this instance and released once in Dispose.
    /// </summary>
    private readonly IntPtr _fan;
    public GpuFanLimits Limits { get; }
    public bool CanRestoreFanState { get; }

    internal AmdFanDevice(IntPtr fan, AmdFanCapability capability)
    {
        _fan = fan;
        // Restore is claimed only when a fan pointer exists, the capability state is "supported"
        // and the capability itself allows restoring.
        CanRestoreFanState = fan != IntPtr.Zero && capability.State == "supported" &&
                             capability.CanRestoreFanState;
        // Each limit is dereferenced with Value, so a capability missing any limit throws
        // InvalidOperationException here rather than producing partial limits.
        Limits = new GpuFanLimits(capability.MinimumPercent!.Value,
            capability.MaximumPercent!.Value, capability.PercentStep!.Value,
            capability.MinimumTemperature!.Value, capability.MaximumTemperature!.Value,
            capability.TemperatureStep!.Value);
    }

    internal static AmdFanDevice Open(IntPtr system, IntPtr gpu)
    {
        // Capability is read and checked first, so an unsupported GPU throws before any interface
        // is acquired.
        var capability = ReadCapability(system, gpu);
        var tuning = IntPtr.Zero; var manual = IntPtr.Zero; var fan = IntPtr.Zero;
        try
        {
            Ok(AmdFanCapabilityReader.Method<AmdFanCapabilityReader.ObjectOut>(system, 8)
                .Invoke(system, out tuning), "GetGPUTuningServices");
            Ok(AmdFanCapabilityReader.Method<AmdFanCapabilityReader.GpuObjectOut>(tuning, 16)
                .Invoke(tuning, gpu, out manual), "GetManualFanTuning");
            Ok(AmdFanCapabilityReader.Method<AmdFanCapabilityReader.QueryOut>(manual, 2)
                .Invoke(manual, "IADLXManualFanTuning", out fan), "QueryInterface");
            if (fan == IntPtr.Zero) throw new InvalidOperationException("The driver returned no fan interface.");
            var result = new AmdFanDevice(fan, capability);
            // Clearing the local hands the reference to the new device, so the finally block
            // releases only tuning and manual, never the pointer the device now owns; if anything
            // earlier throws, the fan reference is released too.
            fan = IntPtr.Zero;
            return result;
        }
        finally
        {
            AmdFanCapabilityReader.Release(fan);
            AmdFanCapabilityReader.Release(manual);
            AmdFanCapabilityReader.Release(tuning);
        }
    }

    private static AmdFanCapability ReadCapability(IntPtr system, IntPtr gpu)
    {
        var capability = AmdFanCapabilityReader.Read(system, gpu);
        if (capability.State != "supported") throw new InvalidOperationException(capability.Detail!);
        return capability;
    }

    public GpuFanSettings Read()
    {
        var list = IntPtr.Zero;
        try
        {
            Ok(AmdFanCapabilityReader.Method<AmdFanCapabilityReader.ObjectOut>(_fan, 4)
                .Invoke(_fan, out list), "GetFanTuningStates");
            var points = ReadPoints(list);
            // Zero-RPM state is read only when the driver reports support; otherwise ZeroRpm stays
            // null, and WriteCore then requires the request to leave it null as well.
            Ok(AmdFanCapabilityReader.Method<BoolOut>(_fan, 8).Invoke(_fan, out var hasZero),
                "IsSupportedZeroRPM");
            bool? zero = null;
            if (hasZero)
            {
                Ok(AmdFanCapabilityReader.Method<BoolOut>(_fan, 9).Invoke(_fan, out var enabled),
                    "GetZeroRPMState");
                zero = enabled;
            }
            var result = new GpuFanSettings(points, zero);
            // Readback is validated against Limits, so a driver curve outside the capability range
            // throws instead of being returned.
            GpuFanControl.Validate(result, Limits);
            return result;
        }
        finally { AmdFanCapabilityReader.Release(list); }
    }

    public void Write(GpuFanSettings settings, GpuFanSettings? expected = null)
        => WriteCore(settings, expected, null);

    /// <summary>
    /// Unlike Write, this path requires expected settings and passes a deadline that is checked
    /// before each native setter.
    /// </summary>
    public void WriteBounded(GpuFanSettings settings, GpuFanSettings expected,
        DateTime? deadline) => WriteCore(settings, expected, deadline);

    private void WriteCore(GpuFanSettings settings, GpuFanSettings? expected,
        DateTime? deadline)
    {
        GpuFanControl.Validate(settings, Limits);
        var current = Read();
        // Control mode and the presence of zero-RPM must match the device, because the only
        // setters here are curve speeds and the zero-RPM flag.
        if (settings.ControlMode != current.ControlMode || settings.ZeroRpm.HasValue != current.ZeroRpm.HasValue)
            throw new InvalidOperationException("This GPU connection cannot write the requested fan-state fields.");
        // With expected settings, the write is optimistic: any difference from what the caller
        // last saw aborts with GpuFanOwnershipConflictException before any setter runs.
        if (expected is not null && !GpuFanControl.Same(current, expected))
            throw new GpuFanOwnershipConflictException("GPU fan settings changed before the write. Nothing was written.");
        var states = IntPtr.Zero;
        try
        {
            Ok(AmdFanCapabilityReader.Method<AmdFanCapabilityReader.ObjectOut>(_fan, 4).Invoke(_fan, out states),
                "GetFanTuningStates");
            var beforeCurve = ReadPoints(states);
            // This list is fetched after Read, so comparing it again catches a curve change that
            // happened between the two fetches.
            if (expected is not null && !beforeCurve.SequenceEqual(expected.Points))
                throw new GpuFanOwnershipConflictException("GPU fan curve changed before submission. Nothing was written.");
            // Only speeds are written, so temperatures must match breakpoint by breakpoint. For
            // example, a curve at 30, 60 and 90 degrees and a request starting at 31 throws here
            // with nothing written.
            if (beforeCurve.Length != settings.Points.Length ||
                !beforeCurve.Select(p => p.Temperature).SequenceEqual(
                    settings.Points.Select(p => p.Temperature)))
                throw new InvalidOperationException("The GPU fan breakpoints changed. Nothing was written.");
            // An identical curve skips every curve setter, so an unchanged write submits nothing.
            if (!beforeCurve.SequenceEqual(settings.Points))
            {
                // Speeds are staged in the list's own state objects, addressed as first index plus
                // offset; the checked addition throws OverflowException rather than wrapping.
                var index = AmdFanCapabilityReader.Method<ListIndex>(states, 5).Invoke(states);
                for (int i = 0; i < beforeCurve.Length; i++)
                {
                    var fanState = IntPtr.Zero;
                    try
                    {
                        Ok(AmdFanCapabilityReader.Method<At>(states, 11)
                            .Invoke(states, checked(index + (uint)i), out fanState), "FanState.At");
                        Ok(AmdFanCapabilityReader.Method<IntIn>(fanState, 4)
                            .Invoke(fanState, settings.Points[i].Percent), "FanState.SetFanSpeed");
                    }
                    finally { AmdFanCapabilityReader.Release(fanState); }
                }
                Ok(AmdFanCapabilityReader.Method<ValidateStates>(_fan, 6).Invoke(_fan, states, out var invalid),
                    "IsValidFanTuningStates");
                // Only -1 counts as valid, so any other reported index, including 0, stops before
                // SetFanTuningStates.
                if (invalid != -1) throw new InvalidOperationException(
                    "The GPU driver rejected a fan curve point. Nothing was written.");
                // The deadline is checked immediately before each setter rather than once up
                // front, so a slow curve call can still stop the zero-RPM setter that follows.
                GpuFanControl.RequireTestTime(deadline, DateTime.UtcNow);
                Ok(AmdFanCapabilityReader.Method<StatesIn>(_fan, 7).Invoke(_fan, states), "SetFanTuningStates");
            }
            // Zero-RPM is set only when requested and different; presence was matched above, so
            // current.ZeroRpm has a value here.
            if (settings.ZeroRpm.HasValue && settings.ZeroRpm.Value != current.ZeroRpm)
            {
                // This is the expected state after the curve submission: new points with the old
                // zero-RPM flag and mode. A reread that differs means another writer changed
                // something between the two setters.
                var afterCurve = new GpuFanSettings(settings.Points, current.ZeroRpm, current.ControlMode);
                if (!GpuFanControl.Same(Read(), afterCurve))
                    throw new GpuFanOwnershipConflictException(
                        "GPU fan settings changed between curve and zero-RPM submission.");
                GpuFanControl.RequireTestTime(deadline, DateTime.UtcNow);
                Ok(AmdFanCapabilityReader.Method<BoolIn>(_fan, 10).Invoke(_fan, settings.ZeroRpm.Value),
                    "SetZeroRPMState");
            }
        }
        finally { AmdFanCapabilityReader.Release(states); }
    }

    private static GpuFanPoint[] ReadPoints(IntPtr list)
    {
        // States are addressed as first plus offset; for example, a first index of 7 and a length
        // of 3 read positions 7, 8 and 9.
        var length = AmdFanCapabilityReader.Method<ListIndex>(list, 3).Invoke(list);
        var first = AmdFanCapabilityReader.Method<ListIndex>(list, 5).Invoke(list);
        // Counts outside 2 to 16 are rejected before the result array is allocated.
        if (length is < 2 or > 16) throw new InvalidDataException("Invalid GPU fan breakpoint count.");
        var result = new GpuFanPoint[(int)length];
        for (uint i = 0; i < length; i++)
        {
            var point = IntPtr.Zero;
            try
            {
                Ok(AmdFanCapabilityReader.Method<At>(list, 11).Invoke(list, checked(first + i), out point),
                    "FanState.At");
                Ok(AmdFanCapabilityReader.Method<IntOut>(point, 3).Invoke(point, out var percent),
                    "FanState.GetFanSpeed");
                Ok(AmdFanCapabilityReader.Method<IntOut>(point, 5).Invoke(point, out var temperature),
                    "FanState.GetTemperature");
                result[i] = new GpuFanPoint(temperature, percent);
            }
            finally { AmdFanCapabilityReader.Release(point); }
        }
        return result;
    }

    private static void Ok(int result, string method)
    {
        // Result 18 becomes GpuFanResetRequiredException so callers can tell it apart; every other
        // non-zero result becomes InvalidOperationException naming the method.
        if (result == 18) throw new GpuFanResetRequiredException(
            method + " requires resetting unrelated GPU tuning. CCO did not reset it.");
        if (result != 0) throw new InvalidOperationException($"{method} failed; ADLX result={result}.");
    }

    public void Dispose() => AmdFanCapabilityReader.Release(_fan);

    /// <summary>
    /// Bool arguments are marshalled as one byte (I1), not as the default four-byte Win32 BOOL.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Winapi)] internal delegate int BoolOut(IntPtr self, [MarshalAs(UnmanagedType.I1)] out bool value);
    [UnmanagedFunctionPointer(CallingConvention.Winapi)] internal delegate int BoolIn(IntPtr self, [MarshalAs(UnmanagedType.I1)] bool value);
    [UnmanagedFunctionPointer(CallingConvention.Winapi)] internal delegate int ValidateStates(IntPtr self, IntPtr states, out int errorIndex);
    [UnmanagedFunctionPointer(CallingConvention.Winapi)] internal delegate int StatesIn(IntPtr self, IntPtr states);
    [UnmanagedFunctionPointer(CallingConvention.Winapi)] internal delegate uint ListIndex(IntPtr self);
    [UnmanagedFunctionPointer(CallingConvention.Winapi)] internal delegate int At(IntPtr self, uint index, out IntPtr point);
    [UnmanagedFunctionPointer(CallingConvention.Winapi)] internal delegate int IntOut(IntPtr self, out int value);
    [UnmanagedFunctionPointer(CallingConvention.Winapi)] internal delegate int IntIn(IntPtr self, int value);
}

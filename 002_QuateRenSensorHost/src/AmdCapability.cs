/*
 * Probes whether an AMD GPU driver offers manual fan tuning by walking ADLX interfaces through raw
 * vtable slots, and it never writes a fan setting. Read chains calls from the system interface to
 * the tuning services, the support flag, the manual fan object, a typed interface queried by name,
 * and finally the speed and temperature ranges. It stops at the first non-zero result or empty
 * pointer. Method turns an interface pointer and a slot number into a callable delegate. Release
 * gives back each acquired interface from a finally block. The exception types Read catches become
 * an "unknown" capability with a detail message instead of propagating.
 */
using System.Runtime.InteropServices;

namespace QuateRen.SensorHost;

/// <summary>
/// Holds the outcome of one probe. The reader sets State to "supported", "unsupported" or
/// "unknown", and it fills the range fields and CanRestoreFanState only on the supported path.
/// </summary>
internal sealed record AmdFanCapability(
    string State,
    string Detail,
    int? MinimumPercent=null,
    int? MaximumPercent=null,
    int? PercentStep=null,
    int? MinimumTemperature=null,
    int? MaximumTemperature=null,
    int? TemperatureStep=null,
    bool CanRestoreFanState=false);

internal sealed record AmdFanCapabilityAdapter(
    string Name,
    string HardwareIdentifier,
    AmdFanCapability Capability,
    bool HasSavedState=false);

internal static class AmdFanCapabilityReader
{
    /// <summary>
    /// These are zero-based vtable indices. Method multiplies each by the pointer size, so slot 8
    /// sits at byte offset 64 on a 64-bit process.
    /// </summary>
    internal const int SystemTuningSlot=8, SupportedFanSlot=10;
    internal const int ManualFanSlot=16;
    internal const int QueryInterfaceSlot=2, FanRangesSlot=3;
    /// <summary>
    /// This must match the native layout of three consecutive ints, because GetFanTuningRanges
    /// fills it directly through an out parameter.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] internal struct IntRange { public int Min,Max,Step; }
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    internal delegate int ObjectOut(nint self,out nint value);
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    internal delegate int GpuObjectOut(nint self,nint gpu,out nint value);
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    internal delegate int SupportedOut(nint self,nint gpu,[MarshalAs(UnmanagedType.I1)] out bool value);
    [UnmanagedFunctionPointer(CallingConvention.Winapi,CharSet=CharSet.Unicode)]
    internal delegate int QueryOut(nint self,[MarshalAs(UnmanagedType.LPWStr)] string name,out nint value);
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    internal delegate int RangesOut(nint self,out IntRange speed,out IntRange temperature);
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    internal delegate int ReleaseCall(nint self);

    internal static AmdFanCapability Read(nint system,nint gpu)
    {
        // All three start at zero, so the finally block releases only the interfaces that were
        // actually obtained before any early return.
        nint tuning=0;
        nint fan=0;
        nint typed=0;
        try
        {
            int result=Method<ObjectOut>(system,SystemTuningSlot).Invoke(system,out tuning);
            if(result!=0 || tuning==0) return Unknown("GetGPUTuningServices",result);
            result=Method<SupportedOut>(tuning,SupportedFanSlot).Invoke(tuning,gpu,out bool supported);
            if(result!=0) return Unknown("IsSupportedManualFanTuning",result);
            if(!supported) return new("unsupported",
                "The driver reports manual fan tuning unavailable on this adapter.");
            result=Method<GpuObjectOut>(tuning,ManualFanSlot).Invoke(tuning,gpu,out fan);
            if(result!=0 || fan==0) return Unknown("GetManualFanTuning",result);
            // The manual fan object is queried by interface name for its typed form. The typed
            // pointer and the original fan pointer are released separately.
            result=Method<QueryOut>(fan,QueryInterfaceSlot).Invoke(fan,"IADLXManualFanTuning",out typed);
            if(result!=0 || typed==0) return Unknown("QueryInterface(IADLXManualFanTuning)",result);
            result=Method<RangesOut>(typed,FanRangesSlot).Invoke(typed,out var speed,out var temperature);
            if(result!=0) return Unknown("GetFanTuningRanges",result);
            // For example, speed {Min 0, Max 100, Step 1} passes. A Step of 0, a Max not above
            // Min, or a temperature Max of 250 gives "unknown".
            if(!Valid(speed,0,100)||!Valid(temperature,0,200))
                return new("unknown","The driver returned invalid fan tuning ranges.");
            return new("supported",
                "The driver reports manual fan tuning and valid ranges. This does not authorize a fan write.",
                speed.Min,speed.Max,speed.Step,
                temperature.Min,temperature.Max,temperature.Step,
                CanRestoreFanState:true);
        }
        catch(Exception exception) when(exception is InvalidOperationException || exception is ArgumentException)
        {return new("unknown","Fan capability query failed: "+exception.GetType().Name);}
        finally
        {
            // Interfaces are released in reverse order of acquisition, and each call skips a zero
            // pointer.
            Release(typed);
            Release(fan);
            Release(tuning);
        }
    }

    /// <summary>
    /// Step must be positive and no larger than the span. For example, {10, 20, 15} fails because
    /// 15 exceeds 20 − 10.
    /// </summary>
    private static bool Valid(IntRange value,int low,int high)
        => value.Min>=low && value.Max<=high && value.Max>value.Min && value.Step>0 && value.Step<=value.Max-value.Min;

    private static AmdFanCapability Unknown(string operation,int result)
        => new("unknown",operation+" did not provide usable capability data; ADLX result="+
            result.ToString());

    internal static T Method<T>(nint instance,int slot) where T:Delegate
    {
        if(instance==0) throw new InvalidOperationException("Null ADLX interface.");
        nint vtable=Marshal.ReadIntPtr(instance);
        if(vtable==0) throw new InvalidOperationException("Null ADLX vtable.");
        // The method pointer is read at vtable + slot × pointer size, and checked guards that
        // multiplication.
        nint pointer=Marshal.ReadIntPtr(vtable,checked(slot*IntPtr.Size));
        if(pointer==0) throw new InvalidOperationException("Missing ADLX method.");
        return Marshal.GetDelegateForFunctionPointer<T>(pointer);
    }

    internal static void Release(nint instance)
    {
        // Slot 1 is invoked as the interface's release call.
        if(instance!=0) Method<ReleaseCall>(instance,1).Invoke(instance);
    }
}

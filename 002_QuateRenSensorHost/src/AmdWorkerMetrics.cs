/*
 * Declares a pollable worker transport read one text line at a time, byte-wide register access
 * under a hold, ADLX result codes, and combinable AMD metric flags.
 */
using System.Buffers.Binary;

namespace QuateRen.SensorHost;
internal interface IAmdWorkerTransport : IDisposable
{
    bool HasExited { get; }
    void SendPoll();
    Task<string?> ReadLineAsync();
    void Stop();
}

internal interface INct6687DrRegisterIo
{
    Nct6687DrIdentity Identity { get; }
    IDisposable Acquire();
    byte Read(ushort register);
    void Write(ushort register, byte value);
    void Delay(int milliseconds);
}

internal enum AdlxResultCode
{
    /// <summary>
    /// Values run from 0 in declaration order, so Ok is 0 and ResetNeeded is 18.
    /// </summary>
    Ok,
    AlreadyEnabled,
    AlreadyInitialized,
    Fail,
    InvalidArgs,
    BadVersion,
    UnknownInterface,
    Terminated,
    AdlInitError,
    NotFound,
    InvalidObject,
    OrphanObjects,
    NotSupported,
    PendingOperation,
    GpuInactive,
    GpuInUse,
    TimeoutOperation,
    NotActive,
    ResetNeeded,
}

/// <summary>
/// Each member is a distinct bit, so sets combine: Usage | Fan is 129.
/// </summary>
[Flags]
internal enum AmdMetric
{
    Usage = 1,
    CoreClock = 2,
    MemoryClock = 4,
    CoreTemperature = 8,
    Hotspot = 16,
    PackagePower = 32,
    BoardPower = 64,
    Fan = 128,
    VramUsage = 256,
    MemoryTemperature = 512,
}

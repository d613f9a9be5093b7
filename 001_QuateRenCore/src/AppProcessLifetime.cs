/*
 * Holds a named event for the app's lifetime, using the handle from SensorStopSignal.Create or,
 * when that returns null, opening an event that already exists. IsPresent asks SensorStopSignal
 * whether the default name is being listened for.
 */
using System;
using System.Runtime.Versioning;
using System.Threading;

namespace QuateRen.Core;

[SupportedOSPlatform("windows")]
public static class AppProcessLifetime
{
    public const string Name = @"Local\QuateRenAppLifetime";

    public static WaitHandle? Hold(string name = Name)
        => SensorStopSignal.Create(name) ?? HoldExisting(name);

    public static bool IsPresent()
        => SensorStopSignal.Listening(Name);

    private static WaitHandle? HoldExisting(string name)
    {
        try
        {
            return EventWaitHandle.TryOpenExisting(name, out var ev) ? ev : null;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.IO.IOException)
        {
            return null;
        }
    }
}

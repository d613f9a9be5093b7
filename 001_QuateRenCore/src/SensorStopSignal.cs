using System;
using System.Threading;

namespace QuateRen.Core;

/// <summary>
/// A named manual-reset event shared by the app and the sensor host: whoever creates it listens,
/// and the other side opens and sets it. Null or false where named events are unavailable.
/// </summary>
public static class SensorStopSignal
{
    public static WaitHandle? Create(string name)
    {
        try
        {
            return new EventWaitHandle(false, EventResetMode.ManualReset, name);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.IO.IOException
            or WaitHandleCannotBeOpenedException or PlatformNotSupportedException)
        {
            return null;
        }
    }

    public static bool Listening(string name)
    {
        try
        {
            if (!EventWaitHandle.TryOpenExisting(name, out var ev)) return false;
            ev.Dispose();
            return true;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.IO.IOException
            or PlatformNotSupportedException)
        {
            return false;
        }
    }
}

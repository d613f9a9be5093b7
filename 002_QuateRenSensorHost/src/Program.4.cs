using System;

namespace QuateRen.SensorHost;

internal sealed class AdlxLoadException : Exception
{
    /// <summary>
    /// Carries the Win32 error code from the ADLX load failure.
    /// </summary>
    public int Win32Error { get; }
}

internal sealed class AdlxInitializationException : Exception
{
    public int Result { get; }
    public bool MissingInterfaces { get; }
}

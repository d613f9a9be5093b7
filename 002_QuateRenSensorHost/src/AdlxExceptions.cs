using System;

namespace QuateRen.SensorHost;

internal sealed class AdlxLoadException : Exception
{
    public AdlxLoadException(int win32Error)
        : base($"The ADLX library could not be loaded (Win32 error {win32Error}).") => Win32Error = win32Error;

    /// <summary>
    /// Carries the Win32 error code from the ADLX load failure.
    /// </summary>
    public int Win32Error { get; }
}

internal sealed class AdlxInitializationException : Exception
{
    /// <summary>
    /// A permanent result will not change by retrying in this session; a permanent success code
    /// (0-2) means ADLX started but a required interface was null.
    /// </summary>
    public AdlxInitializationException(int result, bool permanent)
        : base(permanent && result is >= 0 and <= 2
            ? $"ADLX initialized (result={result}) but a required interface was null."
            : $"ADLX initialization failed (result={result}).")
    {
        Result = result;
        Permanent = permanent;
        MissingInterfaces = permanent && result is >= 0 and <= 2;
    }

    public bool Permanent { get; }

    public int Result { get; }
    public bool MissingInterfaces { get; }
}
